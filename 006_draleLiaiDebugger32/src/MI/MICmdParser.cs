/*
 * Turns raw GDB/MI reply text into an MIOutput. ParseCmd splits the text into lines and peels off
 * an optional numeric token. Lines starting with '^' go to ProcessMIResultRecord, and other lines
 * that are not the prompt go to ProcessMIOOBRecord. Both descend through ProcessMIResults,
 * ProcessMIResult, ProcessMIValue, ProcessMITuple and ProcessMIList. These share one FSB buffer
 * and consume characters from its front, so each step leaves the buffer at the next unread
 * character. Quoted strings are unescaped by TranslateCString, which decodes octal byte escapes as
 * UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    public class MICmdParser
    {

        /// <summary>
        /// One static decoder instance is shared by every parser and used by DecodeUTF8.
        /// </summary>
        public static System.Text.Decoder Decoder = System.Text.Encoding.GetEncoding("UTF-8").GetDecoder();

        public MICmdParser()
        {
        }

        /// <summary>
        /// Receives the text after '^'. The result class must be one of five fixed words; otherwise
        /// the whole reply is rejected with an exception. Anything after a following comma is
        /// parsed as the result list, so "done,value=\"3\"" gives class done and one result.
        /// </summary>
        private MIResultRecord ProcessMIResultRecord(string buffer, int id)
        {
            MIResultRecord miResultRecord = new MIResultRecord();
            miResultRecord.SetToken(id);

            if (buffer.StartsWith("done"))
            {
                miResultRecord.SetResultClass("done");
                buffer = buffer.Remove(0, "done".Length);
            }
            else if (buffer.StartsWith("error"))
            {
                miResultRecord.SetResultClass("error");
                buffer = buffer.Remove(0, "error".Length);
            }
            else if (buffer.StartsWith("exit"))
            {
                miResultRecord.SetResultClass("exit");
                buffer = buffer.Remove(0, "exit".Length);
            }
            else if (buffer.StartsWith("running"))
            {
                miResultRecord.SetResultClass("running");
                buffer = buffer.Remove(0, "running".Length);
            }
            else if (buffer.StartsWith("connected"))
            {
                miResultRecord.SetResultClass("connected");
                buffer = buffer.Remove(0, "connected".Length);
            }
            else
            {
                throw new Exception("the return from GDB is invalid.");
            }

            // Text after the class that does not start with a comma is dropped silently.
            if (buffer.Length > 0)
            {
                if (buffer[0] == ',')
                {
                    buffer = buffer.Remove(0, 1);
                    MIResult[] result = ProcessMIResults(new FSB(buffer));
                    miResultRecord.SetMIResults(result);
                }
            }

            return miResultRecord;
        }


        /// <summary>
        /// out-of-band-record
        /// </summary>
        private MIOOBRecord ProcessMIOOBRecord(string buffer, int id)
        {
            MIOOBRecord oobRecord = null;

            // The caller only passes non-empty lines, so buffer[0] always exists.
            char info = buffer[0];
            switch (info)
            {
                case '*':
                case '+':
                case '=':
                    {
                        buffer = buffer.Remove(0, 1);
                        MIAsyncRecord asyncRecord = null;
                        switch (info)
                        {
                            case '*':
                                asyncRecord = new MIExecAsyncOutput();
                                break;
                            case '+':
                                asyncRecord = new MIStatusAsyncOutput();
                                break;
                            case '=':
                                asyncRecord = new MINotifyAsyncOutput();
                                break;
                        }

                        asyncRecord.SetToken(id);

                        int iindex;
                        // The async class runs up to the first comma, so "stopped,reason=..."
                        // gives class "stopped", and the remaining text is parsed as results.
                        if ((iindex = buffer.IndexOf(',')) != -1)
                        {
                            string async_out = buffer.Substring(0, iindex);
                            asyncRecord.SetAsyncClass(async_out);
                            buffer = buffer.Remove(0, iindex + 1);

                        }
                        else
                        {
                            // With no comma, the whole rest is the class. ProcessMIResults on the
                            // empty buffer still returns one result, because ProcessMIResult never
                            // returns null.
                            asyncRecord.SetAsyncClass(buffer.Trim());
                            buffer = "";
                        }

                        MIResult[] result = ProcessMIResults(new FSB(buffer));
                        asyncRecord.SetMIResults(result);

                        oobRecord = asyncRecord;
                    }
                    break;
                case '~':
                case '@':
                case '&':
                    {
                        buffer = buffer.Remove(0, 1);
                        MIStreamRecord streamRecord = null;
                        switch (info)
                        {
                            case '@':
                                streamRecord = new MITargetStreamOutput();
                                break;
                            case '&':
                                streamRecord = new MILogStreamOutput();
                                break;
                            case '~':
                            default:
                                streamRecord = new MIConsoleStreamOutput();
                                break;
                        }

                        // Only the opening quote is dropped here; TranslateCString stops at the
                        // closing quote.
                        if (buffer.Length > 0)
                        {
                            if (buffer[0] == '\"')
                                buffer = buffer.Remove(0, 1);
                        }

                        streamRecord.SetCString(TranslateCString(new FSB(buffer)));
                        oobRecord = streamRecord;
                    }
                    break;
                default:
                    {
                        // Any line without a known prefix, such as plain program output, is kept
                        // verbatim as target stream text. Its newline is added back, since Split
                        // removed it.
                        MIStreamRecord streamRecord = new MITargetStreamOutput();
                        streamRecord.SetCString(buffer + '\n');
                        oobRecord = streamRecord;
                        break;
                    }
            }

            return oobRecord;
        }



        /// <summary>
        /// Parses a comma-separated run of results and stops at the first character after a result
        /// that is not a comma, such as a closing brace or bracket, leaving it for the caller.
        /// </summary>
        private MIResult[] ProcessMIResults(FSB buffer)
        {
            List<MIResult> result_list = new List<MIResult>();


            MIResult miResult = ProcessMIResult(buffer);

            if (miResult != null)
                result_list.Add(miResult);

            while (buffer.Length() > 0 && buffer.CharAt(0) == ',')
            {
                buffer.DeleteCharAt(0);
                miResult = ProcessMIResult(buffer);

                if (miResult != null)
                    result_list.Add(miResult);
            }

            return result_list.ToArray();
        }

        /// <summary>
        /// process one result of MIResults
        /// </summary>
        private MIResult ProcessMIResult(FSB buffer)
        {
            MIResult result = new MIResult();

            // A name=value pair needs a leading letter and an '=' somewhere in the rest of the
            // buffer.
            if (buffer.Length() > 0 && char.IsLetter(buffer.CharAt(0)))
            {
                int iind;
                if ((iind = buffer.IndexOf('=')) != -1)
                {
                    string var = buffer.SubString(0, iind - 1);
                    result.SetVariable(var);
                    // Removes the name and the '=' so the value parser starts on its opening
                    // character.
                    buffer.Delete(0, iind + 1);
                    MIValue val = ProcessMIValue(buffer);
                    result.SetMIValue(val);
                }
                else
                {
                    // Fallback: the whole remaining text becomes the variable with an empty
                    // constant, and the buffer is emptied, which ends every enclosing loop.
                    result.SetVariable(buffer.toString());
                    result.SetMIValue(new MIConst());
                    buffer.SetLength(0);
                }
            }
            else
            {
                result.SetVariable(buffer.toString());
                result.SetMIValue(new MIConst());
                buffer.SetLength(0);
            }

            return result;
        }


        /// <summary>
        /// Dispatches on the first character: '{' gives a tuple, '[' a list and '"' a string. For
        /// anything else it returns null without consuming input, which ProcessMIList uses to fall
        /// back to a name=value result.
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
                    val = new MIConst();
                    ((MIConst)val).SetCString(TranslateCString(buffer));
                }
            }
            return val;
        }

        private MIValue ProcessMITuple(FSB buffer)
        {
            MITuple tuple = new MITuple();

            MIResult[] result = null;
            // Keeps calling ProcessMIResults until the closing brace. result is replaced on each
            // pass, and an empty tuple "{}" ends with zero results.
            while (buffer.Length() > 0 && buffer.CharAt(0) != '}')
            {
                result = ProcessMIResults(buffer);
            }

            // Consumes the closing brace so the enclosing parser sees the next comma.
            if (buffer.Length() > 0 && buffer.CharAt(0) == '}')
            {
                buffer.DeleteCharAt(0);
            }

            if (result == null)
            {
                result = new MIResult[0];
            }


            tuple.SetMIResults(result);
            return tuple;
        }

        /// <summary>
        /// A list may hold bare values, as in ["a","b"], or name=value results, as in
        /// [frame={...},frame={...}]. They are kept in two separate arrays, so their relative order
        /// across kinds is not recorded.
        /// </summary>
        private MIValue ProcessMIList(FSB buffer)
        {
            MIList list = new MIList();

            List<MIValue> value_list = new List<MIValue>();
            List<MIResult> result_list = new List<MIResult>();

            while (buffer.Length() > 0 && buffer.CharAt(0) != ']')
            {
                MIValue value = ProcessMIValue(buffer);
                if (value != null)
                {
                    value_list.Add(value);
                }
                else
                {
                    MIResult result = ProcessMIResult(buffer);
                    if (result != null)
                    {
                        result_list.Add(result);
                    }
                }

                // Skips the comma separating two elements.
                if (buffer.Length() > 0)
                {
                    if (buffer.CharAt(0) == ',')
                    {
                        buffer.DeleteCharAt(0);
                    }
                }

            }

            if (buffer.Length() > 0)
            {
                if (buffer.CharAt(0) == ']')
                {
                    buffer.DeleteCharAt(0);
                }
            }

            MIValue[] values = value_list.ToArray();
            MIResult[] results = result_list.ToArray();
            list.SetMIValues(values);
            list.SetMIResults(results);

            return list;
        }

        /// <summary>
        /// Decodes a collected byte run, so the octal escapes \303\251 give bytes 0xC3 0xA9 and the
        /// single character é.
        /// </summary>
        private string DecodeUTF8(byte[] codes)
        {
            int chars = Decoder.GetCharCount(codes, 0, codes.Length);
            char[] charr = new char[chars];

            Decoder.GetChars(codes, 0, codes.Length, charr, 0);
            return new string(charr);
        }

        /// <summary>
        /// Reads a C string starting just after its opening quote and stops at the first unescaped
        /// quote. \\ and \" become a literal backslash and quote, and a backslash followed by three
        /// digits is an octal byte. Any other escape, such as \n, is kept as the two characters
        /// backslash and n.
        /// </summary>
        private string TranslateCString(FSB buffer)
        {
            bool escaped = false;
            bool done = false;
            string result = "";

            string code_oct_str = "";
            List<byte> code_seg = new List<byte>();
            int i;

            for (i = 0; i < buffer.Length() && !done; i++)
            {
                char ch = buffer.CharAt(i);

                if (ch == '\\')
                {
                    if (escaped)
                    {
                        result += ch;
                        escaped = false;
                    }
                    else
                    {
                        escaped = true;


                        code_oct_str = "";
                        // Looking three characters ahead needs at least one more character after
                        // them, such as the closing quote.
                        if (i + 3 < buffer.Length())
                        {
                            for (int j = i + 1; j <= i + 3; j++)
                            {
                                char ch2 = buffer.CharAt(j);
                                if (char.IsDigit(buffer.CharAt(j)))
                                    code_oct_str += ch2;
                            }

                            if (code_oct_str.Length == 3)
                            {
                                code_seg.Add(Convert.ToByte(code_oct_str, 8));
                                // Consecutive octal escapes are gathered so that a multi-byte
                                // UTF-8 character is decoded in one piece. The run is flushed once
                                // the next character is not a backslash or the text ends.
                                if (i + 4 < buffer.Length())
                                {
                                    if (buffer.CharAt(i + 4) != '\\')
                                    {
                                        result += DecodeUTF8(code_seg.ToArray());
                                        code_seg.Clear();

                                    }
                                }
                                else
                                {
                                    result += DecodeUTF8(code_seg.ToArray());
                                    code_seg.Clear();
                                }
                                // Skips the three digits; the loop's own increment then moves past
                                // the last one.
                                i += 3;
                                code_oct_str = "";
                                escaped = false;
                            }
                            else
                            {
                                // A backslash not followed by three digits first flushes any
                                // pending bytes. It then leaves escaped set, so the next character
                                // is handled as an ordinary escape.
                                if (code_seg.Count > 0)
                                {
                                    result += DecodeUTF8(code_seg.ToArray());
                                    code_seg.Clear();
                                }
                                code_oct_str = "";
                            }
                        }
                        else
                        {
                            if (code_seg.Count > 0)
                            {
                                result += DecodeUTF8(code_seg.ToArray());
                                code_seg.Clear();
                                code_oct_str = "";
                            }
                        }

                    }
                }
                else if (ch == '\"')
                {
                    if (escaped)
                    {
                        result += ch;
                        escaped = false;
                    }
                    else
                    {
                        done = true;
                    }
                }
                else
                {
                    // Unknown escape: the backslash is put back before the character.
                    if (escaped)
                    {
                        result += '\\';
                    }
                    result += ch;
                    escaped = false;
                }
            }

            // i is one past the closing quote, so the quote is consumed too. With no closing
            // quote, the whole buffer is consumed.
            buffer.Delete(0, i);

            return result;
        }

        /**
          * generate a MIOutput by the gdb return
          */
        public MIOutput ParseCmd(string buffer)
        {

            MIOutput output = new MIOutput();

            MIResultRecord result_record = null;
            List<MIOOBRecord> oob_list = new List<MIOOBRecord>(1);

            // id carries over between lines: a line without its own token reuses the last one
            // seen, and -1 means none has been seen yet.
            int id = -1;

            output.SetOriTxt(buffer);
            string[] lines = buffer.Split('\n');

            foreach (string one in lines)
            {
                string out_str = one;
                // A leading run of digits is the MI token, so "12^done" gives id 12 and leaves
                // "^done". A token too large for an int keeps the previous id.
                if (out_str.Length > 0 && char.IsDigit(out_str[0]))
                {
                    int ind;
                    for (ind = 1; ind < out_str.Length && char.IsDigit(out_str[ind]); ind++)
                    {
                        ;
                    }
                    string token = out_str.Substring(0, ind);
                    try
                    {
                        id = Convert.ToInt32(token);
                    }
                    catch (Exception)
                    {
                        //ignore
                    }
                    out_str = out_str.Remove(0, ind);
                }

                if (out_str.Length > 0)
                {

                    if (out_str[0] == '^')
                    {
                        out_str = out_str.Remove(0, 1);
                        // If several result lines appear, only the last one is kept.
                        result_record = ProcessMIResultRecord(out_str, id);
                    }
                    else if (!out_str.StartsWith("(gdb)"))     //(gdb) -> prompt from gdb
                    {
                        // Every other non-empty line becomes an out-of-band record.
                        MIOOBRecord oob_record = ProcessMIOOBRecord(out_str, id);
                        if (oob_record != null)
                        {
                            oob_list.Add(oob_record);
                        }
                    }
                }
            }

            MIOOBRecord[] oob_records = oob_list.ToArray();
            output.SetMIOOBRecords(oob_records);
            output.SetMIResultRecord(result_record);
            output.Reindex();

            return output;
        }
    }
}
