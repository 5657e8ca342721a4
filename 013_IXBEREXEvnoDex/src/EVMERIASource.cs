/*
 * Editor source object for the language service. It picks a custom authoring sink for Autos
 * parses, runs a reformat pass over a selected span inside one undo unit, and adjusts line
 * commenting. CommentLines strips the bare '//' that the base adds to blank lines, and
 * UncommentLines removes the first '//' on each selected line by itself. UncommentLines records in
 * two instance flags whether the first and last selected lines lost a comment. UncommentSpan
 * clears those flags before its base call and reads them afterwards, so the two must run in that
 * order to move the selection back by the two removed characters.
 */
using System;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Collections.Generic;

namespace IXBEREX.EvnoDex
{
    class EVMERIASource : Source
    {
        /// <summary>
        /// Static, so SetCodeFormat switches formatting on or off for every open EVMERIASource at
        /// once.
        /// </summary>
        static bool codeFormat = true;
        EVMERIALanguageService localService;
        private bool isStartLineComment                                         = false;                                       //标识 选中的文字的起始行，是否包含注释
        private bool isEndLineComment                                           = false;                                       //标识 选中的文字的结束行，是否包含注释

        public EVMERIASource(EVMERIALanguageService service, IVsTextLines textLines, Colorizer colorizer)
            : base(service, textLines, colorizer)
        {
            localService = service;
        }

        /// <summary>
        /// 该方法创建一个AuthoringSink对象，用来保存自动完成的上下文信息。
        /// </summary>
        /// <param name="reason">出发声明解析的原因</param>
        /// <param name="line">当前的行号</param>
        /// <param name="col">当前的列号</param>
        /// <returns>返回AuthoringSink对象</returns>
        public override AuthoringSink CreateAuthoringSink(ParseReason reason, int line, int col)
        {
            // Only Autos parses get the AutoAuthoringSink, and every other reason falls through to
            // the base sink.
            if (reason == ParseReason.Autos)//如果出发声明解析的原因是自动完成
            {
                return new EVMERIALanguageService.AutoAuthoringSink(reason, line, col,
                    65536);
            }

            // 如果不是自动完成，调用父类的方法
            return base.CreateAuthoringSink(reason, line, col);
        }

        #region implementation
        /// <summary>
        /// 是否进行代码格式化
        /// </summary>
        /// <param name="flag">是否格式化代码</param>
        public static void SetCodeFormat(bool flag)
        {
            codeFormat = flag;
        }

        /// <summary>
        /// 执行格式化的方法。
        /// 遍历所选范围内的每一行并读取其文本，最后提交编辑。
        /// </summary>
        /// <param name="mgr">Edit交互变量</param>
        /// <param name="span">需要格式化的文本范围</param>
        private void DoFormatting(EditArray mgr, TextSpan span)
        {
            try
            {
                IVsTextLines textLines = GetTextLines();
                if (textLines != null)
                {
                    int iStart = span.iStartIndex;    //每一行的起始位置
                    int iEnd = 0;                     //每一行的结束位置
                    int iLine = span.iStartLine;      //当前的行
                    string lineText = "";             //当前的行的文本
                    string filePath = GetFilePath();  //文件的路径
                    string temp = "";

                    // Formatting needs the parser's top-level brace spans for this file path. With
                    // no entry, the method returns before anything is applied.
                    if (localService == null || !localService.Parser().TopBraces.ContainsKey(filePath)) return;

                    List<TextSpan> braceLst = localService.Parser().TopBraces[filePath];
                    foreach (TextSpan ts in braceLst)
                    {
                        if (TextSpanHelper.ContainsInclusive(ts, span.iStartLine, span.iStartIndex))
                        {
                            temp = GetText(ts);
                            break;
                        }
                    }

                    while (iLine <= span.iEndLine)
                    {
                        // 如果行的位置小于设定的行数，获取这个行的长度。然后提取行的文本
                        if (iLine < span.iEndLine)
                        {
                            textLines.GetLengthOfLine(iLine, out iEnd);
                        }
                        else
                        {
                            iEnd = span.iEndIndex;
                        }
                        textLines.GetLineText(iLine, iStart, iLine, iEnd, out lineText);
                        
                        // 修改行的起始位置
                        iStart = 0;

                        // 移到下一行。
                        iLine++;
                    }
                    // Commits the edits queued in mgr in one step.
                    mgr.ApplyEdits();

                }
            }
            catch (Exception ex)
            {//异常处理模块
                Configuration.ExceptionShoot(ex);
            }
        }
        #endregion implementation

