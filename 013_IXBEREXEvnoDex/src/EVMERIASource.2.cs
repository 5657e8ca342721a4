/*
 * Specializes the editor's per-document source object for this language. It hands its own
 * authoring sink to Autos parse requests, wraps reformatting in one compound edit action, and
 * adjusts line commenting and uncommenting. Formatting first looks up the parser's recorded
 * top-level brace spans for the file path, then walks each line of the requested span.
 * UncommentLines sets two instance flags; UncommentSpan resets them before the base call and reads
 * them afterwards to pull the span's edge columns back by the two removed characters. CommentSpan
 * pushes those columns forward by two in the same way.
 */
using System.Collections.Generic;

using System;

using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;

using System.Windows.Forms;

namespace IXBEREX.EvnoDex
{
    class EVMERIASource : Source
    {
        /// <summary>
        /// Kept as the derived service type so that DoFormatting can reach its Parser().
        /// </summary>
        private EVMERIALanguageService localService = null;

        /// <summary>
        /// Static, so SetCodeFormat turns reformatting on or off for every source of this type at
        /// once.
        /// </summary>
        private static bool codeFormat = true;

        public EVMERIASource(EVMERIALanguageService service, IVsTextLines textLines, Colorizer colorizer)
        : base(service, textLines, colorizer)
        {
            localService = service;
        }

        public override AuthoringSink CreateAuthoringSink(ParseReason reason, int line, int col)
        {
            // Only Autos requests get the service's own sink; every other reason keeps the default
            // one.
            if (reason == ParseReason.Autos)
                return new EVMERIALanguageService.AutoAuthoringSink(reason, line, col, 65536);
            else
                return base.CreateAuthoringSink(reason, line, col);
        }

        public static void SetCodeFormat(bool flag)
        {
            codeFormat = flag;
        }

        /// <summary>
        /// Does its work only when the parser holds top-level brace spans for this file path.
        /// Exceptions are logged, not rethrown.
        /// </summary>
        private void DoFormatting(EditArray mgr, TextSpan span)
        {
            try
            {
                IVsTextLines Lines = GetTextLines();  // Text-lines of the span
                if (Lines != null)
                {
                    int start_index = span.iStartIndex;
                    int len = 0;
                    int line = span.iStartLine;
                    string sentence = "";
                    string path = GetFilePath();
                    string temp_word = "";
                    if (localService != null && localService.Parser().TopBraces.ContainsKey(path))
                    {
                        List<TextSpan> TopBraces = localService.Parser().TopBraces[path];
                        TextSpan brace = new TextSpan();

                        //查找选择范围内适合的大括号，基本上只要大括号不受影响选择范围的影响，是能找到的
                        foreach (TextSpan t in TopBraces)
                        {
                            // Takes the first recorded brace span that contains the selection's
                            // start point; if none does, brace keeps its default value.
                            if (t.ContainsInclusive(span.iStartLine, span.iStartIndex))
                            {
                                temp_word = GetText(t);
                                brace = t;
                                break;
                            }
                        }
                        int t_line = line;
                        while (t_line <= span.iEndLine)
                        {
                            if (t_line < span.iEndLine)
                            {
                                Lines.GetLengthOfLine(t_line, out len);
                            }
                            else
                            {
                                len = span.iEndIndex;
                            }
                            Lines.GetLineText(t_line, start_index, t_line, len, out sentence);

                            // Resetting start_index to 0 means only the first line starts
                            // mid-line.
                            start_index = 0;
                            t_line++;
                        }

                        // Commits the edits queued in mgr.
                        mgr.ApplyEdits();
                    }
                }
            }
            catch (Exception e)
            {
                Configuration.ExceptionShoot(e);
            }
        }

        /// <summary>
        /// Returns at once when formatting is switched off. Otherwise, edits made inside the using
        /// block are grouped under the title "Reformat Code".
        /// </summary>
        public override void ReformatSpan(EditArray mgr, TextSpan span)
        {
            if (!codeFormat)
                return; //如果没设置格式化，则直接return

            string title = "Reformat Code";
            CompoundAction ca = new CompoundAction(this, title);
            
            using (ca)
            {
                // Pending edit actions are flushed before formatting begins.
                ca.FlushEditActions();
                #region 格式化
                DoFormatting(mgr, span);
                #endregion
            }
        }


