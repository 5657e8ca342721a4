// The WPF types that 007's HexEditor (a WPF UserControl made from XAML) names in its class
// declaration, so that Mono can load the classes that hold one (011's MemoryWindow) and compile the
// methods that name them (011's debug mode handler). Nothing here shows WPF content: making a
// HexEditor still fails, as WPF does not run under Mono.
namespace System.Windows.Controls
{
    public class UserControl
    {
    }
}

namespace System.Windows.Markup
{
    public interface IStyleConnector
    {
        void Connect(int connectionId, object target);
    }
}
