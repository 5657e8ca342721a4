/*
 * Parses raw GDB/MI reply text into an MIOutput object tree. ParseCmd splits the text into lines,
 * peels off each line's numeric token, and sends '^' lines to ProcessMIResultRecord and all other
 * lines to ProcessMIOOBRecord. Both pass their remaining text to a recursive-descent chain:
 * ProcessMIResults, ProcessMIResult, ProcessMIValue, ProcessMITuple, ProcessMIList and
 * TranslateCString. That chain consumes one shared FSB cursor from the front, so each step must
 * leave the cursor just after what it read. The record classes hold the parsed token, class and
 * results, and can print themselves back in MI syntax.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// A string with a moving start offset. pos marks the first unread character, and every index
    /// passed in is relative to pos. Consuming from the front only advances pos instead of building
    /// a new string.
    /// </summary>
    public class FSB
    {
        private string buf;
        private int pos;
        /// <summary>
        /// Set when this view was built from another FSB; Clone clears it before the first edit
        /// that rewrites buf.
        /// </summary>
        private bool shared;

        public FSB(string buf)
        {
            this.buf = buf;
            pos = 0;
            shared = false;
        }

        /// <summary>
        /// Starts at the same read position as fbuf; after that, reads on either object do not move
        /// the other's pos.
        /// </summary>
        public FSB(FSB fbuf)
        {
            pos = fbuf.pos;
            buf = fbuf.buf;

            shared = true;
        }

        /// <summary>
        /// Characters left to read, clamped to 0 if pos has run past the end.
        /// </summary>
        public int Length()
        {
            int n = buf.Length - pos;

            if (n < 0)
            {
                return 0;
            }
            
            return n;
        }

        /// <summary>
        /// Index 0 is the next unread character; an index at or past Length() throws from the
        /// string indexer.
        /// </summary>
        public char CharAt(int index)
        {
            return buf[index + pos];
        }

        private void Clone()
        {
            if (shared)
            {
                buf = (string)buf.Clone();
                shared = false;
            }
        }

        /// <summary>
        /// Removing the first character is just pos++; any other index rebuilds buf without that
        /// character.
        /// </summary>
        public FSB DeleteCharAt(int index)
        {
            if (index == 0)
            {
                pos++;
            }
            else
            {
                Clone();
                buf = buf.Remove(pos + index, 1);
            }

            return this;
        }

        /// <summary>
        /// With start 0, the first end characters are consumed by advancing pos, e.g. Delete(0, 5)
        /// on addr=... leaves the text after '='. For any other start, end is inclusive and end -
        /// start + 1 characters are cut out of buf.
        /// </summary>
        public FSB Delete(int start, int end)
        {
            if (start == 0)
            {
                pos += end - start;
            }
            else
            {
                Clone();
                buf = buf.Remove(start + pos, end - start + 1);
            }

            return this;
        }

        /// <summary>
        /// A length of zero consumes everything left by moving pos to the end of buf;
        /// ProcessMIResult relies on this after taking the rest as a variable name.
        /// </summary>
        public void SetLength(int length)
        {
            if (length == 0)
            {
                pos = buf.Length;
            }
            else
            {
            }
        }

        /// <summary>
        /// end is inclusive, so SubString(0, 3) returns four characters; this is why
        /// ProcessMIResult passes the '=' index minus one.
        /// </summary>
        public string SubString(int start, int end)
        {
            return buf.Substring(start + pos, end - start + 1);
        }

        public string toString()
        {
            return buf.Substring(pos);
        }

        /// <summary>
        /// Returns the offset relative to pos, so it can go straight back into CharAt, SubString or
        /// Delete; returns -1 when the character is absent.
        /// </summary>
        public int IndexOf(char c)
        {
            int n = buf.Length;

            for (int i = pos; i < n; i++)
            {
                if (buf[i] == c)
                {
                    return i - pos;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns false as soon as fewer than s.Length characters remain, before any comparison.
        /// </summary>
        public bool StartsWith(string s)
        {
            int n = Math.Min(s.Length, this.Length());
            if (n < s.Length)
            {
                return false;
            }
            for (int i = 0; i < n; i++)
            {
                if (!(s[i] == buf[pos + i]))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// GDB/MI result-record
    /// </summary>
    public class MIResultRecord
    {
        /// <summary>
        /// Result-class words that SetResultClass maps to ResultClass values through rc_dict.
        /// </summary>
        public const string K_Done = "done";
        public const string K_Running = "running";
        public const string K_Connected = "connected";
        public const string K_Error = "error";
        public const string K_Exit = "exit";

        /// <summary>
        /// Defaults to a shared empty array, so Reindex and toString work on records that have no
        /// results.
        /// </summary>
        private MIResult[] results = null_results;
        private string result_class = "";
        private ResultClass result_class_id = ResultClass.RC_None;
        /// <summary>
        /// -1 until SetToken is called; ParseCmd passes -1 when no token has appeared yet in the
        /// reply.
        /// </summary>
        private int token = -1;

        private static MIResult[] null_results = new MIResult[0];
        private static Dictionary<string, ResultClass> rc_dict = null;
        /// <summary>
        /// ResultClass
        /// </summary>
        public enum ResultClass
        {
            RC_None,
            RC_Done,
            RC_Running,
            RC_Connected,
            RC_Error,
            RC_Exit
        }

        /// <summary>
        /// Builds rc_dict once, before the class is first used, so SetResultClass can look up enum
        /// values.
        /// </summary>
        static MIResultRecord()
        {
            rc_dict = new Dictionary<string, ResultClass>();
            rc_dict[K_Done] = ResultClass.RC_Done;
            rc_dict[K_Connected] = ResultClass.RC_Connected;
            rc_dict[K_Error] = ResultClass.RC_Error;
            rc_dict[K_Exit] = ResultClass.RC_Exit;
            rc_dict[K_Running] = ResultClass.RC_Running;
        }

        /// <summary>
        /// Gets the token of GDB/MI result-record
        /// </summary>
        /// <returns></returns>
        public int GetToken()
        {
            return token;
        }

        /// <summary>
        /// Sets the token of GDB/MI result-record.
        /// </summary>
        /// <param name="id"></param>
        public void SetToken(int id)
        {
            token = id;
        }
		/// <summary>
		/// Gets the result-class of GDB/MI result-record.
		/// </summary>
        /// <returns></returns>
        public string GetResultClass()
        {
            return result_class;
        }

        public ResultClass GetResultClassID()
        {
            return result_class_id;
        }

        /// <summary>
        /// Sets the result-class of GDB/MI result-record.
        /// </summary>
        /// <param name="type"></param>
        public void SetResultClass(string type)
        {
            // The string is kept as given. result_class_id changes only for a word found in
            // rc_dict, so an unknown word leaves the earlier id, which is RC_None on a new record.
            result_class = type;
            if (rc_dict.ContainsKey(result_class))
            {
                result_class_id = rc_dict[result_class];
            }
        }

        public MIResult[] GetMIResults()
        {
            return results;
        }

        public void SetMIResults(MIResult[] res)
        {
            results = res;
        }

		/// <summary>
		/// reindex GDB/MI result
		/// </summary>
        public void Reindex()
        {
            // Passes Reindex down to every result; MIOutput.Reindex calls this once parsing is
            // complete.
            for (int i = 0; i < results.Length; i++)
            {
				/// reindex every result
                results[i].Reindex();
            }
        }

        /// <summary>
        /// Rebuilds the MI line as token, '^', class and comma-prefixed results, e.g. token 12,
        /// class done and one result x give 12^done,x=...; a record without a token prints -1
        /// first.
        /// </summary>
        public string toString()
        {
            string str = "";

            str += token.ToString();
            str += "^";
            str += result_class;

            for (int i = 0; i < results.Length; i++)
            {
                str += ",";
                str += results[i].toString();
            }
            return str;
        }
    }

	/// <summary>
	/// GDB/MI OOB data records. <p>
    /// for details see: http://sourceware.org/gdb/onlinedocs/gdb/GDB_002fMI-Output-Syntax.html#GDB_002fMI-Output-Syntax
	/// </summary>
    public abstract class MIAsyncRecord : MIOOBRecord
    {
        /// <summary>
        /// null means no results were set; GetMIResults then returns the shared empty array.
        /// </summary>
        private MIResult[] results = null;
        private string asyn_class = "";
        /// <summary>
        /// Set only by SetAsyncClass; nothing in this class sets it back to false.
        /// </summary>
        private bool is_stopped = false;
        /// <summary>
        /// 0 means no token, and toString then prints no number.
        /// </summary>
        private int token = 0;

        private static MIResult[] null_results = new MIResult[0];

        protected MIAsyncRecord()
        {
        }

        /// <summary>
        /// Get the token.
        /// </summary>
        /// <returns>the token value.</returns>
        public int GetToken()
        {
            return token;
        }

        /// <summary>
        /// Set the async token.
        /// </summary>
        /// <param name="id">the new token value.</param>
        public void SetToken(int id)
        {
            token = id;
        }

        /// <summary>
        /// Gets the async class of GDB/MI out-of-band.
        /// </summary>
        /// <returns></returns>
        public string GetAsyncClass()
        {
            return asyn_class;
        }

        /// <summary>
        /// Sets the result class of MI notify async output.
        /// </summary>
        /// <param name="cls"></param>
        public void SetAsyncClass(string cls)
        {
            asyn_class = cls;

            // Any class beginning with stopped marks the record as a stop event for IsStopped.
            if (cls.StartsWith("stopped"))
            {
                is_stopped = true;
            }
        }

        public bool IsStopped()
        {
            return is_stopped;
        }

		/// <summary>
		/// Gets the GDB/MI result list.
		/// </summary>
		/// <returns>the GDB/MI result list.</returns>
        public MIResult[] GetMIResults()
        {
            if (results == null)
            {
                return null_results;
            }
            
            return results;
        }

        /// <summary>
        /// Sets the GDB/MI result list.
        /// </summary>
        /// <param name="res">contains the results.</param>
        public void SetMIResults(MIResult[] res)
        {
            results = res;
        }

        /// <summary>
        /// Rebuilds the MI line: an optional token, a prefix, the class, comma-prefixed results and
        /// a closing newline, so MIOutput.toString can simply concatenate records.
        /// </summary>
        public string toString()
        {
            string str = "";

            if (token != 0)
            {
                str += token.ToString();
            }

            // The prefix comes from the runtime type name: '*' for exec, '+' for status and '='
            // for notify output; any other subclass gets no prefix.
            if (GetType().Name == "MIExecAsyncOutput")
            {
                str += "*";
            }
            else if (GetType().Name == "MIStatusAsyncOutput")
            {
                str += "+";
            }
            else if (GetType().Name == "MINotifyAsyncOutput")
            {
                str += "=";
            }

            str += asyn_class;

            if (results != null)
            {
                for (int i = 0; i < results.Length; i++)
                {
                    str += ",";
                    str += results[i].toString();
                }
            }

            str += "\n";
            return str;
        }
    }

    public class MIExecAsyncOutput : MIAsyncRecord
    {
        public MIExecAsyncOutput()
        {
        }
    }

    public class MIStatusAsyncOutput : MIAsyncRecord
    {
        public MIStatusAsyncOutput()
        {
        }
    }

    public class MINotifyAsyncOutput : MIAsyncRecord
    {
        public MINotifyAsyncOutput()
        {
        }
    }

    public class MICmdParser
    {
        /// <summary>
        /// One UTF-8 decoder instance is shared by all parsers; DecodeUTF8 uses it for
        /// octal-escaped bytes.
        /// </summary>
        public static Decoder Decoder = Encoding.GetEncoding("UTF-8").GetDecoder();

        public MICmdParser()
        {
        }

		/// <summary>
		/// buffer is the line after the token and '^'. The class word must come first, e.g.
		/// done,value="3" gives class done plus results parsed from value="3"; any other word
		/// throws. Text after the class that does not start with a comma is ignored.
		/// </summary>
		private MIResultRecord ProcessMIResultRecord(string buffer, int id)
		{
			MIResultRecord rr = new MIResultRecord();
			rr.SetToken(id);

			if (buffer.StartsWith("done"))
			{
				rr.SetResultClass("done");
				buffer = buffer.Remove(0, "done".Length);
			}
			else if (buffer.StartsWith("error"))
			{
				rr.SetResultClass("error");
				buffer = buffer.Remove(0, "error".Length);
			}
			else if (buffer.StartsWith("exit"))
			{
				rr.SetResultClass("exit");
				buffer = buffer.Remove(0, "exit".Length);
			}
			else if (buffer.StartsWith("running"))
			{
				rr.SetResultClass("running");
				buffer = buffer.Remove(0, "running".Length);
			}
			else if (buffer.StartsWith("connected"))
			{
				rr.SetResultClass("connected");
				buffer = buffer.Remove(0, "connected".Length);
			}
			else
			{
				throw new Exception("the return from GDB is invalid.");
			}

			// Without a comma the record keeps its empty result array.
			if (buffer.Length > 0 && buffer[0] == ',')
			{
				buffer = buffer.Remove(0, 1);
				MIResult[] results = ProcessMIResults(new FSB(buffer));
				rr.SetMIResults(results);
			}

			return rr;
		}

        /// <summary>
        /// The first character picks the record kind, so buffer must not be empty; ParseCmd calls
        /// this only for non-empty lines.
        /// </summary>
        private MIOOBRecord ProcessMIOOBRecord(string buffer, int id)
        {
            MIOOBRecord oob = null;
            char ch = buffer[0];
            if ((ch == '*') || (ch == '+') || (ch == '='))
            {
                buffer = buffer.Remove(0, 1);

                MIAsyncRecord ar = null;
                switch (ch)
                {
                    case '*':
                        ar = new MIExecAsyncOutput();
                        break;
                    case '+':
                        ar = new MIStatusAsyncOutput();
                        break;
                    case '=':
                        ar = new MINotifyAsyncOutput();
                        break;
                }
                ar.SetToken(id);

                // The async class runs up to the first comma, e.g. stopped,reason=... gives class
                // stopped and leaves reason=... for the results. With no comma, the whole trimmed
                // text is the class.
                int i = buffer.IndexOf(',');
                if (i != -1)
                {
                    string cls = buffer.Substring(0, i);
                    ar.SetAsyncClass(cls);
                    buffer = buffer.Remove(0, i + 1);
                }
                else
                {
                    ar.SetAsyncClass(buffer.Trim());
                    buffer = "";
                }
                // Called even when nothing is left: an empty buffer still yields one result with
                // an empty variable and an empty MIConst.
                MIResult[] results = ProcessMIResults(new FSB(buffer));
                ar.SetMIResults(results);
                oob = ar;
            }
            else if ((ch == '~') || (ch == '@') || (ch == '&'))
            {
                buffer = buffer.Remove(0, 1);
                MIStreamRecord sr = null;
                switch (ch)
                {
                    case '~':
                        sr = new MIConsoleStreamOutput();
                        break;
                    case '@':
                        sr = new MITargetStreamOutput();
                        break;
                    case '&':
                        sr = new MILogStreamOutput();
                        break;
                }
                // Stream text is a quoted C string. The opening quote is dropped here, and
                // TranslateCString stops at the closing quote, unescaping as it goes.
                if (buffer.Length > 0 && buffer[0] == '"')
                {
                    buffer = buffer.Remove(0, 1);
                }
                sr.SetCString(TranslateCString(new FSB(buffer)));
                oob = sr;
            }
            else
            {
                // A line with no known prefix is kept as raw target output, with the newline that
                // Split removed added back.
                MIStreamRecord sr = new MITargetStreamOutput();
                sr.SetCString(buffer + "\n");
                oob = sr;
            }
            return oob;
        }

        /// <summary>
        /// Reads one result, then another after each comma. It stops at the first character that is
        /// not a comma, such as a closing brace or bracket, and leaves that character for the
        /// caller.
        /// </summary>
        private MIResult[] ProcessMIResults(FSB buffer)
        {
            List<MIResult> results = new List<MIResult>();

            MIResult result = ProcessMIResult(buffer);
            if (result != null)
            {
                results.Add(result);
            }

            while (buffer.Length() > 0 && buffer.CharAt(0) == ',')
            {
                buffer.DeleteCharAt(0);
                result = ProcessMIResult(buffer);
                if (result != null)
                {
                    results.Add(result);
                }
            }

            return results.ToArray();
        }

        private MIResult ProcessMIResult(FSB buffer)
        {
            MIResult result = new MIResult();
            int index;

            // A result needs a leading letter and an '=' somewhere ahead. For bkpt={number="1"},
            // '=' is at 4, SubString(0, 3) gives bkpt, Delete(0, 5) skips past '=', and the value
            // parse starts at '{'. IndexOf scans the whole remaining text, not only up to the next
            // comma.
            if (buffer.Length() > 0 && char.IsLetter(buffer.CharAt(0)) && (index = buffer.IndexOf('=')) != -1)
            {
                string var = buffer.SubString(0, index - 1);
                result.SetVariable(var);
                buffer.Delete(0, index + 1);
                MIValue val = ProcessMIValue(buffer);
                result.SetMIValue(val);
            }
            else
            {
                // Otherwise all remaining text becomes the variable name with an empty constant,
                // and the buffer is emptied so the callers' loops end.
                result.SetVariable((buffer.toString()));
                result.SetMIValue(new MIConst());
                buffer.SetLength(0);
            }

            return result;
        }

        /// <summary>
        /// Dispatches on the opening character and consumes it. For any other character it returns
        /// null and consumes nothing, which ProcessMIList uses to fall back to parsing a name=value
        /// result.
        /// </summary>
        private MIValue ProcessMIValue(FSB buffer)
        {
            MIValue val = null;
            if (buffer.Length() > 0)
            {
                if (buffer.CharAt(0) == '{')
                {
                    buffer.DeleteCharAt(0);
                    val = ProcessMITuple(buffer);
                }
                else if (buffer.CharAt(0) == '[')
                {
                    buffer.DeleteCharAt(0);
                    val = ProcessMIList(buffer);
                }
                else if (buffer.CharAt(0) == '"')
                {
                    buffer.DeleteCharAt(0);
                    MIConst mc = new MIConst();
                    mc.SetCString(TranslateCString(buffer));
                    val = mc;
                }
            }

            return val;
        }

        /// <summary>
        /// Called after '{' has been consumed. The results up to '}' are read, then the brace
        /// itself is removed; {} yields an empty array.
        /// </summary>
        private MIValue ProcessMITuple(FSB buffer)
        {
            MITuple tuple = new MITuple();
            MIResult[] results = null;

            while (buffer.Length() > 0 && !(buffer.CharAt(0) == '}'))
            {
                results = ProcessMIResults(buffer);
            }

            if (buffer.Length() > 0 && buffer.CharAt(0) == '}')
            {
                buffer.DeleteCharAt(0);
            }

            if (results == null)
            {
                results = new MIResult[0];
            }

            tuple.SetMIResults(results);
            return tuple;
        }

        /// <summary>
        /// Called after '[' has been consumed. Lists hold either bare values, e.g. [{...},{...}],
        /// or named results, e.g. [frame={...},frame={...}]. The two kinds go into separate arrays
        /// of the MIList, and the comma after each element is dropped.
        /// </summary>
        private MIValue ProcessMIList(FSB buffer)
        {
            MIList list = new MIList();

            List<MIValue> valuelist = new List<MIValue>();
            List<MIResult> resultlist = new List<MIResult>();
            while (buffer.Length() > 0 && !(buffer.CharAt(0) == ']'))
            {
                MIValue val = ProcessMIValue(buffer);
                if (val != null)
                {
                    valuelist.Add(val);
                }
                else
                {
                    MIResult result = ProcessMIResult(buffer);
                    if (result != null)
                    {
                        resultlist.Add(result);
                    }
                }
                if (buffer.Length() > 0 && buffer.CharAt(0) == ',')
                {
                    buffer.DeleteCharAt(0);
                }
            }

            if (buffer.Length() > 0 && buffer.CharAt(0) == ']')
            {
                buffer.DeleteCharAt(0);
            }

            MIValue[] vals = valuelist.ToArray();
            MIResult[] results = resultlist.ToArray();
            list.SetMIValues(vals);
            list.SetMIResults(results);
            return list;
        }

        /// <summary>
        /// GetCharCount sizes the array before GetChars fills it with the decoded characters.
        /// </summary>
        private string DecodeUTF8(byte[] codes)
        {
            int size = Decoder.GetCharCount(codes, 0, codes.Length);
            char[] chars = new char[size];
            Decoder.GetChars(codes, 0, codes.Length, chars, 0);

            return new string(chars);
        }

        /// <summary>
        /// Called with the buffer just past an opening quote. Copies characters until an unescaped
        /// quote, turning \\ and \" into single characters and keeping other escapes such as \n as
        /// a backslash plus a letter. Three-digit escapes become bytes, and back-to-back escapes
        /// are decoded together, so \303\251 becomes one two-byte UTF-8 character. The consumed
        /// text, closing quote included, is removed from the buffer.
        /// </summary>
        private string TranslateCString(FSB buffer)
        {
            bool transchar = false;
            bool endquote = false;
            string s = "";
            string octstr = "";
            List<Byte> octbytes = new List<Byte>();

            int index = 0;
            while (index < buffer.Length() && !endquote)
            {
                char c = buffer.CharAt(index);
                if (c == '\\')
                {
                    if (transchar)
                    {
                        s = s + c;
                        transchar = false;
                    }
                    else
                    {
                        transchar = true;
                        octstr = "";
                        // An octal escape needs three more characters after the backslash.
                        if (index + 3 < buffer.Length())
                        {
                            for (int j = index + 1; j <= index + 3; j++)
                            {
                                char o = buffer.CharAt(j);
                                if (char.IsDigit(buffer.CharAt(j)))
                                {
                                    octstr += o;
                                }
                            }

                            // All three were digits, so the byte is stored and the digits skipped.
                            // Bytes are decoded only when no further backslash follows, so a
                            // character split over several escapes stays whole.
                            if (octstr.Length == 3)
                            {
                                octbytes.Add(Convert.ToByte(octstr, 8));
                                if (index + 4 >= buffer.Length() || (buffer.CharAt(index + 4) != '\\'))
                                {
                                    s += DecodeUTF8(octbytes.ToArray());
                                    octbytes.Clear();
                                }
                                index += 3;
                                octstr = "";
                                transchar = false;
                            }
                            else
                            {
                                // Not an octal escape: pending bytes are flushed first so they
                                // keep their place before the next character, and transchar stays
                                // set for the escaped character that follows.
                                if (octbytes.Count > 0)
                                {
                                    s += DecodeUTF8(octbytes.ToArray());
                                    octbytes.Clear();
                                }

                                octstr = "";
                            }
                        }
                        else if (octbytes.Count > 0)
                        {
                            // Near the end of the text there is no room for an octal escape, but
                            // pending bytes are still flushed.
                            s += DecodeUTF8(octbytes.ToArray());
                            octbytes.Clear();
                            octstr = "";
                        }
                    }
                }
                else if (c == '"')
                {
                    // An escaped quote is part of the text; an unescaped one ends the string.
                    if (transchar)
                    {
                        s = s + c;
                        transchar = false;
                    }
                    else
                    {
                        endquote = true;
                    }
                }
                else
                {
                    // Unknown escapes keep their backslash, so \n stays as two characters;
                    // MIInfoReg and MIOutput strip that literal \n later.
                    if (transchar)
                    {
                        s = s + "\\";
                    }
                    s = s + c;
                    transchar = false;
                }
                index++;
            }

            // index now counts every consumed character. For abc",x="1" the quote is at 3, index
            // ends at 4, and the buffer then starts at ,x="1".
            buffer.Delete(0, index);

            return s;
        }

        public MIOutput ParseCmd(string buffer)
        {
            MIOutput record = new MIOutput();
            MIResultRecord miRR = null;
            /// MI OOB Record List for this parse.
            List<MIOOBRecord> oobList = new List<MIOOBRecord>(1);
            // id is not reset between lines, so a line without digits reuses the last token seen,
            // or -1 if there was none.
            int id = -1;
            string[] lines = buffer.Split('\n');

            record.SetOriTxt(buffer);

            foreach (string s in lines)
            {
                var s2 = s;

                // A leading run of digits is the token, e.g. 12^done gives id 12 and leaves ^done.
                if (s2.Length > 0 && char.IsDigit(s2[0]))
                {
                    int i = 1;

                    while (i < s2.Length && char.IsDigit(s2[i]))
                    {
                        i++;
                    }

                    string num = s2.Substring(0, i);
                    try
                    {
                        // A token too large for int makes Convert throw; the catch keeps the
                        // previous id, and the digits are still removed.
                        id = Convert.ToInt32(num);
                    }
                    catch (Exception)
                    {
                    }

                    s2 = s2.Remove(0, i);
                }

                // Empty lines, such as the one after a trailing newline, are skipped.
                if (s2.Length > 0)
                {
                    if (s2[0] == '^')
                    {
                        s2 = s2.Remove(0, 1);
                        // If a reply holds several result lines, the last one replaces the earlier
                        // ones.
                        miRR = ProcessMIResultRecord(s2, id);
                    }
                    else
                    {
                        if (s2.StartsWith("(gdb)"))
                        {
							/// let's ignore this case
                            continue;
                        }
                        MIOOBRecord oob = ProcessMIOOBRecord(s2, id);
                        if (oob != null)
                        {
                            oobList.Add(oob);
                        }
                    }
                }
            }

            MIOOBRecord[] oobs = oobList.ToArray();
            record.SetMIOOBRecords(oobs);
            record.SetMIResultRecord(miRR);
			// Runs only after the record is complete, passing down through the result record to
			// every parsed value.
			record.Reindex();
            return record;
        }
    }
}
