// PkgCmdID.cs

namespace IXBEREX.EvnoDex
{
    /// <summary>
    /// Command IDs run consecutively from 0x100 to 0x103, one for each command named by a constant.
    /// </summary>
    static class PkgCmdIDList
    {
        public const uint cmdidFindAllReference = 0x100;
        public const uint cmdidGotoMatchBrace = 0x101;
        public const uint cmdidOpenHeadFile = 0x102;
        public const uint cmdidGotoDefine = 0x103;
    };
}
