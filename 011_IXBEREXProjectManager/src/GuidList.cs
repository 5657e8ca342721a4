using System;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// The package's GUIDs: they must match the Guid attributes of the package and the project
    /// factory and the guidSymbol values of the command table (ProjectManager.vsct).
    /// </summary>
    static class GuidList
    {
        public const string guidProjectManagerPkgString = "ea8e419e-8074-409d-9b80-0b372760fc46";
        public const string guidProjectManagerCmdSetString = "d7fb1b31-e0e0-460f-8557-e07e4d9ccf66";
        public const string guidEVMERIAProjectFactoryString = "39F91901-BA3E-4766-9ADB-AC16DDCC0D9C";

        public static readonly Guid guidProjectManagerCmdSet = new Guid(guidProjectManagerCmdSetString);
        public static readonly Guid guidEVMERIAProjectFactory = new Guid(guidEVMERIAProjectFactoryString);
    }
}
