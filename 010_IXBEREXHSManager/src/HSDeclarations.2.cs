/*
 * Feeds the editor's completion list from the shared keyword table in Configuration.Keywords,
 * where each row holds the keyword at [0], used as both name and display text, and its description
 * at [1], and every entry shows the same glyph. HsDeclarations also widens matching by trimming
 * the typed text, while EmptyDeclarations reports zero entries and is what ParseSource hands out
 * when keyword display is turned off.
 */
namespace IXBEREX.HSManager
{
	using System;
	using System.Collections.Generic;

	using Microsoft.VisualStudio;
	using Microsoft.VisualStudio.Package;
	using Microsoft.VisualStudio.TextManager.Interop;



	class HsDeclarations : Declarations
	{
		public HsDeclarations()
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
			try
			{
				// An index of -1 means no entry is selected, so an empty string is committed
				// instead of asking the base class.
				if (index > -1)
					return base.OnCommit(textView, textSoFar, commitCharacter, index, ref initialExtent);
				else
					return "";
			}
			catch (System.Exception)
			{
				return "";
			}
        }

        public override void GetBestMatch(string value, out int index, out bool uniqueMatch)
        {
			try
			{
				base.GetBestMatch(value, out index, out uniqueMatch);
				string tempvalue = value;

				// When the whole word has no match, one trailing character is dropped per pass
				// until something matches or the text is empty, e.g. "movx" fails, then "mov"
				// matches.
				while (index == -1 && tempvalue.Length > 0)
				{
					tempvalue = tempvalue.Remove(tempvalue.Length - 1);
					base.GetBestMatch(tempvalue, out index, out uniqueMatch);
				}
			}
			catch (System.Exception)
			{
				// If the trimming loop throws, the untrimmed value is matched once more so both
				// out values are still set.
				base.GetBestMatch(value, out index, out uniqueMatch);
			}
		}
	}

	class EmptyDeclarations : Declarations
	{
		public EmptyDeclarations()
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
