/*
 * Wraps a string as a view that starts at offset pos, so removing characters at the front only
 * advances pos instead of building a new string. Every index the public methods take or return is
 * relative to pos. Removals elsewhere rebuild the string with String.Remove.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    public class FSB
    {
        private String buf;
        private int pos;
        private bool shared;

        public FSB(String buf)
        {
            this.buf = buf;
            this.pos = 0;
            this.shared = false;
        }

        /// <summary>
        /// The copy reads the same string from the same offset and is marked shared until its first
        /// removal past the front.
        /// </summary>
        public FSB(FSB fbuf)
        {
            pos = fbuf.pos;
            buf = fbuf.buf;

            shared = true;
        }

        public int Length()
        {
            // pos can pass the end after a front Delete with a large end: for "abc" with pos 2,
            // Delete(0, 5) gives pos 7, so the length is clamped to 0 instead of -4.
            int n = buf.Length-pos ;
            if (n < 0)
                return 0;
            else
                return n;
        }

        public char CharAt(int index)
        {
            return buf[index + pos];
        }

        private void Clone()
        {
            if (shared)
            {
                buf = (String)buf.Clone();
                shared = false;
            }
        }

        public FSB DeleteCharAt(int index)
        {
            if (index == 0)
            {
                pos++;
            }
            else
            {
                Clone();
                buf = buf.Remove(pos + index,1);
            }
            return this;
        }

        /// <summary>
        /// end is exclusive. On a view of "abcd", Delete(0, 2) leaves "cd" by moving pos, and
        /// Delete(1, 3) leaves "ad".
        /// </summary>
        public FSB Delete(int start, int end )
        {
            if (start == 0)
            {
                pos = pos + end - start;
            }
            else
            {
                Clone();
                buf = buf.Remove(pos + start,end - start);
            }
            return this;
        }

        /// <summary>
        /// Only 0 has an effect, emptying the view by moving pos to the end; other lengths are
        /// ignored.
        /// </summary>
        public void SetLength(int length) {
	        if (length == 0) {
		        pos = buf.Length;
            }
        }

        /// <summary>
        /// end is inclusive here, unlike Delete: on "abcd", SubString(1, 2) returns "bc".
        /// </summary>
        public String SubString(int start , int end)
        {
            return buf.Substring(start+pos, end - start+1);
        }

        public String toString()
        {
            return buf.Substring(pos);
        }

        public int IndexOf(char c)
        {
            int n = buf.Length;
            for (int i = pos; i < n; i++ )
            {
                if (buf[i] == c)
                {
                    return i - pos;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns false when fewer characters remain than s has; an empty s returns true.
        /// </summary>
        public bool StartsWith(String s)
        {
            int sl = s.Length;
            int mlen = Math.Min(sl, Length());
            if (mlen < sl)
                return false;
            for (int i = 0; i < mlen; i++)
            {
                if (s[i] != buf[pos + i])
                    return false;
            }
            return true;
        }
    }
}
