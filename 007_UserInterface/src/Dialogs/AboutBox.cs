using System.Windows.Forms;

namespace UserInterface
{
    /// <summary>The About dialog: product, version, copyright and homepage.</summary>
    public class AboutBox : DialogForm
    {
        public Label lblProduct;
        public Label lblVersion;

        public AboutBox()
        {
            this.Text = Resource.About.Replace("&", "") + " " + Resource.AppName;
            lblProduct = AddRow(Resource.ProductName, new Label { Text = Resource.AppName, AutoSize = true });
            // The version shown is the one compiled into the assembly that holds AboutBox.
            lblVersion = AddRow(Resource.ProductVer.Trim(), new Label { Text = typeof(AboutBox).Assembly.GetName().Version.ToString(), AutoSize = true });
            AddWide(new Label { Text = Resource.CopyRight, AutoSize = true });
            btnCancel.Visible = false;
        }
    }
}