        #region 代码注释反注释，想不到会干这活，主要是为了保护语言格式的完整性
        /// <summary>
        /// After the base method adds line comments, any line that now holds only two slashes loses
        /// them again, as happens when a blank line was commented; for example, '    //' becomes '
        /// '. The span from the base call is returned unchanged.
        /// </summary>
        public override TextSpan CommentLines(TextSpan span, string lineComment)
        {
            TextSpan r = base.CommentLines(span, lineComment);
            try
            {
                for (int i = r.iStartLine; i <= r.iEndLine; i++)
                {
                    string line = GetLine(i);
                    int commentCount = 0;
                    bool has_other = false;
                    foreach (char ch in line)
                    {
                        if (char.IsWhiteSpace(ch))
                            continue;
                        if (ch.Equals('/'))
                            commentCount++;
                        else
                            has_other = true;
                    }
                    if (!has_other && commentCount == 2)
                        SetText(i, 0, i, line.Length, line.Remove(line.IndexOf('/'), 2));
                }
            }
            catch( Exception e )
            {
                Configuration.ExceptionShoot(e);
                return r ;
            }
            return r;
        }

        /// <summary>
        /// For each line, only the first non-whitespace characters are checked. If they are '//',
        /// those two characters are removed and the line is rewritten; otherwise the line is left
        /// as it is. For example, '  // x' becomes '   x'. The span is returned as given.
        /// </summary>
        public override TextSpan UncommentLines(TextSpan span, string lineComment)
        {
            try
            {
                for (int i = span.iStartLine; i <= span.iEndLine; i++)
                {
                    //去掉注释符号前面可能排列的空格符 character prob
                    int start_index = 0;
                    string line = GetLine(i);
                    while (start_index < line.Length)
                    {
                        if (char.IsWhiteSpace(line[start_index]))
                            start_index++;
                        else
                        {
                            if (start_index + 1 < line.Length && line[start_index] == '/' && line[start_index+1] == '/')
                            {
                                line = line.Remove(start_index, 2);
                                // The end column adds the 2 back because line is already
                                // shortened, so the whole original line is replaced.
                                SetText(i, 0, i, line.Length + 2 , line);
                                //此处需要检测被反注释的行的位置
                                if (i == span.iStartLine)
                                    isStartLineComment = true;  //该行包含在span区域中，因此需要修改span.iStartIndex的值
                                if (i == span.iEndLine)
                                    isEndLineComment = true;
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Configuration.ExceptionShoot(e);
                return span;
            }
            return span;
        }


        /// <summary>
        /// Start and end columns that are not 0 move right by 2, so the selection keeps covering
        /// the same text after the markers are inserted; for example, column 4 becomes 6. Column 0
        /// is left as it is.
        /// </summary>
        public override TextSpan CommentSpan(TextSpan span)
        {
            TextSpan r = base.CommentSpan(span);
            if (r.iStartIndex != 0)
                r.iStartIndex = r.iStartIndex + 2;
            if (r.iEndIndex != 0)
                r.iEndIndex = r.iEndIndex + 2;
            return r;
        }


        /// <summary>
        /// Only UncommentLines sets these, and only for the span's first and last lines;
        /// UncommentSpan resets them before each base call.
        /// </summary>
        private bool isStartLineComment = false;
        private bool isEndLineComment = false;
        public override TextSpan UncommentSpan(TextSpan span)
        {
            isStartLineComment = false;
            isEndLineComment = false;
            TextSpan r = base.UncommentSpan(span);
            // Shifts a column back by 2 from the original span only on an edge line that actually
            // lost a '//' and that does not start at column 0.
            if(isStartLineComment && span.iStartIndex !=0)
                 r.iStartIndex = span.iStartIndex - 2;
            if (isEndLineComment && span.iEndIndex != 0)
                r.iEndIndex = span.iEndIndex - 2;
            return r;
        }
        #endregion 代码注释反注释
    }
}
