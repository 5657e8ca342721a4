/*
 * Supplies a declaration list with no entries, so a completion set built on it has nothing to
 * show.
 */
using Microsoft.VisualStudio.Package;

namespace IXBEREX.HASMManager
{
    class EmptyDeclarations : Declarations
    {
        public EmptyDeclarations()
        {
        }

        /// <summary>
        /// Every getter ignores its index and returns zero or an empty string, whatever index is
        /// passed.
        /// </summary>
        public override int GetCount()
        {
            return (0);
        }

        public override string GetDescription(int index)
        {
            return "";
        }

        public override string GetDisplayText(int index)
        {
            return "";
        }

        public override int GetGlyph(int index)
        {
            return (0);
        }

        public override string GetName(int index)
        {
            return "";
        }
    }
}
