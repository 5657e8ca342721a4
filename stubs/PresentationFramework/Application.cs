// Stand-in for WPF's PresentationFramework (System.Windows.Application and ThemeInfoAttribute), which
// Mono lacks. The Visual Studio Shell assemblies reference it on paths that run without WPF:
// ThreadHelper asks Application.Current for the UI thread's dispatcher (no WPF application runs in
// the host, so there is none), and Shell.15.0 carries [assembly: ThemeInfo], read whenever its
// resources are loaded.
using System.Windows.Threading;

namespace System.Windows
{
    public class Application : DispatcherObject
    {
        /// <summary>The WPF application of this process: none runs under the host.</summary>
        public static Application Current { get { return null; } }
    }

    public enum ResourceDictionaryLocation
    {
        None = 0,
        SourceAssembly = 1,
        ExternalAssembly = 2,
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ThemeInfoAttribute : Attribute
    {
        public ThemeInfoAttribute(ResourceDictionaryLocation themeDictionaryLocation, ResourceDictionaryLocation genericDictionaryLocation)
        {
            ThemeDictionaryLocation = themeDictionaryLocation;
            GenericDictionaryLocation = genericDictionaryLocation;
        }
        public ResourceDictionaryLocation ThemeDictionaryLocation { get; private set; }
        public ResourceDictionaryLocation GenericDictionaryLocation { get; private set; }
    }
}
