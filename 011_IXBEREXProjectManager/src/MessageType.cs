namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// The type argument of ProjectManagerPackage.ShowMessge: 0 writes to the build output pane,
    /// any other value to the debug output pane.
    /// </summary>
    public static class MessageType
    {
        public const int Information = 0;
    }

    /// <summary>
    /// The debug messages of ShowMessge (the debug output pane).
    /// </summary>
    public static class OutputColor
    {
        public const int Error = 1;
    }

    /// <summary>
    /// Refreshes a tool window's data on its UI thread (Control.Invoke).
    /// </summary>
    public delegate void RefreshDataEventHandler(object sender, System.EventArgs e);
}
