/*
 * Supplies completion lists to the editor through the managed package framework's Declarations
 * base class. HsDeclarations reads every entry from Configuration.Keywords, using element 0 as
 * both the name and the display text and element 1 as the description. It also relaxes how typed
 * text is matched against the entries. EmptyDeclarations is a list with no entries.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

namespace IXBEREX.HSManager
{
    internal class HsDeclarations : Declarations
    {
        public HsDeclarations()
            : base()
        {
        }

        public override int GetCount()
        {
            return Configuration.Keywords.Count;
        }

        public override string GetDescription(int index)
        {
            return Configuration.Keywords[index][1];
        }

        public override string GetDisplayText(int index)
        {
            return Configuration.Keywords[index][0];
        }

        /// <summary>
        /// Every entry gets the same glyph, whatever its index.
        /// </summary>
        public override int GetGlyph(int index)
        {
            return 62;

        }

        public override string GetName(int index)
        {
            return Configuration.Keywords[index][0];
        }

        public override string OnCommit(IVsTextView textView, string textSoFar, char commitCharacter, int index, ref TextSpan initialExtent)
        {
            // A negative index means no entry is selected, so an empty string is returned and
            // nothing is inserted. Any exception thrown during the base commit also yields an
            // empty string.
            try
            {
                if (index > -1)
                {
                    return base.OnCommit(textView, textSoFar, commitCharacter, index, ref initialExtent);
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

       

        /// <summary>
        /// Drops trailing characters one at a time until the base matcher finds an entry, so "abcz"
        /// still selects an entry starting with "abc". The loop stops once the string is empty. If
        /// anything throws, the untrimmed value is matched once more.
        /// </summary>
        public override void GetBestMatch(string value, out int index, out bool uniqueMatch)
        {
            try
            {
                base.GetBestMatch(value, out index, out uniqueMatch);
                String s = value;
                while (index == -1 && s.Length > 0)
                {
                    s = s.Remove(s.Length - 1);
                    base.GetBestMatch(s, out index, out uniqueMatch);
                }
            }
            catch (Exception)
            {
                base.GetBestMatch(value, out index, out uniqueMatch);
            }
        }
    }

    /// <summary>
    /// Reports zero entries and returns empty text or glyph 0 for any index.
    /// </summary>
    internal class EmptyDeclarations : Declarations
    {
        public EmptyDeclarations()
            :base()
        {

        }

        public override int GetCount()
        {
            return 0;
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
            return 0;
        }

        public override string GetName(int index)
        {
            return "";
        }
    }
}
