namespace IXBEREX.HSManager
{
	using System;
	using System.Collections.Generic;

	using Microsoft.VisualStudio.Package;
	using Microsoft.VisualStudio.TextManager.Interop;


	/// <summary>
	/// This is only a starting point for writing a source file object. Many methods can be overridden. 
	/// Many more help methods are avaible in the Source class. Refer to the class hierarchy for more information.
	/// </summary>
	class HSSource : Source
	{
		/// <summary>
		/// Kept alongside the base service so this source can reach the language service through
		/// its own type.
		/// </summary>
		HSLanguageService localService;
		public HSSource(HSLanguageService service, IVsTextLines textLines, Colorizer colorizer) : base(service, textLines, colorizer)
		{
			this.localService = service;
		}

		/// <summary>
		/// Toggling comments in the editor uses this: each selected line gets a leading '#',
		/// matching the scanner, which treats a '#' preceded only by whitespace as a line comment.
		/// </summary>
		public override CommentInfo GetCommentFormat()
		{
			return new CommentInfo { UseLineComments = true, LineStart = "#" };
		}

		/// <summary>
        /// Uncomment lines
        /// </summary>
        /// <param name="span">The span.</param>
        /// <param name="lineComment">The line comment.</param>
        /// <returns></returns>
        public override TextSpan UncommentLines(TextSpan span, string lineComment)
        {
            try
            {
                // Only the first non-whitespace character of each line is looked at; a line whose
                // first visible character is not '#' is left unchanged.
                for (int line = span.iStartLine; line <= span.iEndLine; ++line)
                {
                    for (int i = 0; i < this.GetLine(line).Length; ++i)
                    {
                        if (!Char.IsWhiteSpace(this.GetLine(line)[i]))
                        {
                            //Uncomment a line beginning with the scripting character '#'.
                            if (this.GetLine(line)[i] != '#')
                                break;
                            string text = this.GetLine(line);
                            text = text.Remove(i, 1);
                            // The replaced range runs one past the old text's end, so the whole
                            // line is rewritten with the shorter text.
                            this.SetText(line, 0, line, text.Length + 1, text);

                            // When the selection ends inside the last line, its end column is
                            // moved to the new line length so the returned span still covers the
                            // shortened text.
                            if (line == span.iEndLine && span.iEndIndex != span.iStartIndex)
                            {
                                span.iEndIndex = text.Length;
                            }
                            break;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // On any failure the span is returned as it stands, and lines already changed stay
                // changed.
                return span;
            }
            return span;
        }
	}
}
