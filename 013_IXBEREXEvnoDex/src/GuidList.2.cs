/*
 * Holds the package and command-set GUID strings; the command-set string is also parsed once into
 * a Guid.
 */
using System;

namespace IXBEREX.EvnoDex
{
    internal static class GuidList
    {
        public const string guidEvnoDexPkgString = "c6473653-2f3e-4519-97d6-f4d7b2c4c9a0";
        public const string guidEvnoDexCmdSetString = "482c9fe7-9332-46c5-a9c3-6425c25d78ad";

        public static readonly Guid guidEvnoDexCmdSet = new Guid(guidEvnoDexCmdSetString);
    };
}
