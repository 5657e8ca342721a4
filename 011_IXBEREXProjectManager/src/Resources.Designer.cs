// The package's strings (Resources.resx) and the project node images (Resources/pro.bmp), as the
// resource designer would generate them.
using System.Globalization;
using System.Resources;

namespace IXBEREX.ProjectManager
{
    internal class Resources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("IXBEREX.ProjectManager.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string AlreadyRunning { get { return ResourceManager.GetString("AlreadyRunning", resourceCulture); } }
        internal static string AppName { get { return ResourceManager.GetString("AppName", resourceCulture); } }
        internal static string CSFileExsit { get { return ResourceManager.GetString("CSFileExsit", resourceCulture); } }
        internal static string CanNotCreateWindow { get { return ResourceManager.GetString("CanNotCreateWindow", resourceCulture); } }
        internal static string ChipNotSupported { get { return ResourceManager.GetString("ChipNotSupported", resourceCulture); } }
        internal static string ConfirmImportESC { get { return ResourceManager.GetString("ConfirmImportESC", resourceCulture); } }
        internal static string ConnectFailed { get { return ResourceManager.GetString("ConnectFailed", resourceCulture); } }
        internal static string FileExsit { get { return ResourceManager.GetString("FileExsit", resourceCulture); } }
        internal static string ImportChip { get { return ResourceManager.GetString("ImportChip", resourceCulture); } }
        internal static string ImportESC { get { return ResourceManager.GetString("ImportESC", resourceCulture); } }
        internal static string ImportESCSucceed { get { return ResourceManager.GetString("ImportESCSucceed", resourceCulture); } }
        internal static string IntSFR { get { return ResourceManager.GetString("IntSFR", resourceCulture); } }
        internal static string InvalidESC { get { return ResourceManager.GetString("InvalidESC", resourceCulture); } }
        internal static string InvalidFileName { get { return ResourceManager.GetString("InvalidFileName", resourceCulture); } }
        internal static string InvalidFolderName { get { return ResourceManager.GetString("InvalidFolderName", resourceCulture); } }
        internal static string InvalidProjectName { get { return ResourceManager.GetString("InvalidProjectName", resourceCulture); } }
        internal static string LDFileMiss { get { return ResourceManager.GetString("LDFileMiss", resourceCulture); } }
        internal static string LongName { get { return ResourceManager.GetString("LongName", resourceCulture); } }
        internal static string NoESBurner { get { return ResourceManager.GetString("NoESBurner", resourceCulture); } }
        internal static string NoHR10MConnected { get { return ResourceManager.GetString("NoHR10MConnected", resourceCulture); } }
        internal static string NoInvalidToolchain { get { return ResourceManager.GetString("NoInvalidToolchain", resourceCulture); } }
        internal static string NoStartupProject { get { return ResourceManager.GetString("NoStartupProject", resourceCulture); } }
        internal static string PreDefinedMacro { get { return ResourceManager.GetString("PreDefinedMacro", resourceCulture); } }
        internal static string RamOutOfRange { get { return ResourceManager.GetString("RamOutOfRange", resourceCulture); } }
        internal static string RemoveFilterQuestion { get { return ResourceManager.GetString("RemoveFilterQuestion", resourceCulture); } }
        internal static string RemoveFolderQuestion { get { return ResourceManager.GetString("RemoveFolderQuestion", resourceCulture); } }
        internal static string RenameFailed { get { return ResourceManager.GetString("RenameFailed", resourceCulture); } }
        internal static string RomOutOfRange { get { return ResourceManager.GetString("RomOutOfRange", resourceCulture); } }
        internal static string SFRTitle { get { return ResourceManager.GetString("SFRTitle", resourceCulture); } }
        internal static string StackInfoTitle { get { return ResourceManager.GetString("StackInfoTitle", resourceCulture); } }
        internal static string StackOF { get { return ResourceManager.GetString("StackOF", resourceCulture); } }
        internal static string StackUF { get { return ResourceManager.GetString("StackUF", resourceCulture); } }
        internal static string State { get { return ResourceManager.GetString("State", resourceCulture); } }
        internal static string TargetNameInvalid { get { return ResourceManager.GetString("TargetNameInvalid", resourceCulture); } }
    }
}
