/*
 * Property-grid editor that edits a string value through a modal MultiDirSetting dialog. The
 * dialog gets the current string and the project's base URL, taken from the page behind the edited
 * PropertyCollection. On OK the dialog's PathString is returned. Otherwise, including when an
 * error occurs, the original value is kept.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.ComponentModel;
using UserInterface;

namespace IXBEREX.ProjectManager
{
    internal class MultiDirEditor : UITypeEditor
    {
        /// <summary>
        /// Modal style makes the property grid show an ellipsis button that calls EditValue.
        /// </summary>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            try
            {
                IWindowsFormsEditorService svc = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
                // Non-string values and hosts without the editor service fall through to returning
                // the value unchanged.
                if (svc != null && value is string)
                {
                    // context.Instance must be a PropertyCollection; any other instance makes the
                    // Page access throw, and the catch then returns the original value.
                    CompilePropertyPage page = (context.Instance as PropertyCollection).Page;
                    MultiDirSetting dlg = new MultiDirSetting();
                    dlg.PathString = value as string;
                    dlg.SetBaseURL(page.ProjectMgr.BaseURI.AbsoluteUrl);
                    // Cancelling or closing the dialog keeps the original string.
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        return dlg.PathString;
                    }

                    return value;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("PropertyGridFolderBrowserDialog Error : " + e.Message);
                return value;
            }
            return value;
        }
    }
}
