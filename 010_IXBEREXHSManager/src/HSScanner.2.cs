namespace IXBEREX.HSManager
{
	using System;
	using System.Collections.Generic;

	using Microsoft.VisualStudio;
	using Microsoft.VisualStudio.Package;
	using Microsoft.VisualStudio.TextManager.Interop;

	class HsScanner : IScanner
	{
		private string m_source;
		/// <summary>
		/// Position of the next unscanned character in m_source, advanced after each token.
		/// </summary>
		private int m_offset;

        enum ParseState
        {
            InText = 0,
            InQuotes = 1,
            InComment = 2
        }

		/// <summary>
		/// The buffer is not kept; text arrives one line at a time through SetSource.
		/// </summary>
		public HsScanner(IVsTextLines buffer)
		{
		}

        public bool ScanTokenAndProvideInfoAboutIt(TokenInfo tokenInfo, ref int state)
        {
			try
			{
				// Once the offset reaches the end of the line the call returns false, which ends
				// scanning for that line.
				if (tokenInfo != null && m_offset < m_source.Length)
				{
					string text = m_source;
					while (m_offset < text.Length && Char.IsWhiteSpace(text[m_offset])) ++m_offset;
					if (GetNextToken(m_offset, ref tokenInfo, ref state))
					{
						// EndIndex is inclusive, hence the +1; tokens that run to the end of the
						// line set EndIndex to the line length, so the next call finds nothing
						// left.
						m_offset = tokenInfo.EndIndex + 1; //We've cache this offset so we leave the next character as is.
						return true;
					}
					else //unfinished tokens
					{

						return false;
					}
				}
			}
			catch (Exception e)
			{
				// Any error is written to the console and scanning of this line stops.
				Console.Write(e.Message);
				return false;
			}
			return false;
        }

        public void SetSource(string source, int offset)
        {
            m_source = source;
            m_offset = offset;
        }

        private bool GetNextToken(int startIndex, ref TokenInfo tokeninfo, ref int state)
        {
            int index = startIndex;
			if (index >= m_source.Length)
				return false;

			if (state == (int)ParseState.InComment)
			{
				if (m_source.Substring(index).Contains("*/"))
				{
					state = (int)ParseState.InText;
					tokeninfo.EndIndex = index + m_source.Substring(index).IndexOf("*/") + 1;
				}
				else
				{
					state = (int)ParseState.InComment;
					tokeninfo.EndIndex = m_source.Length;
				}

				tokeninfo.StartIndex = startIndex;
                tokeninfo.Color = TokenColor.Comment;
				tokeninfo.Type = TokenType.Comment;
				return true;
			}

			// '#' starts a line comment only when nothing but whitespace comes before it on the
			// line; after other text it starts an immediate number such as #12 or #0x1F.
			if (m_source[startIndex] == '#')
			{
				int pos = startIndex - 1;
				bool commentExist = true;
				while (pos >= 0)
				{
					if (!Char.IsWhiteSpace(m_source, pos--))
					{
						commentExist = false;
						break;
					}
				}
				if (commentExist)
				{
					tokeninfo.EndIndex = m_source.Length;
					tokeninfo.Color = TokenColor.Comment;
					tokeninfo.Type = TokenType.Comment;
				}
				else
				{
					int temp = startIndex;
					bool hexflag = false;
					// For "#0x1F" the check sees '0' then 'x', skips three characters to '1' and
					// allows hex letters, so the loop stops after 'F' and EndIndex lands on 'F';
					// for "#12" it only steps past '#'.
					if ((temp < m_source.Length - 2) && (m_source[temp + 1] == '0'))
					{
						if (m_source[temp + 2] == 'x' || m_source[temp + 2] == 'X')
						{
							temp += 3;
							hexflag = true;
						}
						else
						{
							temp++;
						}
					}
					else
					{
						temp++;
					}
					while (temp < m_source.Length &&
						(Char.IsDigit(m_source[temp]) || (hexflag && availableHexNumber(m_source.Substring(temp, 1)))))
					{
						temp++;
					}
					tokeninfo.Color = TokenColor.Number;
					tokeninfo.Type = TokenType.Operator;
					tokeninfo.EndIndex = temp - 1;
				}

			}
			else if (m_source[startIndex] == '.')
			{
				// A directive is '.' followed by letters, digits or underscores, lowercased before
				// the keyword lookup so .TEXT and .text color alike.
				int endLocation = startIndex + 1;
				while (endLocation < m_source.Length)
				{
					if (!Char.IsLetterOrDigit(m_source[endLocation]) && m_source[endLocation] != '_')
						break;
					endLocation++;
				}


				if (Configuration.IsKeywords(m_source.Substring(startIndex, endLocation - startIndex).ToLower()))
				{
					tokeninfo.Color = TokenColor.Keyword;
					tokeninfo.Type = TokenType.Keyword;
				}
				else
				{
					tokeninfo.Color = TokenColor.Identifier;
					tokeninfo.Type = TokenType.Identifier;
				}
				tokeninfo.EndIndex = endLocation - 1;

			}
			else if (char.IsLetter(m_source[startIndex]) || m_source[startIndex] == '_' || m_source[startIndex] == '$')
			{
				// Identifiers may also contain '$' and '.', so a dotted name stays one token;
				// unlike directives, the lookup uses the text as typed.
				int endLocation = startIndex;
				while (endLocation < m_source.Length)
				{
					if (!Char.IsLetterOrDigit(m_source[endLocation]) && m_source[endLocation] !='_' && m_source[endLocation] != '$' && m_source[endLocation] !='.' )
						break;
					endLocation++;
				}
				tokeninfo.EndIndex = endLocation - 1;

				// Check if the string is an identifier, a keyword or an operator.
				if (Configuration.IsKeywords(m_source.Substring(startIndex, endLocation - startIndex)))
				{
					tokeninfo.Color = TokenColor.Keyword;
					tokeninfo.Type = TokenType.Keyword;
				}
				else
				{
					tokeninfo.Color = TokenColor.Identifier;
					tokeninfo.Type = TokenType.Identifier;
				}
			}
			else if (char.IsDigit(m_source[startIndex]))
			{
				int endLocation = startIndex;
				bool hexflag = false;
				// A leading 0x or 0X switches to hex, so "0x1Fg" stops before 'g' with EndIndex on
				// 'F', while "42" reads decimal digits only.
				if ((endLocation < m_source.Length - 1) && (m_source[endLocation] == '0') && (m_source[endLocation + 1] == 'x' || m_source[endLocation+1] == 'X'))
				{
					endLocation += 2;
					hexflag = true;
				}

				while (endLocation < m_source.Length && (char.IsDigit(m_source[endLocation]) || (hexflag && availableHexNumber(m_source.Substring(endLocation,1)) )))
				{
					endLocation++;
				}

				tokeninfo.Color = TokenColor.Number;
				// Numbers get the number color but the operator token type.
				tokeninfo.Type = TokenType.Operator;
				tokeninfo.EndIndex = endLocation - 1;
			}
			else if (m_source[startIndex] == '"')
			{
				// The closing quote must not be escaped, which availableQuote decides; with no
				// closing quote on the line, EndIndex equals the line length.
				int endLocation = startIndex + 1;
				while (endLocation < m_source.Length)
				{
					if (m_source[endLocation] == '"' && availableQuote(m_source.Substring(startIndex, endLocation - startIndex + 1)))
						break;
					endLocation++;
				}
				
				tokeninfo.EndIndex = endLocation;
				tokeninfo.Color = TokenColor.String;
				tokeninfo.Type = TokenType.String;
			}
			else if (m_source[startIndex] == '\'')
			{
				// Single-quoted literals follow the same escape rule as double-quoted strings.
				int endLocation = startIndex + 1;
				while (endLocation < m_source.Length)
				{
					if (m_source[endLocation] == '\'' && availableQuote(m_source.Substring(startIndex, endLocation - startIndex + 1)))
						break;
					endLocation++;
				}

				tokeninfo.EndIndex = endLocation;
				tokeninfo.Color = TokenColor.String;
				tokeninfo.Type = TokenType.String;
			}
            else
            {
				char ch = m_source[startIndex];
				if (ch.Equals('/') && ((startIndex + 1) < m_source.Length))
				{
					if (m_source[startIndex + 1].Equals('*'))
					{
						if (((startIndex + 2) < m_source.Length) && m_source.Substring(startIndex + 2).Contains("*/"))
						{
							state = (int)ParseState.InText;
							tokeninfo.EndIndex = startIndex + 2 + m_source.Substring(startIndex + 2).IndexOf("*/") + 1;
						}
						else
						{
							// Without a closing mark on this line, the InComment state makes the
							// next line resume inside the comment.
							state = (int)ParseState.InComment;
							tokeninfo.EndIndex = m_source.Length;
						}


						tokeninfo.StartIndex = startIndex;
						tokeninfo.Color = TokenColor.Comment;
						tokeninfo.Type = TokenType.Comment;
						// Returns early because this branch sets StartIndex itself instead of
						// reaching the shared assignment below.
						return true;
					}
				}
				// Any other character, such as ',' or '[', or a '/' not followed by '*', becomes a
				// one-character text token.
				tokeninfo.EndIndex = startIndex;
				tokeninfo.Color = TokenColor.Text;
				tokeninfo.Type = TokenType.Unknown;
			}
			tokeninfo.StartIndex = startIndex;
			return true;
        }

		/// <summary>
		/// Gets the text from the opening quote up to a candidate closing quote and counts the
		/// backslashes right before that last quote; one backslash (odd) means the quote is escaped
		/// and scanning goes on, two (even) mean the quote closes the literal.
		/// </summary>
		private bool availableQuote(string s)
		{	
			int i = s.Length-2;
			int count = 0;
			while (s[i] == '\\')
			{
				i--;
				count++;
			}
			if ((count % 2) != 0)
				return false;
			return true;
		}

        /// <summary>
        /// True only for a single hex letter A to F in either case; digits are checked separately
        /// by Char.IsDigit in the callers.
        /// </summary>
        private bool availableHexNumber(string c)
        {
			List<string> list = new List<string>();
			list.Add("A");
			list.Add("B");
			list.Add("C");
			list.Add("D");
			list.Add("E");
			list.Add("F");

			string s = c.ToUpper();
			
			if (list.Contains(s))
				return true;
			return false;
		}
	}
}
