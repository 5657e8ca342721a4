namespace UserInterface
{
    /// <summary>
    /// One installed tool chain (HKCU\SOFTWARE\IXBEREX\ToolChains\&lt;key&gt;): its name, install path,
    /// the project types it supports (";"-separated), its type (e.g. GCC, ES32CC) and version.
    /// </summary>
    public class ToolChain
    {
        public string Name = "";
        public string Path = "";
        public string Support = "";
        public string Type = "";
        public string Version = "";
    }
}
