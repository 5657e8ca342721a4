/*
 * Holds the static settings of an assembly-language editor service: a list of colorable items,
 * token-color indices that point into that list, and a keyword list used for lookups.
 * SetColorizerItems rebuilds the colorable list and gives each Color field the 1-based position of
 * its item. It must therefore run before those fields are read; until then they hold the enum
 * default 0. InitialKeywords reads INI files found through WorkDirectory and Insts, so both must
 * be set first. It then replaces the keyword list with the processor's instruction mnemonics
 * followed by a fixed directive table, which IsKeywords scans to answer membership.
 */
namespace IXBEREX.HSManager
{
    using Microsoft.VisualStudio.Package;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.TextManager.Interop;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Drawing;
    using System.IO;

    public class Configuration
    {
        /// <summary>
        /// Two constants cover the upper- and lower-case spellings of the same suffix, because a
        /// case-sensitive comparison treats them as different strings.
        /// </summary>
        public const string sourceSExtersion = ".S";
        public const string sourcesExtersion = ".s";
        public const string Name = "HR32Bit ASM Language";

        /// <summary>
        /// Win32 INI reader: copies the value of key in section of filePath into retVal, writing at
        /// most size-1 characters plus a terminating null, and copies def instead when the key or
        /// file is absent. With def "" as used below, a missing key leaves an empty buffer.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(
            string section, string key, string def,
            StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Backs ColorableItems; the item at list index p corresponds to TokenColor value p+1,
        /// because Colorize returns the count right after adding.
        /// </summary>
        private static List<ColorableItem> colorableItems = new List<ColorableItem>();
        /// <summary>
        /// Each entry is a two-element array: element 0 is the word IsKeywords compares against,
        /// and element 1 is an operand hint string that may be empty.
        /// </summary>
        private static List<string[]> keywords = new List<string[]>();

        /// <summary>
        /// Prefix joined to file names by plain string concatenation. InitialKeywords appends a
        /// backslash before LanguageConfig.ini but appends Insts values directly, so those values
        /// need their own leading separator. Left empty, the config path becomes
        /// "\LanguageConfig.ini".
        /// </summary>
        public static string WorkDirectory = "";
        /// <summary>
        /// Set only from the DisplayKeywords key of LanguageConfig.ini. When the file is missing or
        /// the key is empty, the previous value stays, which starts as false.
        /// </summary>
        public static bool DisplayKeywords = false;
        /// <summary>
        /// Maps a processor name to an instruction-file path that is appended to WorkDirectory.
        /// Lookup uses the dictionary's default case-sensitive string comparison, and a processor
        /// with no entry gets only the directive table.
        /// </summary>
        public static Dictionary<string, string> Insts = new Dictionary<string, string>();

        /// <summary>
        /// Returns the live list object, not a copy, so callers see each rebuild by
        /// SetColorizerItems, and any change made through it shifts which item each Color value
        /// points to.
        /// </summary>
        public static List<ColorableItem> ColorableItems
        {
            get { return Configuration.colorableItems; }
        }

        /// <summary>
        /// Returns the live list as well, which InitialKeywords clears and refills in place rather
        /// than replacing.
        /// </summary>
        public static List<string[]> Keywords
        {
            get { return Configuration.keywords; }
        }

        /// <summary>
        /// Token-color values assigned by SetColorizerItems and exposed through the read-only
        /// properties below. The fields themselves are public and can still be written by any
        /// caller.
        /// </summary>
        public static class Color
        {
            public static TokenColor colorKeywords;
            public static TokenColor colorComment;
            public static TokenColor colorIdentifier;
            public static TokenColor colorString;
            public static TokenColor colorNumber;
            public static TokenColor colorPreprocess;
            public static TokenColor colorOperate;
            public static TokenColor colorBraces;

            public static TokenColor StringColor
            {
                get { return colorString; }
            }

            public static TokenColor PreprocessColor
            {
                get { return colorPreprocess; }
            }

            public static TokenColor OperateColor
            {
                get { return colorOperate; }
            }

            public static TokenColor NumberColor
            {
                get { return colorNumber; }
            }

