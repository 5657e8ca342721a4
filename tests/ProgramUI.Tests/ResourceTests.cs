using System.Collections;
using System.Linq;
using System.Resources;
using ProgramUI;
using Xunit;

public class ResourceTests
{
    // WPF looks a page up by its URI from the application's root: App.xaml's StartupUri="UserInterface.xaml"
    // is userinterface.baml, and the toolbar's Source="Images/open.png" in that page is images/open.png.
    [Fact]
    public void PagesAndImagesAreNamedAtTheApplicationsRoot()
    {
        using (ResourceReader reader = new ResourceReader(typeof(BufferData).Assembly.GetManifestResourceStream("HR10M.g.resources")))
        {
            string[] names = reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToArray();
            Assert.Contains("userinterface.baml", names);
            Assert.Contains("images/open.png", names);
            Assert.DoesNotContain(names, n => n.StartsWith("src/"));
        }
    }
}
