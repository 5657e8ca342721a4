/*
 * Keyed store of typed settings with a text round trip. GetMetaArgs writes each entry as "
 * key[TypeName] = value; ", GenerateMetadata parses that text back and restores Int32 and UInt32
 * values as numbers, and GetGDBServerMetaArgs renders entries as key = "value" strings with
 * integers in hex.
 */
using System;
using System.Collections.Generic;

using System.Text.RegularExpressions;

namespace WeldeLia
{
    public class Metadata
    {
        public Dictionary<string, object> metadata = new Dictionary<string, object>();

        public bool HasMetadata(string key)
        {
            return metadata.ContainsKey(key);
        }

        /// <summary>
        /// Replaces any existing entry, so a repeated key keeps the last value; the result is
        /// always S_OK.
        /// </summary>
        public int SetMetadata(string key, object value)
        {
            if (metadata.ContainsKey(key))
            {
                metadata.Remove(key);
            }
            metadata.Add(key, value);
            return iConstants.S_OK;
        }
        /// <summary>
        /// An absent key gives S_FALSE with value set to null.
        /// </summary>
        public int GetMetadata(string key, out object value)
        {
            value = null;
            if(metadata.ContainsKey(key))
            {
                value = metadata[key];
                return iConstants.S_OK;
            }
            return iConstants.S_FALSE;
        }

        public string GetMetaArgs()
        {
            string arg = "";
            foreach (string key in metadata.Keys)
            {
                // Example: key Port holding int 5 becomes " Port[Int32] = 5; ", which
                // GenerateMetadata reads back as an int.
                arg += string.Format(" {0}[{1}] = {2}; ", key, metadata[key].GetType().Name, metadata[key]);
            }
            return arg;
        }

        public static Metadata GenerateMetadata(string strArgs)
        {
            Metadata md = new Metadata();

            // Entries are split on ';', so a value that itself contains ';' is cut at that
            // character.
            string[] args = strArgs.Split(new char[]{';'});

            // Matches a word key, a bracketed type of at least two word characters, whitespace,
            // '=', exactly one whitespace character, and the rest of the entry as the value;
            // entries that do not match are skipped.
            Regex regex = new Regex(@"(?<key>\w+)\[(?<type>\w+[0-9]*\w+)\]\s+=\s(?<value>.*)");
            foreach (string arg in args)
            {
                if (arg == null || arg.Trim() == "")
                    continue;

                Match match = regex.Match(arg.Trim());
                if (match.Success)
                {
                    string key = match.Result("${key}");
                    string type = match.Result("${type}");
                    object value = match.Result("${value}");

                    // uint.Parse and int.Parse throw FormatException on non-numeric text, which
                    // aborts the whole parse rather than skipping the entry.
                    if (type == "UInt32")
                    {
                        // UInt32 is parsed as uint and Int32 as int. Any other type stays a string.
                        value = uint.Parse(value as string);
                    }
                    else if (type == "Int32")
                    {
                        value = int.Parse(value as string);
                    }
                    md.SetMetadata(key, value);
                }
            }
            return md;
        }

        public string[] GetGDBServerMetaArgs()
        {
            List<string> metaArgs = new List<string>();

            foreach (string key in metadata.Keys)
            {
                object val = metadata[key];
                string val_type = val.GetType().ToString();
                // A uint goes through long, so values above int.MaxValue stay positive: 4294967295
                // becomes "0xffffffff".
                if (val_type == "System.UInt32")
                {
                    metaArgs.Add(string.Format("{0} = \"{1}\"", key, "0x"+Convert.ToString((long)((uint)val), 16)));
                }
                else if (val_type == "System.Int32")
                {
                    // A negative int prints in two's complement, so -1 also becomes "0xffffffff".
                    metaArgs.Add(string.Format("{0} = \"{1}\"", key, "0x" + Convert.ToString((int)val, 16)));
                }
                else
                {
                    // Every other type is written through its ToString inside quotes.
                    metaArgs.Add(string.Format("{0} = \"{1}\"", key, val));
                }
            }
            return metaArgs.ToArray();
        }
    }
}