            public static TokenColor IdentifierColor
            {
                get { return colorIdentifier; }
            }

            public static TokenColor KeywordsColor
            {
                get { return colorKeywords; }
            }

            public static TokenColor CommentColor
            {
                get { return colorComment; }
            }

            public static TokenColor BracesColor
            {
                get { return colorBraces; }
            }
        }

        /// <summary>
        /// Appends the item and returns the list's new count as the token color, that is, the
        /// item's 1-based position. The first call after a Clear returns 1, the second returns 2,
        /// and so on.
        /// </summary>
        private static TokenColor Colorize(string colortype, ColorableItem colorableItem)
        {
            colorableItems.Add(colorableItem);
            return (TokenColor)colorableItems.Count;
        }

        /// <summary>
        /// Rebuilds the colorable items in a fixed order. The order alone decides each token color,
        /// so inserting or reordering an item shifts every later value.
        /// </summary>
        public static void SetColorizerItems()
        {
            // Clearing first makes a repeated call restart numbering at 1, instead of appending
            // duplicates and handing out 10, 11 and so on.
            colorableItems.Clear();

            // The plain-text item is added first and its result discarded. It still occupies
            // position 1, which pushes Keyword to 2.
            Colorize(
                "Text",
                new ColorableItem(
                    "Text(HSLanguage)", "Text(HSLanguage)",
                    COLORINDEX.CI_SYSPLAINTEXT_FG, COLORINDEX.CI_SYSPLAINTEXT_BK,
                    System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_BOLD));

            // Traced through Colorize, the values are Keyword 2, Comment 3, Identifier 4, String
            // 5, Number 6, Preprocess 7, Operate 8 and Braces 9.
            Color.colorKeywords = Colorize(
                "Keyword",
                new ColorableItem(
                    "Keyword(HSLanguage)", "Keyword(EVMERIALanguage)",
                    COLORINDEX.CI_BLUE, COLORINDEX.CI_SYSPLAINTEXT_BK,
                    System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_BOLD));

            Color.colorComment = Colorize(
                "Comment",
                new ColorableItem(
                    "Comment(HSLanguage)", "Comment(HSLanguage)",
                    COLORINDEX.CI_DARKGREEN, COLORINDEX.CI_SYSPLAINTEXT_BK,
                    System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_BOLD));

            Color.colorIdentifier = Colorize(
                "Identifier",
                new ColorableItem(
                    "IDentifier(HSLanguage)", "IDentifier(HSLanguage)",
                    COLORINDEX.CI_SYSPLAINTEXT_FG, COLORINDEX.CI_SYSPLAINTEXT_BK,
                    System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_DEFAULT));

            // String and Operate share the same dark-gray foreground but get separate items with
            // distinct values 5 and 8, so the two token kinds stay distinguishable by token color.
            Color.colorString = Colorize(
                "String",
                new ColorableItem(
                    "String(HSLanguage)", "String(HSLanguage)",
                    COLORINDEX.CI_DARKGRAY, COLORINDEX.CI_SYSPLAINTEXT_BK,
                    System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_DEFAULT));

            Color.colorNumber = Colorize(
                "Number",
                new ColorableItem(
                    "Number(HSLanguage)", "Number(HSLanguage)",
                    COLORINDEX.CI_MAROON, COLORINDEX.CI_SYSPLAINTEXT_BK,
                    System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_DEFAULT));

            Color.colorPreprocess = Colorize(
                "Preprocess",
                new ColorableItem(
                    "Preprocess(HSLanguage)", "Preprocess(HSLanguage)",
                    COLORINDEX.CI_PURPLE, COLORINDEX.CI_SYSPLAINTEXT_BK,
                    System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_BOLD));

            Color.colorOperate = Colorize(
                "Operate",
                new ColorableItem(
                    "Operator(HSLanguage)", "Operator(HSLanguage)",
                    COLORINDEX.CI_DARKGRAY, COLORINDEX.CI_SYSPLAINTEXT_BK,
                    System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_DEFAULT));

            // Braces is added last, so its value 9 equals the final count of items in the list.
            Color.colorBraces = Colorize(
                "Braces",
                new ColorableItem(
                    "Braces(HSLanguage)", "Braces(HSLanguage)",
                    COLORINDEX.CI_BLACK, COLORINDEX.CI_SYSPLAINTEXT_BK,
                    System.Drawing.Color.Empty, System.Drawing.Color.Empty, FONTFLAGS.FF_DEFAULT));
        }

