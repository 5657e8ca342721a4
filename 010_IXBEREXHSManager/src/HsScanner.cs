using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

namespace IXBEREX.HSManager
{
    internal class HsScanner : IScanner
    {
        /// <summary>
        /// These values double as the integer state. The scanner itself only writes 0 (InText) and
        /// 2 (InComment).
        /// </summary>
        private enum ParseState
        {
            InText,
            InQuotes,
            InComment
        }

        /// <summary>
        /// The current line's text and the index where the next scan begins. SetSource sets both,
        /// and each scanned token advances the offset.
        /// </summary>
        private string m_source;
        private int m_offset;

        public HsScanner(IVsTextLines buffer)
        {

        }

        /// <summary>
        /// Returns false when tokenInfo is null or the offset has reached the line's end, which
        /// ends scanning for the line. Exceptions are written to the console and also end the line.
        /// </summary>
        public bool ScanTokenAndProvideInfoAboutIt(TokenInfo tokenInfo, ref int state)
        {
            try
            {
                if (tokenInfo != null && m_offset < m_source.Length)
                {
                    while (m_offset < m_source.Length && char.IsWhiteSpace(m_source[m_offset]))
                    {
                        m_offset++;
                    }

                    // now we need to parse the next token
                    if (GetNextToken((int)m_offset, tokenInfo, ref state))
                    {
                        // EndIndex is inclusive, so the next scan starts one past it. Tokens that
                        // run to the line's end set EndIndex to the length, which pushes the
                        // offset beyond it so the next call returns false.
                        m_offset = tokenInfo.EndIndex + 1;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
                return false;
            }
            return false;
        }

        public void SetSource(string source, int offset)
        {
            this.m_source = source;
            this.m_offset = offset;
        }

        /// <summary>
        /// Classifies the token at startIndex by its first character. It fills in StartIndex, the
        /// inclusive EndIndex, the color and the type, then returns true. It returns false only
        /// when the index is at or past the end.
        /// </summary>
        bool GetNextToken(int startIndex, TokenInfo tokeninfo, ref int state)
        {

            int i = startIndex;
            if (i < this.m_source.Length)
            {

                if (state == (int)ParseState.InComment)
                {
                    if (m_source.Substring(i).Contains("*/"))
                    {
                        state = 0;
                        tokeninfo.EndIndex = i + m_source.Substring(i).IndexOf("*/") + 1;
                    }
                    else
                    {
                        state = 2;
                        tokeninfo.EndIndex = m_source.Length;
                    }
                    tokeninfo.StartIndex = startIndex;
                    tokeninfo.Color = TokenColor.Comment;
                    tokeninfo.Type = TokenType.Comment;

                    return true;
                }

               

                // A '#' is read differently depending on whether only whitespace comes before it
                // on the line.
                if (m_source[startIndex] == '#')
                {

                    // Walks back from the character before '#'. Any non-whitespace character found
                    // means the '#' is not at the head of the line.
                    int judge = startIndex - 1;
                    Boolean linehead = true;
                    while (judge >= 0)
                    {

                        if (!char.IsWhiteSpace(m_source, judge--))
                        {
                            linehead = false;
                            break;
                        }
                    }

                    // At the head of the line, the word up to the next whitespace is lowercased
                    // and checked as a keyword, so "#Abc" is looked up as "#abc". If it is not a
                    // keyword, the whole rest of the line becomes a comment.
                    if (linehead)
                    {
                        int j = startIndex + 1;
                        for (; j < m_source.Length; j++)
                        {
                            if (char.IsWhiteSpace(m_source[j]))
                            {
                                break;
                            }
                        }
                        if (Configuration.IsKeywords(m_source.Substring(startIndex, j - startIndex).ToLower()))
                        {
                            tokeninfo.Color = TokenColor.Keyword;
                            tokeninfo.Type = TokenType.Keyword;
                            tokeninfo.EndIndex = j - 1;
                        }
                        else
                        {
                            tokeninfo.EndIndex = m_source.Length;
                            tokeninfo.Color = TokenColor.Comment;
                            tokeninfo.Type = TokenType.Comment;
                        }

                    }
                    else
                    {
                        // Anywhere else, '#' starts a number. For "#0x1F" at index 0, j jumps to
                        // 3, then '1' and 'F' are taken, giving EndIndex 4. Without the "0x"
                        // prefix, only decimal digits follow the '#'.
                        int j = startIndex;
                        Boolean ishex = false;
                        if (j < (m_source.Length - 2) && m_source[j + 1] == '0' && (m_source[j + 2] == 'x' || m_source[j + 2] == 'X'))
                        {
                            j += 3;
                            ishex = true;
                        }
                        else
                        {
                            j++;
                        }
                        while (j < m_source.Length && (char.IsDigit(m_source[j]) || (ishex && availableHexNumber(m_source.Substring(j, 1)))))
                        {
                            j++;
                        }
                        tokeninfo.Color = TokenColor.Number;
                        tokeninfo.Type = TokenType.Literal;
                        tokeninfo.EndIndex = j - 1;
                    }
                }
                else if (m_source[startIndex] == '.')
                {
                    int j = startIndex + 1;
                    for (; j < m_source.Length; j++)
                    {
                        if (!(char.IsLetterOrDigit(m_source[j]) || m_source[j] == '_'))
                        {
                            break;
                        }
                    }
                    if (Configuration.IsKeywords(m_source.Substring(startIndex, j - startIndex).ToLower()))
                    {
                        tokeninfo.Color = TokenColor.Keyword;
                        tokeninfo.Type = TokenType.Keyword;
                    }
                    else
                    {
                        tokeninfo.Color = TokenColor.Text;
                        tokeninfo.Type = TokenType.Identifier;
                    }
                    tokeninfo.EndIndex = j - 1;
                }
                else if (char.IsLetter(m_source[startIndex]) || m_source[startIndex] == '_' || (m_source[startIndex] == '$'))
                {
                    int j = startIndex;
                    for (; j < m_source.Length; j++)
                    {
                        if (!(char.IsLetterOrDigit(m_source[j]) || m_source[j] == '_' || m_source[j] == '$' || m_source[j] == '.'))
                        {
                            break;
                        }
                    }
                    tokeninfo.EndIndex = j - 1;
                    if (Configuration.IsKeywords(m_source.Substring(startIndex, j - startIndex)))
                    {
                        tokeninfo.Color = TokenColor.Keyword;
                        tokeninfo.Type = TokenType.Keyword;
                    }
                    else
                    {
                        tokeninfo.Color = TokenColor.Text;
                        tokeninfo.Type = TokenType.Identifier;
                    }
                }
                else if (char.IsDigit(m_source[startIndex]))
                {
                    int j = startIndex;
                    Boolean ishex = false;
                    if (j < m_source.Length - 1 && m_source[j] == '0' && (m_source[j + 1] == 'x' || m_source[j + 1] == 'X'))
                    {
                        j += 2;
                        ishex = true;
                    }
                    while (j < m_source.Length && (char.IsDigit(m_source[j]) || (ishex && availableHexNumber(m_source.Substring(j, 1)))))
                    {
                        j++;
                    }
                    tokeninfo.Color = TokenColor.Number;
                    tokeninfo.Type = TokenType.Literal;
                    tokeninfo.EndIndex = j - 1;
                }
                else if (m_source[startIndex] == '"')
                {
                    int j = startIndex + 1;
                    for (; j < m_source.Length; j++)
                    {
                        if (m_source[j] == '"' && availableQuote(m_source.Substring(startIndex, (j - startIndex) + 1)))
                        {
                            break;
                        }
                    }
                    tokeninfo.EndIndex = j;
                    tokeninfo.Color = TokenColor.String;
                    tokeninfo.Type = TokenType.String;
                }
                else if (m_source[startIndex] == '\'')
                {
                    int j = startIndex + 1;
                    for (; j < m_source.Length; j++)
                    {
                        if (m_source[j] == '\'' && availableQuote(m_source.Substring(startIndex, (j - startIndex) + 1)))
                        {
                            break;
                        }
                    }
                    tokeninfo.EndIndex = j;
                    tokeninfo.Color = TokenColor.String;
                    tokeninfo.Type = TokenType.String;

                }
                else
                {
                    if (m_source[startIndex].Equals('/') && startIndex + 1 < m_source.Length && m_source[startIndex + 1].Equals('*'))
                    {
                        if (startIndex + 2 < m_source.Length && m_source.Substring(startIndex + 2).Contains("*/"))
                        {
                            state = 0;
                            tokeninfo.EndIndex = startIndex + 2 + m_source.Substring(startIndex + 2).IndexOf("*/") + 1;
                        }
                        else
                        {
                            state = 2;
                            tokeninfo.EndIndex = m_source.Length;
                        }
                        tokeninfo.StartIndex = startIndex;
                        tokeninfo.Color = TokenColor.Comment;
                        tokeninfo.Type = TokenType.Comment;
                        return true;
                    }
                    // "//" makes the rest of the line a comment and resets state to 0.
                    if (m_source[startIndex].Equals('/') && startIndex + 1 < m_source.Length)
                    {
                        if (m_source[startIndex + 1].Equals('/'))
                        {
                            state = 0;
                            tokeninfo.StartIndex = startIndex;
                            tokeninfo.EndIndex = m_source.Length;
                            tokeninfo.Color = TokenColor.Comment;
                            tokeninfo.Type = TokenType.Comment;
                            return true;
                        }
                    }
                    // Any other character becomes a one-character text token.
                    tokeninfo.EndIndex = startIndex;
                    tokeninfo.Color = TokenColor.Text;
                    tokeninfo.Type = TokenType.Text;
                }

                tokeninfo.StartIndex = startIndex;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts the run of backslashes just before the final character of s. An even count,
        /// including zero, means that final quote does close the string: for "a\\" the two
        /// backslashes cancel. The opening quote at index 0 always stops the backward walk.
        /// </summary>
        private bool availableQuote(String s)
        {
            int length = s.Length - 2;
            int count = 0;
            while ('\\' == s[length--])
            {
                count++;
            }
            if (count % 2 != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only for a single letter A–F in either case; callers check decimal digits
        /// separately.
        /// </summary>
        private Boolean availableHexNumber(String c)
        {
            List<String> hexNumber = new List<string>();
            hexNumber.Add("A");
            hexNumber.Add("B");
            hexNumber.Add("C");
            hexNumber.Add("D");
            hexNumber.Add("E");
            hexNumber.Add("F");
            String ch = c.ToUpper();
            if (hexNumber.Contains(ch))
            {
                return true;
            }
            return false;
        }

    }
}
