using System;

namespace IXBEREX.HSManager
{
    static class GuidList
    {
        // EvnoDex's (013) command set, whose Find All References command this view filter hides.
        public static readonly Guid guidEvnoDexCmdSet = new Guid("482c9fe7-9332-46c5-a9c3-6425c25d78ad");
    };
}