        /// <summary>
        /// Linear search over the first element of every entry, returning at the first hit, so
        /// duplicate entries do not change the answer. Its cost grows with the list, which holds
        /// twice the instruction count plus the directive table.
        /// </summary>
        public static bool IsKeywords(String value)
        {
            foreach (string[] s in keywords)
            {
                // String equality here is ordinal and case-sensitive: "MOV" and "mov" both match
                // only because both spellings are stored. A null value matches nothing, since
                // every stored word is a non-null string.
                if (s[0] == value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the keyword list for one processor. Any exception from file access or parsing
        /// jumps to the catch at the end. The list is left in whatever state it had reached, and
        /// the reset of processor_modified is skipped.
        /// </summary>
        public static void InitialKeywords(string processor)
        {
            try
            {
                string LanguageFilePath = WorkDirectory + "\\LanguageConfig.ini";

                // The flag is read only when this file exists; otherwise DisplayKeywords keeps its
                // earlier value.
                if (File.Exists(LanguageFilePath))
                {
                    StringBuilder temp = new StringBuilder(255);
                    // The 255-character buffer holds at most 254 characters of the value.
                    GetPrivateProfileString("HASM", "DisplayKeywords", "", temp, 255, LanguageFilePath);
                    if (temp.Length > 0)
                    {
                        // bool.Parse accepts only "true" or "false" in any letter case. Any other
                        // text throws FormatException, which reaches the catch before
                        // keywords.Clear, so the old keyword list survives unchanged.
                        Configuration.DisplayKeywords = bool.Parse(temp.ToString());
                    }
                }

                // The list is cleared only after the flag is read, so from here on a failure
                // leaves a partial or empty list.
                keywords.Clear();

                // An unknown processor skips the instruction file but still falls through to the
                // directive table, so a successful run never leaves the list empty.
                if (Insts.ContainsKey(processor))
                {
                    // The path is WorkDirectory followed directly by the mapped value. For
                    // WorkDirectory "W" and value "\a.ini", the file is "W\a.ini".
                    string InsFilePath = WorkDirectory + Insts[processor];
                    if (File.Exists(InsFilePath))
                    {
                        StringBuilder temp = new StringBuilder(50);
                        // A missing InstructionCount key leaves the buffer empty, and
                        // int.Parse("") throws. The method then ends in the catch with the list
                        // already cleared and no directives added.
                        GetPrivateProfileString("Set", "InstructionCount", "", temp, 50, InsFilePath);
                        int count = int.Parse(temp.ToString());
                        // Sections are numbered from 1 through count inclusive; for example, count
                        // 3 reads sections "1", "2" and "3". A count of 0 or less reads none.
                        for (int i = 1; i < count + 1; i++)
                        {
                            temp = new StringBuilder(50);
                            // Mn and Ops values longer than 49 characters are cut off by the
                            // 50-character buffers, and a missing key yields an empty string.
                            GetPrivateProfileString(i.ToString(), "Mn", "", temp, 50, InsFilePath);
                            StringBuilder ops = new StringBuilder(50);
                            GetPrivateProfileString(i.ToString(), "Ops", "", ops, 50, InsFilePath);

                            // Each instruction contributes two entries: the text as read and a
                            // copy lower-cased with the current culture, so IsKeywords matches
                            // either spelling. Count 3 adds six entries, and an already lower-case
                            // mnemonic produces two identical entries.
                            string[] key = { temp.ToString(), ops.ToString() };
                            string[] lowerKey = { temp.ToString().ToLower(), ops.ToString().ToLower() };
                            keywords.Add(key);
                            keywords.Add(lowerKey);
                        }
                    }
                }

                // The directive table is appended for every processor after any instructions, with
                // the operand hint as the second element.
                keywords.Add(new string[] { ".abort", "" });
                // Only .abort has an upper-case twin. The other directives are stored in lower
                // case only, so IsKeywords rejects spellings such as ".TEXT".
                keywords.Add(new string[] { ".ABORT", "(COFF)" });
                keywords.Add(new string[] { ".align", "abs-expr, abs-expr, abs-expr" });
                keywords.Add(new string[] { ".altmacro", "" });
                keywords.Add(new string[] { ".ascii", "\"string\"...{}" });
                keywords.Add(new string[] { ".asciz", "\"string\"...{}" });
                // Bracketed suffixes are stored literally. IsKeywords compares whole strings, so
                // this entry matches the exact text ".balign[wl]" and not ".balignw".
                keywords.Add(new string[] { ".balign[wl]", "abs-expr, abs-expr, abs-expr" });
                keywords.Add(new string[] { ".bundle_align_mode", "abs-expr" });
                keywords.Add(new string[] { ".bundle_lock", "" });
                keywords.Add(new string[] { ".bundle_unlock", "" });
                keywords.Add(new string[] { ".byte", "expressions" });
                keywords.Add(new string[] { ".cfi_sections", "section_list" });
                keywords.Add(new string[] { ".cfi_startproc", "[simple]" });
                keywords.Add(new string[] { ".cfi_endproc", "" });
                keywords.Add(new string[] { ".cfi_personality", "encoding [, exp]" });
                keywords.Add(new string[] { ".cfi_lsda", "encoding [, exp]" });
                keywords.Add(new string[] { ".cfi_inline_lsda", "[align]" });
                keywords.Add(new string[] { ".cfi_def_cfa", "register, offset" });
                keywords.Add(new string[] { ".cfi_def_cfa_register", "register" });
                keywords.Add(new string[] { ".cfi_def_cfa_offset", "offset" });
                keywords.Add(new string[] { ".cfi_adjust_cfa_offset", "offset" });
                keywords.Add(new string[] { ".cfi_offset", "register, offset" });
                keywords.Add(new string[] { ".cfi_rel_offset", "register, offset" });
                keywords.Add(new string[] { ".cfi_register", "register1, register2" });
                keywords.Add(new string[] { ".cfi_restore", "register" });
                keywords.Add(new string[] { ".cfi_undefined", "register" });
                keywords.Add(new string[] { ".cfi_same_value", "register" });
                keywords.Add(new string[] { ".cfi_remember_state", "" });
                keywords.Add(new string[] { ".cfi_return_column", "register" });
                keywords.Add(new string[] { ".cfi_signal_frame", "" });
                keywords.Add(new string[] { ".cfi_window_save", "" });
                keywords.Add(new string[] { ".cfi_escape", "expression[,...{}]" });
                keywords.Add(new string[] { ".cfi_val_encoded_addr", "register, encoding, label" });
                keywords.Add(new string[] { ".cfi_epilogue_begin", "" });
                keywords.Add(new string[] { ".comm", "symbol, length" });
                keywords.Add(new string[] { ".data", "subsection" });
                keywords.Add(new string[] { ".def", "name" });
                keywords.Add(new string[] { ".desc", "symbol, abs-expression" });
                keywords.Add(new string[] { ".dim", "" });
                keywords.Add(new string[] { ".double", "flonums" });
                keywords.Add(new string[] { ".eject", "" });
                keywords.Add(new string[] { ".else", "" });
                keywords.Add(new string[] { ".elseif", "" });
                keywords.Add(new string[] { ".end", "" });
                keywords.Add(new string[] { ".endm", "" });
                keywords.Add(new string[] { ".endef", "" });
                keywords.Add(new string[] { ".endfunc", "" });
                keywords.Add(new string[] { ".endif", "" });
                keywords.Add(new string[] { ".equ", "symbol, expression" });
                keywords.Add(new string[] { ".equiv", "symbol, expression" });
                keywords.Add(new string[] { ".eqv", "symbol, expression" });
                keywords.Add(new string[] { ".err", "" });
                keywords.Add(new string[] { ".error", "\"string\"" });
                keywords.Add(new string[] { ".exitm", "" });
                keywords.Add(new string[] { ".extern", "" });
                keywords.Add(new string[] { ".fail", "expression" });
                keywords.Add(new string[] { ".file", "" });
                keywords.Add(new string[] { ".fill", "repeat, size, value" });
                keywords.Add(new string[] { ".float", "flonums" });
                keywords.Add(new string[] { ".func", "name[,label]" });
                keywords.Add(new string[] { ".global", "symbol" });
                keywords.Add(new string[] { ".globl", "symbol" });
                keywords.Add(new string[] { ".gnu_attribute", "tag, value" });
                keywords.Add(new string[] { ".hidden", "names" });
                keywords.Add(new string[] { ".hword", "expressions" });
                keywords.Add(new string[] { ".ident", "" });
                keywords.Add(new string[] { ".if", "absolute expression" });
                keywords.Add(new string[] { ".incbin", "\"file\"[,skip[,count]]" });
                keywords.Add(new string[] { ".include", "\"file\"" });
                keywords.Add(new string[] { ".int", "expressions" });
                keywords.Add(new string[] { ".internal", "names" });
                keywords.Add(new string[] { ".irp", "symbol,values...{}" });
                keywords.Add(new string[] { ".irpc", "symbol,values...{}" });
                keywords.Add(new string[] { ".lcomm", "symbol, length" });
                keywords.Add(new string[] { ".lflags", "" });
                keywords.Add(new string[] { ".line", "line-number" });
                keywords.Add(new string[] { ".linkonce", "[type]" });
                keywords.Add(new string[] { ".list", "" });
                keywords.Add(new string[] { ".ln", "line-number" });
                keywords.Add(new string[] { ".loc_mark_labels", "enable" });
                keywords.Add(new string[] { ".local", "names" });
                keywords.Add(new string[] { ".long", "expressions" });
                keywords.Add(new string[] { ".macro", "" });
                keywords.Add(new string[] { ".mri", "val" });
                keywords.Add(new string[] { ".noaltmacro", "" });
                keywords.Add(new string[] { ".nolist", "" });
                keywords.Add(new string[] { ".octa", "bignums" });
                keywords.Add(new string[] { ".offset", "loc" });
                keywords.Add(new string[] { ".org", "new-lc, fill" });
                keywords.Add(new string[] { ".p2align[wl]", "abs-expr, abs-expr, abs-expr" });
                keywords.Add(new string[] { ".popsection", "" });
                keywords.Add(new string[] { ".previous", "" });
                keywords.Add(new string[] { ".print", "string" });
                keywords.Add(new string[] { ".protected", "names" });
                keywords.Add(new string[] { ".psize", "lines, columns" });
                keywords.Add(new string[] { ".purgem", "name" });
                keywords.Add(new string[] { ".pushsection", "name [, subsection] [, \"flags\"[, @type[,arguments]]]" });
                keywords.Add(new string[] { ".quad", "bignums" });
                keywords.Add(new string[] { ".reloc", "offset, reloc_name[, expression]" });
                keywords.Add(new string[] { ".rept", "count" });
                keywords.Add(new string[] { ".sbttl", "\"subheading\"" });
                keywords.Add(new string[] { ".scl", "class" });
                keywords.Add(new string[] { ".section", "name" });
                keywords.Add(new string[] { ".set", "symbol, expression" });
                keywords.Add(new string[] { ".short", "expressions" });
                keywords.Add(new string[] { ".single", "flonums" });
                keywords.Add(new string[] { ".size", "" });
                keywords.Add(new string[] { ".skip", "size, fill" });
                keywords.Add(new string[] { ".sleb128", "expressions" });
                keywords.Add(new string[] { ".space", "size, fill" });
                keywords.Add(new string[] { ".stabd", "" });
                keywords.Add(new string[] { ".stabn", "" });
                keywords.Add(new string[] { ".stabs", "" });
                keywords.Add(new string[] { ".string", "\"str\"" });
                keywords.Add(new string[] { ".string8", "\"str\"" });
                keywords.Add(new string[] { ".string16", "" });
                keywords.Add(new string[] { ".struct", "expression" });
                keywords.Add(new string[] { ".subsection", "name" });
                keywords.Add(new string[] { ".symver", "" });
                keywords.Add(new string[] { ".tag", "structname" });
                keywords.Add(new string[] { ".text", "subsection" });
                keywords.Add(new string[] { ".title", "\"heading\"" });
                keywords.Add(new string[] { ".type", "" });
                keywords.Add(new string[] { ".uleb128", "expressions" });
                keywords.Add(new string[] { ".val", "addr" });
                keywords.Add(new string[] { ".version", "\"string\"" });
                keywords.Add(new string[] { ".vtable_entry", "table, offset" });
                keywords.Add(new string[] { ".vtable_inherit", "child, parent" });
                keywords.Add(new string[] { ".warning", "\"string\"" });
                keywords.Add(new string[] { ".weak", "names" });
                keywords.Add(new string[] { ".weakref", "alias, target" });
                keywords.Add(new string[] { ".word", "expressions" });
                keywords.Add(new string[] { ".2byte", "expression [, expression]*" });
                keywords.Add(new string[] { ".4byte", "expression [, expression]*" });
                keywords.Add(new string[] { ".8byte", "expression [, expression]*" });
                // .align appears a second time with a different hint. Both entries stay in the
                // list, so a search that stops at the first match finds the earlier hint.
                keywords.Add(new string[] { ".align", "expression [, expression]" });
                keywords.Add(new string[] { ".arch", "name" });
                keywords.Add(new string[] { ".arch_extension", "name" });
                keywords.Add(new string[] { ".arm", "" });
                keywords.Add(new string[] { ".bss", "" });
                keywords.Add(new string[] { ".cantunwind", "" });
                keywords.Add(new string[] { ".code", "[16|32]" });
                keywords.Add(new string[] { ".cpu", "name" });
                keywords.Add(new string[] { ".eabi_attribute", "tag, value" });
                keywords.Add(new string[] { ".even", "" });
                keywords.Add(new string[] { ".extend", "expression [, expression]*" });
                keywords.Add(new string[] { ".fnend", "" });
                keywords.Add(new string[] { ".fnstart", "" });
                keywords.Add(new string[] { ".force_thumb", "" });
                keywords.Add(new string[] { ".fpu", "name" });
                keywords.Add(new string[] { ".handlerdata", "" });
                keywords.Add(new string[] { ".inst", "opcode [,...]" });
                keywords.Add(new string[] { ".inst.n", "opcode [,...]" });
                keywords.Add(new string[] { ".inst.w", "opcode [,...]" });
                keywords.Add(new string[] { ".ltorg", "" });
                keywords.Add(new string[] { ".ldouble", "expression [, expression]*" });
                keywords.Add(new string[] { ".movsp", "reg [, #offset]" });
                keywords.Add(new string[] { ".object_arch_name", "" });
                keywords.Add(new string[] { ".packed", "expression [, expression]*" });
                keywords.Add(new string[] { ".pad", "#count" });
                keywords.Add(new string[] { ".personality", "name" });
                keywords.Add(new string[] { ".personalityindex", "index" });
                keywords.Add(new string[] { ".pool", "" });
                keywords.Add(new string[] { ".save", "reglist" });
                keywords.Add(new string[] { ".setfp", "fpreg, spreg [, #offset]" });
                keywords.Add(new string[] { ".secrel32", "expression [, expression]*" });
                keywords.Add(new string[] { ".syntax", "[unified|divided]" });
                keywords.Add(new string[] { ".thumb_func", "" });
                keywords.Add(new string[] { ".thumb_set", "" });
                keywords.Add(new string[] { ".thumb", "" });
                keywords.Add(new string[] { ".tlsdescseq", "tls-variable" });
                keywords.Add(new string[] { ".unreq", "alias-name" });
                keywords.Add(new string[] { ".unwind_raw", "offset, byte1,..." });
                keywords.Add(new string[] { ".vsave", "vfp-reglist" });
                // Reached only when every read and parse above succeeded; after an exception the
                // flag keeps its prior value.
                HSLanguageService.processor_modified = false;

            }
            catch (Exception ex)
            {
                // The exception is swallowed after its stack trace is printed. Callers receive no
                // exception, and only the console output shows that loading stopped early.
                Console.Write(ex.StackTrace);
            }
        }
    }
}
