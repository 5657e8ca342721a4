/*
 * Builds a debug file in memory and writes it to disk in one pass. Fill Types, Sections, Buckets
 * and MainBucket before calling Write, since Write reads them all at once. Str gives each distinct
 * text a key as records are written, so the string table can only be emitted after every record.
 * The string-table offset is not known until then, so Write writes a zero in its header slot and
 * patches that slot before saving the buffer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace iDebugger.Tests
{
    /// <summary>
    /// Writes a debug (IDB) file in the layout DebugInfo's readers take, all numbers 4-byte
    /// little-endian: magic 0x12344321, file type, version, start offset, string-table offset,
    /// main-bucket pointer; then the type, section (with their symbols and lines) and bucket
    /// tables, each a count and its records; the string table (count, then key and
    /// length-prefixed GB2312 text) last. Records are named by nonzero pointers; 0 links nothing.
    /// </summary>
    public class Idb
    {
        /// <summary>
        /// Sibling and Child hold the Ptr of other Type records, which links types into a tree;
        /// Name starts as empty text rather than null.
        /// </summary>
        public class Type { public uint Ptr, Sibling, Child; public string Name = ""; public int Kind, Size, Dim, Offset; }
        public class Symbol { public uint Ptr, TypePtr, Bucket; public string Name; public int Value; }
        public class Line { public uint Ptr; public int Number, Address; public string File; }
        public class Section
        {
            public uint Ptr, Bucket; public string Name; public int Address, Size;
            public List<Symbol> Symbols = new List<Symbol>();
            public List<Line> Lines = new List<Line>();
        }
        public class Bucket
        {
            /// <summary>
            /// Section and Parent hold record pointers, and Children, Symbols and Lines list the
            /// Ptr values of other buckets, symbols and lines, not indexes into the lists.
            /// </summary>
            public uint Ptr, Section, Parent; public int Id, Start, End; public string File, Function = "";
            public List<uint> Children = new List<uint>(), Symbols = new List<uint>(), Lines = new List<uint>();
        }

        public int FileType = 1, Version = 2;
        public uint MainBucket;
        public List<Type> Types = new List<Type>();
        public List<Section> Sections = new List<Section>();
        public List<Bucket> Buckets = new List<Bucket>();

        readonly List<string> strings = new List<string>();
        readonly BinaryWriter w;
        readonly MemoryStream body = new MemoryStream();

        public Idb()
        {
            w = new BinaryWriter(body);
        }

        /// <summary>
        /// Returns the string-table key for a text, adding the text on first use; null and "" share
        /// one entry. For example, "main" then "a.c" then "main" give 100, 101, 100.
        /// </summary>
        int Str(string s)
        {
            int i = strings.IndexOf(s ?? "");
            if (i < 0)
            {
                strings.Add(s ?? "");
                i = strings.Count - 1;
            }
            return 100 + i;
        }

        public void Write(string path)
        {
            // An int literal, so BinaryWriter writes the magic as 4 little-endian bytes.
            w.Write(0x12344321);
            w.Write(FileType);
            w.Write(Version);
            w.Write(0);
            // Remembers where the string-table offset goes so it can be filled in once the tables
            // are written.
            long table_offset_at = body.Position;
            w.Write(0);
            w.Write(MainBucket);

            w.Write(Types.Count);
            foreach (Type t in Types)
            {
                w.Write(t.Ptr); w.Write(Str(t.Name)); w.Write(t.Kind); w.Write(t.Size); w.Write(t.Dim); w.Write(t.Offset);
                // Each type record ends with a single zero byte after its two link pointers.
                w.Write(t.Sibling); w.Write(t.Child); w.Write((byte)0);
            }

            w.Write(Sections.Count);
            foreach (Section s in Sections)
            {
                w.Write(s.Ptr); w.Write(Str(s.Name)); w.Write(s.Address); w.Write(s.Size); w.Write(s.Bucket);
                w.Write(s.Symbols.Count);
                foreach (Symbol y in s.Symbols)
                {
                    // A zero 4-byte field sits between Value and TypePtr in each symbol record.
                    w.Write(y.Ptr); w.Write(Str(y.Name)); w.Write(y.Value); w.Write(0); w.Write(y.TypePtr); w.Write(y.Bucket);
                }
                w.Write(s.Lines.Count);
                foreach (Line l in s.Lines)
                {
                    w.Write(l.Ptr); w.Write(l.Number); w.Write(l.Address); w.Write(Str(l.File));
                }
            }

            w.Write(Buckets.Count);
            foreach (Bucket b in Buckets)
            {
                w.Write(b.Ptr); w.Write(b.Id); w.Write(b.Start); w.Write(b.End); w.Write(b.Section); w.Write(b.Parent);
                // The lists hold uint, so ForEach binds to Write(uint) and each pointer takes 4
                // bytes.
                w.Write(b.Children.Count); b.Children.ForEach(w.Write);
                w.Write(b.Symbols.Count); b.Symbols.ForEach(w.Write);
                w.Write(Str(b.File)); w.Write(Str(b.Function));
                w.Write(b.Lines.Count); b.Lines.ForEach(w.Write);
            }

            // The string table starts right after the last bucket record; this is the value that
            // gets patched into the header.
            int table_offset = (int)body.Position;
            Encoding gb2312 = Encoding.GetEncoding(936);
            w.Write(strings.Count);
            for (int i = 0; i < strings.Count; i++)
            {
                byte[] text = gb2312.GetBytes(strings[i]);
                // The length is the GB2312 byte count, which can differ from the character count
                // for non-ASCII text.
                w.Write(100 + i); w.Write(text.Length); w.Write(text);
            }
            // Moves back to overwrite the header placeholder; ToArray still returns the whole
            // buffer whatever the position.
            body.Position = table_offset_at;
            w.Write(table_offset);
            w.Flush();
            File.WriteAllBytes(path, body.ToArray());
        }
    }
}