        /// <summary>
        /// 格式化这个散列。
        /// </summary>
        /// <param name="mgr">Edit交互变量</param>
        /// <param name="span">需要格式化的文本范围</param>
        public override void ReformatSpan(EditArray mgr, TextSpan span)
        {
            // With formatting off, no undo unit is opened and mgr is left as it is.
            if (!codeFormat) return;

            string actionText = "Reformat Code";
            // Everything inside the using block forms one undo unit named actionText, closed when
            // the block disposes it. Pending edits are flushed before formatting starts.
            using (CompoundAction ca = new CompoundAction(this, actionText))
            {
                ca.FlushEditActions();
                DoFormatting(mgr, span);
            }
        }
        /// <summary>
        /// 覆盖本地的方法。加入或删除行注释:“//”。
        /// </summary>
        /// <param name="span">当前选的文本片段</param>
        /// <param name="lineComment">传入的行注释字符</param>
        /// <returns>返回当前TextSpan</returns>
        public override TextSpan CommentLines(TextSpan span, string lineComment)
        {
            // The base inserts the comments first, and the loop then walks the span it returns.
            TextSpan ss = base.CommentLines(span, lineComment);

            try
            {
                for (int i = ss.iStartLine; i <= ss.iEndLine; ++i)
                {
                    string s = GetLine(i);

                    int c = 0;
                    bool hasChar = false;
                    // Counts slashes up to the first character that is neither whitespace nor '/',
                    // and hasChar marks that such a character exists.
                    foreach (char ch in s)
                    {
                        if (!char.IsWhiteSpace(ch))
                        {
                            if (ch.Equals('/')) c++;
                            else
                            {
                                hasChar = true;
                                break;
                            }
                        }
                    }

                    // A line of only whitespace and exactly two slashes is a blank line the base
                    // commented. The first '/' and the character after it are removed, so '    //'
                    // becomes '    ', while '///' has three slashes and is kept.
                    if (!hasChar && c == 2)
                    {
                        //采用移除法则
                        SetText(i, 0, i, s.Length, s.Remove(s.IndexOf('/'), 2));
                    }
                }
            }
            catch (Exception ex)//异常捕获模块
            {
                Configuration.ExceptionShoot(ex);
                return ss;
            }

            return ss;
        }

        /// <summary>
        /// 覆盖本地的方法。取消行注释:“//”。 
        /// </summary>
        /// <param name="span">当前选的文本片段</param>
        /// <param name="lineComment">传入的行注释字符</param>
        /// <returns>返回当前TextSpan</returns>
        public override TextSpan UncommentLines(TextSpan span, string lineComment)
        {
            try
            {
                // Only the first non-whitespace character of each line is checked. If it begins
                // the literal '//', those two characters are removed and the line rewritten; any
                // other line is left alone.
                for (int i = span.iStartLine; i <= span.iEndLine; ++i)
                {
                    int j = 0;
                    string s = GetLine(i);

                    while (j < s.Length)
                    {
                        if (!char.IsWhiteSpace(s[j]))
                        {
                            if (j + 1 < s.Length && s[j] == '/' && s[j + 1] == '/')
                            {
                                s = s.Remove(j, 2);
                                // s is already two characters shorter, so s.Length + 2 is the old
                                // line length and the whole old line is replaced.
                                SetText(i, 0, i, s.Length + 2, s);

                                //如果起始行的选中文字段，就是一行
                                if (i == span.iStartLine) isStartLineComment = true;

                                // Together with the start-line check, this records for
                                // UncommentSpan whether the first and last selected lines lost a
                                // comment.
                                if (i == span.iEndLine)
                                {
                                    isEndLineComment = true;
                                    break;
                                }
                            }
                            break;
                        }
                        ++j;
                    }
                }
            }
            catch (Exception ex)//异常捕获模块
            {
                Configuration.ExceptionShoot(ex);
                return span;
            }

            return span;
        }

        /// <summary>
        /// 当注释代码块的时候，所选择的文本范围缩小
        /// </summary>
        public override TextSpan CommentSpan(TextSpan span)
        {
            TextSpan ss = base.CommentSpan(span);
            // After the base inserts '//', non-zero columns move two places right to cover the
            // same text, so a start at column 4 becomes 6. Column 0 stays at 0.
            if (ss.iStartIndex != 0) ss.iStartIndex = ss.iStartIndex + 2;
            if (ss.iEndIndex != 0) ss.iEndIndex = ss.iEndIndex + 2;
            return ss;
        }

        /// <summary>
        /// 取消注释代码块的时候，所选的文本范围扩大
        /// </summary>
        public override TextSpan UncommentSpan(TextSpan span)
        {
            // The flags are reset before the base call because the overridden UncommentLines sets
            // them during it, and stale values would shift the wrong ends.
            isStartLineComment = false;
            isEndLineComment = false;

            TextSpan ss = base.UncommentSpan(span);
            // The shifts come from the caller's span, not from ss. A start at column 6 on a line
            // that lost its '//' becomes 4, and column 0 is never moved.
            if (isStartLineComment && span.iStartIndex != 0) ss.iStartIndex = span.iStartIndex - 2;
            if (isEndLineComment && span.iEndIndex != 0) ss.iEndIndex = span.iEndIndex - 2;
            return ss;
        }
    }
}
