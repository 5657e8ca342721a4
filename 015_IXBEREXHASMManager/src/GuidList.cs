/*
 * Holds the package and command-set GUIDs, both as strings and as parsed Guid values, plus one
 * command id that the view filter compares against incoming command groups.
 */
using System;

namespace IXBEREX.HASMManager
{
    static class GuidList
    {
        /// <summary>
        /// The package GUID is kept only as a string; no parsed Guid field exists for it.
        /// </summary>
        public const string guidHASMManagerPkgString = "d11c60b3-5cb2-40b4-bd6d-146612ebe7d7";
        public const string guidHASMManagerCmdSetString = "da6b116d-19e3-44ea-bfa0-2d1830ac61c5";
        public const string guidEvnoDexCmdSetString = "482c9fe7-9332-46c5-a9c3-6425c25d78ad";

        /// <summary>
        /// Looked up only inside guidEvnoDexCmdSet, not the HASM command set.
        /// </summary>
        public const uint cmdidFindAllReference = 0x0100;

        public static readonly Guid guidHASMManagerCmdSet = new Guid(guidHASMManagerCmdSetString);
        public static readonly Guid guidEvnoDexCmdSet = new Guid(guidEvnoDexCmdSetString);
    };
}
