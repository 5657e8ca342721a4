using System.Collections.Generic;

namespace draleLia.iDebugger
{
    // The debug-information model that DebugInfo and DebugInfoEx read from the IDB file. The
    // fields are public fields because the readers fill them through out parameters. Uint "Ptr"
    // fields hold the file's own record pointers; DebugInfo.UpdatePointerObject links them.

    /// <summary>
    /// One source line: Line in Filename starts at StartAddress (a PC, in 2-byte words); EndAddress
    /// is worked out after reading. Used as a dictionary key by identity.
    /// </summary>
    public class LineNumber
    {
        public int Line;
        public int StartAddress;
        public int EndAddress;
        public string Filename;
        /// <summary>The line made up for the _STARTUP section, shown as main's first line.</summary>
        public bool InStartup;
    }

    /// <summary>A code section: Address is a PC, Size is in bytes (two per PC).</summary>
    public class Section
    {
        public string Name;
        public int Address;
        public int Size;
        public uint PtrBucket;
        public Bucket Bucket;
        public List<Symbol> Symbols = new List<Symbol>();
        public List<LineNumber> LineNumbers = new List<LineNumber>();
    }

    /// <summary>
    /// A variable or label: Value is its address (a bit address for an sbit); Size is filled from
    /// its type when it is first read.
    /// </summary>
    public class Symbol
    {
        public string Fullname;
        public int Value;
        public int Type;
        public int Size;
        public TypeSymbol Complex_type;
        public uint PtrBucket;
        public Bucket Bucket;
    }

    /// <summary>
    /// A type node. Type holds the base type in bits 0-3 (Debug_Constant.ST_*), ST_Array in bits
    /// 4-11 for an array, or a bit field's position (bits 4-7) and size (bits 8-11). Child is the
    /// element, pointee or first member; Sibling the next member, at Offset bytes.
    /// </summary>
    public class TypeSymbol
    {
        public string Name;
        public int Type;
        public int Size;
        public int Dim;
        public int Offset;
        public uint PtrSibling;
        public uint PtrChild;
        public bool IsAlias;
        public TypeSymbol Sibling;
        public TypeSymbol Child;
    }

    /// <summary>
    /// A scope: a function, a block inside one, a file (ID BUCKET_TYPE_FILE) or the whole program
    /// (ID BUCKET_TYPE_MODULE), covering source lines Start..End of Filename.
    /// </summary>
    public class Bucket
    {
        public int ID;
        public int Start;
        public int End;
        public Section Section;
        public uint PtrParent;
        public Bucket Parent;
        public List<uint> ChildrenPtrs = new List<uint>();
        public List<Bucket> Children = new List<Bucket>();
        public List<Symbol> Symbols = new List<Symbol>();
        public string Filename;
        public string Function;
        public List<LineNumber> Lines = new List<LineNumber>();
    }

    /// <summary>Code pages: the debug file's names and paths are GB2312 text.</summary>
    internal static class Rpc
    {
        public const int CP_GB2312 = 936;
    }
}
