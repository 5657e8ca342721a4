/*
 * Parses a binary debug-information buffer into the base class's sections, symbols, line entries
 * and buckets. ParseDebugBuffer checks a magic number and reads the header offsets. It reads the
 * string table at its offset, returns to the header, then calls the readers and fix-up passes in a
 * fixed order. A nonzero status from any step it checks stops parsing and is returned.
 * ReadSections and ReadLineNumber fill lookup maps keyed by pointer, by section, and by
 * upper-cased file name and line. After the buckets are read, UpdateLineNumberToBucket maps each
 * line entry to the innermost bucket covering it, falling back to the bucket with ID -1.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace draleLia.iDebugger
{
    /// <summary>
    /// None of the collections it fills (sections, line_numbers, buckets and the lookup maps) is
    /// declared here; all of them come from DebugInfo.
    /// </summary>
    class DebugInfoEx : DebugInfo
    {
        /// <summary>
        /// Set on first need by UpdateLineNumberToBucket to the bucket whose ID is -1, and stays
        /// null if no bucket has that ID.
        /// </summary>
        private Bucket global_bucket = null;

        /// <summary>
        /// Record layout, in order: the section count, then for each section a pointer, a
        /// string-table index for the name, the address, the size, a bucket pointer, a symbol count
        /// with that many symbols, and a line-entry count with that many entries. A nonzero status
        /// from any read is returned at once, and whatever was already added to the shared
        /// collections stays there.
        /// </summary>
        protected override int  ReadSections()
        {
int r, a;
			int b;
			r = ReadInt(out b);
			if (r != 0)
				return r;
				
			for (int i = 0; i < b; i++)
			{
				Section section = new Section();
				uint ptr_section;
				int section_name;
				r = ReadPointer(out ptr_section);
				if (r != 0)
					return r;

				r = ReadInt(out section_name);
				if (r != 0)
					return r;				

				section.Name = string_table[section_name];
                // The name is compared in upper case, so "_startup" also matches. If several
                // sections match, the last one read is kept.
                if (section.Name.ToUpper() == "_STARTUP")
                {
                    startup_section = section;
                }


				r = ReadInt(out a);
				if (r != 0)
					return r;
					
				section.Address = a;

				r = ReadInt(out section.Size);
				if (r != 0)
					return r;

				r = ReadPointer(out section.PtrBucket);
				if (r != 0)
					return r;

				int symbol_count;
				r = ReadInt(out symbol_count);
				if (r != 0)
					return r;
				for (int si = 0; si < symbol_count; si++)
				{
					Symbol symbol;
					r = ReadSymbol(out symbol);
					if (r != 0)
						return r;
					section.Symbols.Add(symbol);
				}
				int line_number_count;
				r = ReadInt(out line_number_count);
				if (r != 0)
					return r;
				for (int li = 0; li < line_number_count; li++)
				{
					LineNumber line_number;

					r = ReadLineNumber(out line_number);
					if (r != 0)
						return r;				

					// An entry with StartAddress -1 is kept out of every line table. Only in a
					// section named MAIN# (in any case) does it record the file and line where
					// main starts.
					if (line_number.StartAddress == -1)
					{
						if (section.Name.ToUpper() == "MAIN#")
						{
							main_bucket = new Bucket();
							main_bucket.Filename = line_number.Filename;
							main_bucket.Start = line_number.Line;
							main_bucket.Section = section;
						}
					}
					else
					{
						line_numbers.Add(line_number);
						string lowerfilename2 = line_number.Filename.ToUpper();
						if (file_line_to_line_number.ContainsKey(lowerfilename2))
						{
							if (!file_line_to_line_number[lowerfilename2].ContainsKey(line_number.Line)
								|| file_line_to_line_number[lowerfilename2][line_number.Line].StartAddress > line_number.StartAddress)
							{
								file_line_to_line_number[lowerfilename2][line_number.Line] = line_number;	// one line may have several entries, keep the lowest address
							}
						}
						else
						{
							Dictionary<int, LineNumber> dd = new Dictionary<int, LineNumber>();
							dd[line_number.Line] = line_number;
							file_line_to_line_number[lowerfilename2] = dd;
						}
						section.LineNumbers.Add(line_number);
						line_number_to_section[line_number] = section;
					}
				}
				
				// Dictionary.Add throws ArgumentException when two sections carry the same
				// pointer, so section pointers must be unique.
				ptr_to_section.Add(ptr_section, section);
				sections.Add(section);
			}
			
			return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Reads a pointer, the line, the start address and a string-table index for the file name,
        /// in that order. The entry is registered under its pointer with Dictionary.Add, so a
        /// repeated pointer throws ArgumentException.
        /// </summary>
        protected override int  ReadLineNumber(out LineNumber line_number)
        {
line_number = new LineNumber();
			int r;
			uint ptr_line_number;
			r = ReadPointer(out ptr_line_number);
			if (r != 0)
				return r;
			r = ReadInt(out line_number.Line);
			if (r != 0)
				return r;
			r = ReadInt(out line_number.StartAddress);			
			if (r != 0)
				return r;
			int fileptr;
			r = ReadInt(out fileptr);
			if (r != 0)
				return r;
			line_number.Filename = string_table[fileptr];
			
			ptr_to_line_number.Add(ptr_line_number, line_number);
			
			return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Resets the read position to 0 on every call. A wrong magic number returns 0x00040101
        /// before any further field is read.
        /// </summary>
        protected override int  ParseDebugBuffer()
        {
buffer_index = 0;
			int r;
			int magic;
			ReadInt(out magic);
			if (magic != 0x12344321)
				return 0x00040101;
			ReadInt(out file_type);
			ReadInt(out file_version);
			int custom_offset;
			ReadInt(out custom_offset);
			int debug_header_offset;
			ReadInt(out debug_header_offset);
			// Remembers where the fixed header ends, then jumps to the string table and comes
			// back. Section and file names are indices into that table, so it must be read before
			// anything that uses them.
			int debug_header_end = (int)buffer_index;
			buffer_index = debug_header_offset;			
			r = ReadStringTable();
			if (r != 0)
				return r;
			buffer_index = debug_header_end;
			uint debug_header_pointer;
			ReadPointer(out debug_header_pointer);
			r = ReadTypeSymbols();
			if (r != 0)
				return r;
			r = ReadSections();
			if (r != 0)
				return r;
			// These two passes run before ReadBuckets. UpdatePointerObject and the bucket passes
			// run after it, so they can rely on the buckets being loaded.
			UpdateSectionLineNumbers();
			UpdateLineNumberAddress();
			r = ReadBuckets();
            if (r != Debug_Constant.S_OK)
				return r;
			r = UpdatePointerObject();
			if (r != 0)
				return r;
			UpdateBucketFunctions();
			UpdateLineNumberForStartup();
			UpdateLineNumberToBucket();
            RemoveAsmRepeatSymbols();
            LoadAsmRela();

			return Debug_Constant.S_OK;

        }

        /// <summary>
        /// Line entries are tested against the top-level buckets in list order, and the first tree
        /// that contains the line wins, so overlapping trees are resolved by position in buckets.
        /// The method returns S_OK in every case.
        /// </summary>
        private int UpdateLineNumberToBucket()
        {
            // each line assigned to the most specific bucket, possibly the global bucket
	        foreach (LineNumber line in line_numbers)
	        {
		        bool is_in_sourcefile = false;
		        foreach (Bucket bucket in buckets)
		        {
			        Bucket b = bucket;
			        Bucket innerbucket;
			        if (FindLineNumberInBucketTree(line,b,out innerbucket))
			        {
				        line_number_to_bucket[line] = innerbucket;
				        is_in_sourcefile = true;
				        break;	
			        }
		        }
		        if (!is_in_sourcefile)
		        {
			        // The search runs on the first unmatched line. If no bucket has ID -1, it
			        // repeats for each later unmatched line and null is stored as the line's
			        // bucket.
			        if (global_bucket == null)
			        {
				        foreach (Bucket bucket in buckets)
				        {
					        Bucket b = bucket;
					        if (b.ID == -1)
					        {
						        global_bucket = b;
						        break;
					        }
				        }
			        }
			        line_number_to_bucket[line] = global_bucket;
		        }
	        }

	        return Debug_Constant.S_OK;
        }
        private bool FindLineNumberInBucketTree(LineNumber line, Bucket bucket, out Bucket target)
        {
	        target = null;
	        if (line.Filename.ToUpper() == bucket.Filename.ToUpper())
	        {
		        if (line.Line >= bucket.Start && line.Line <= bucket.End)
		        {
			        foreach (Bucket child in bucket.Children)
			        {
				        Bucket b = child;
				        Bucket target_in_bucket;
				        if (FindLineNumberInBucketTree(line,b,out target_in_bucket))
				        {
					        target = target_in_bucket;
					        return true;
				        }
			        }
			        target = bucket;
			        return true;
		        }
	        }
	        return false;
        }

        /// <summary>
        /// Finds the first section whose name equals function, ignoring case, and returns its first
        /// line entry. If no section has that name and the name does not end in '#', the search
        /// repeats with '#' appended, so "main" can find "MAIN#". A name match with no line entries
        /// returns S_Fail without that retry.
        /// </summary>
        public override int  GetLineNumberByFunctionName(string function, out LineNumber line_number)
        {
            foreach (Section item in sections)
            {
                Section section = item;
                if (section.Name.ToUpper() == function.ToUpper())
                {
                    if (section.LineNumbers.Count > 0)
                    {
                        line_number = section.LineNumbers[0];
                        return Debug_Constant.S_OK;
                    }
                    line_number = null;
                    return Debug_Constant.S_Fail;
                }
            }
            if (!function.EndsWith("#"))
            {
                function += "#";
                foreach (Section item in sections)
                {
                    Section section = item;
                    if (section.Name.ToUpper() == function.ToUpper())
                    {
                        if (section.LineNumbers.Count > 0)
                        {
                            line_number = section.LineNumbers[0];
                            return Debug_Constant.S_OK;
                        }
                        line_number = null;
                        return Debug_Constant.S_Fail;
                    }
                }
            }
            line_number = null;
            return Debug_Constant.S_Fail;        

        }
}
}
