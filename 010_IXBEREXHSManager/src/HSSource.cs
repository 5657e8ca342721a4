/*
 * Provides the editor source object for the language. GetCommentFormat makes comment commands use
 * '#' as a line-comment prefix. UncommentLines replaces the base removal with its own per-line
 * scan.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

namespace IXBEREX.HSManager
{
    internal class HSSource : Source
    {

        private HSLanguageService localService;

        public HSSource(HSLanguageService service, IVsTextLines textLines, Colorizer colorizer)
            : base(service, textLines, colorizer)
        {
            localService = service;
        }

        public override CommentInfo GetCommentFormat()
        {
            CommentInfo commentInfo = new CommentInfo();
            commentInfo.LineStart = "#";
            commentInfo.UseLineComments = true;
            return commentInfo;
        }

        /// <summary>
        /// For each line in the span, finds the first non-whitespace character. If it is '#', that
        /// one character is removed, so "  ## x" becomes "  # x". Any other first character leaves
        /// the line unchanged.
        /// </summary>
        public override TextSpan UncommentLines(TextSpan span, string lineComment)
        {
            try
            {
                for (int i = span.iStartLine; i <= span.iEndLine; ++i)
                {

                    for (int j = 0; j < GetLine(i).Length; j++)
                    {
                        if (!char.IsWhiteSpace(GetLine(i)[j]))
                        {
                            if ((GetLine(i)[j]) != ('#'))
                            {
                                break;
                            }
                            string str = GetLine(i);
                            str = str.Remove(j, 1);
                            SetText(i, 0, i, str.Length + 1, str);
                            // On the last line, a non-empty span is extended to the line's new
                            // length.
                            if (i == span.iEndLine)
                            {
                                if (span.iEndIndex != span.iStartIndex)
                                {
                                    span.iEndIndex = GetLine(i).Length;
                                }
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return span;
            }


            return span;


        }


    }
}
