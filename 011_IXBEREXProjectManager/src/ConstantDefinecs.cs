namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Setting keys and the values stored under them for debug probe, flash erase mode, download
    /// settings and project type. Values are compared as exact strings, so renaming one breaks
    /// projects that already store the old text.
    /// </summary>
    class ConstantDefinecs
    {
        /// <summary>
        /// 调试工具
        /// </summary>
        public const string DebugTool = "DebugTool";
        /// <summary>
        /// JLink
        /// </summary>
        public const string DeviceNameJLink = "JLink";
        /// <summary>
        /// ESLink
        /// </summary>
        public const string DeviceNameESLink = "ESLink";
        /// <summary>
        /// HRLink
        /// </summary>
        public const string DeviceNameHRLink = "HRLink";
        /// <summary>
        /// 模拟器
        /// </summary>
        public const string DeviceNameEmulator = "Emulator";

        /// <summary>
        /// Probe name stored under the DebugTool key, like the other DeviceName values.
        /// </summary>
        public const string DeviceNameDAPLink = "DAPLink";

        /// <summary>
        /// ESLink II
        /// </summary>
        public const string DeviceNameESLinkII = "ESLinkII";

        /// <summary>
        /// ESLink II-Pro
        /// </summary>
        public const string DeviceNameESLinkIIPro = "ESLinkIIPro";

        /// <summary>
        /// ESLink II-OB
        /// </summary>
        public const string DeviceNameESLinkIIOB = "ESLinkII-OB";

        /// <summary>
        /// CKLink
        /// </summary>
        public const string DeviceNameCKLink = "CKLink";

        /// <summary>
        /// OpenOCD
        /// </summary>
        public const string DeviceNameOpenOCD = "OpenOCD";

        /// <summary>
        /// 模拟
        /// </summary>
        public const string DeviceNameSimulate = "Simulate";

        /// <summary>
        /// 擦除
        /// </summary>
        public const string EraseOption = "EraseOption";

        /// <summary>
        /// 不擦除
        /// </summary>
        public const string EraseOptionNoErase = "NoErase";

        /// <summary>
        /// 全部擦除
        /// </summary>
        public const string EraseOptionEraseAll = "EraseAll";

        /// <summary>
        /// 任意扇区擦除
        /// </summary>
        public const string EraseOptionEraseSector = "EraseSector";

        /// <summary>
        /// Numeric erase codes do not follow the order of the string options: EraseAll is 0,
        /// EraseSector is 1, NoErase is 2. Map string to number by name, never by position.
        /// </summary>
        public const int EraseEnumNoErase = 2;

        public const int EraseEnumEraseAll = 0;

        public const int EraseEnumEraseSector = 1;

        /// <summary>
        /// 下载
        /// </summary>
        public const string DownloadConfig = "DownloadConfig";

        /// <summary>
        /// 工程类型
        /// </summary>
        public const string ProjectType = "ProjectType";

        /// <summary>
        /// 工程类型HR32Bit
        /// </summary>
        public const string ProjectTypeHR32Bit = "HR32Bit";

        /// <summary>
        /// EVMERIA
        /// </summary>
        public const string ProjectTypeEVMERIA = "EVMERIA";

        /// <summary>
        /// ES32Lib
        /// </summary>
        public const string ProjectTypeES32Lib = "ES32Lib";

        /// <summary>
        /// CPP
        /// </summary>
        public const string ProjectTypeCPP = "CPP";

        /// <summary>
        /// CPPLib
        /// </summary>
        public const string ProjectTypeCPPLib = "CPPLib";
    }
}
