/*
 * Builds a GNU ld script and a matching C header from an LDFile. WriteLDFile writes the entry
 * point, a __stack_end__ value and the MEMORY regions, then SECTIONS in a fixed order: the four
 * default flash sections, each custom section from ld.Sections, then data, bss, heap and stack.
 * Each custom section runs in its own region but loads in flash right after the previous one,
 * starting at _my_rom_end. GenerateText writes a RamMemcpy function that walks the same chain of
 * _my_*_size symbols, so both outputs depend on the same section order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GaldeRel
{
    public class Output
    {
        private const string DATA_ALIGNMENT = ". = ALIGN(4);";

        public void WriteLDFile(LDFile ldFile)
        {
            List<string> lines = new List<string>();
            lines.Add("ENTRY(__vector)");

            int ramsize = 0; ;
            foreach (RamMemory item in ldFile.RamMemories)
            {
                // Convert.ToInt32 parses decimal only, so the literal "0x0" becomes "0" first;
                // this also changes the LENGTH written below.
                item.ramSize = item.ramSize == "0x0" ? "0" : item.ramSize;
                ramsize += Convert.ToInt32(item.ramSize);
            }
            // Example: RAM sizes "8192" and "0x0" sum to 8192, giving __stack_end__ = 0x20000000
            // +  8192;.
            lines.Add($"   __stack_end__ = 0x20000000  +  {ramsize};");
            // Region names come from the input, so the default sections land in valid regions only
            // when these include FLASH1 and RAM1.
            lines.Add("MEMORY {");
            foreach (FlashMemory item in ldFile.FlashMemories)
            {
                lines.Add("  " + item.flashName + "  (rx) :  ORIGIN = " + item.flashAddr + " , LENGTH = " + item.flashSize);
            }
            foreach (RamMemory item in ldFile.RamMemories)
            {
                lines.Add("  " + item.ramName + "  (wx) :   ORIGIN = " + item.ramAddr + " , LENGTH = " + item.ramSize);
            }
            lines.Add("}");

            lines.Add("SECTIONS {");
            lines.Add(WriteDefaultString(ldFile));

            // addrString holds the load-address expression for the next section, starting at the
            // end of the flash code.
            string addrString = "_my_rom_end";
            if (ldFile.Sections != null && ldFile.Sections.Length != 0)
            {
                foreach (var section in ldFile.Sections)
                {
                    lines.Add(CreateMemoryAllocation(section, addrString, ldFile));
                    // With sections A then B, A loads AT(_my_rom_end) and B AT(_my_rom_end +
                    // _my_A_size), because each step appends the previous section's size symbol.
                    addrString = WriteAddrString(section, addrString);
                }
            }
            // The default .data is loaded after every custom section, so it follows them in
            // flash; with no custom sections it loads at _my_rom_end.
            lines.Add(WriteDefaultStringByData(ldFile, addrString));
            lines.Add("}");
            File.WriteAllLines(ldFile.FilePath, lines);

        }

        #region WriteDefaultString
        /// <summary>
        /// Only the four flash sections have cases here; the RAM sections from GetDefaultSections
        /// fall through the switch and are written by WriteDefaultStringByData.
        /// </summary>
        private string WriteDefaultString(LDFile ld)
        {
            List<string> data = new List<string>();
            List<Section> defaultSections = GetDefaultSections();
            foreach (var section in defaultSections)
            {
                switch (section.Name)
                {
                    case DefaultSections.Text:
                        // The vector table is kept at the start, and the only generic .text*
                        // selector skips every object file named in an allocation, so their code
                        // is placed only by the custom sections.
                        string keepVectors = "KEEP( *(.vectors));\n";
                        string excludeFiles = WriteEXCLUDE_FILE(ld);
                        // The region is written as FLASH1 directly, not taken from section.Memory.
                        data.Add(" ." + section.Name + " : \n { \n\t" + keepVectors + excludeFiles + section.Segment + "\n\n } > FLASH1\n");
                        break;
                    case DefaultSections.Init_array:
                        data.Add(" ." + section.Name + " :  \n { \n\t" + section.Segment + "\n\n } > " + section.Memory + "\n");
                        break;
                    case DefaultSections.ARM_extab:
                        data.Add(" ." + section.Name + " :  \n { \n\t" + section.Segment + "\n\n } > " + section.Memory + "\n");
                        break;
                    case DefaultSections.ARM_exidx:
                        data.Add(" ." + section.Name + " :  \n { \n\t" + section.Segment + "\n\n } > " + section.Memory + "\n");
                        // _etext marks the end of the flash contents; _sidata and _my_rom_end take
                        // the same address, and _my_rom_end starts the load chain for custom
                        // sections and .data.
                        data.Add(DATA_ALIGNMENT);
                        data.Add("_etext = . ;");
                        data.Add(" PROVIDE (etext = .);");
                        data.Add("_sidata = .;\n");
                        data.Add("_my_rom_end = _etext;\n");
                        break;
                }
            }
            return string.Join("\n", data);
        }
        /// <summary>
        /// addrString is the accumulated load address, so the initial values of .data sit in flash
        /// after the last custom section.
        /// </summary>
        private string WriteDefaultStringByData(LDFile ld, string addrString)
        {
            List<string> data = new List<string>();
            List<Section> defaultSections = GetDefaultSections();
            foreach (var section in defaultSections)
            {
                switch (section.Name)
                {
                    case DefaultSections.Data:
                        data.Add(" ." + section.Name + " : AT (" + addrString + ") \n { \n\t" + section.Segment + "\n\n } > " + section.Memory + "\n");
                        data.Add(DATA_ALIGNMENT);
                        data.Add("_edata = . ;");
                        data.Add("PROVIDE (edata = .);\n");
                        break;
                    case DefaultSections.Bss:
                        // .bss gets _edata as its load address, and _ram_current then records the
                        // next 4-byte-aligned location for the heap's AT.
                        data.Add(" ." + section.Name + " : AT (_edata) \n { \n\t" + section.Segment + "\n\n } > " + section.Memory + "\n");
                        data.Add("_ram_current = ALIGN(4);\n");
                        break;
                    case DefaultSections.Heap:
                        // _ram_current is reassigned after the heap so that the stack's AT uses
                        // the address that follows the heap.
                        data.Add(" ." + section.Name + " : AT (_ram_current) \n { \n\t" + section.Segment + "\n\n } > " + section.Memory + "\n");
                        data.Add("_ram_current = ALIGN(4);\n");
                        break;
                    case DefaultSections.Stack:
                        data.Add(" ." + section.Name + " : AT (_ram_current) \n { \n\t" + section.Segment + "\n\n } > " + section.Memory + "\n");
                        break;
                }
            }
            return string.Join("\n", data);
        }

        /// <summary>
        /// Returns new Section objects in script order; both writers rely on this order, with text,
        /// init_array, ARM.extab and ARM.exidx first and data, bss, heap and stack last.
        /// </summary>
        private List<Section> GetDefaultSections()
        {
            List<Section> defaultSections = new List<Section>();
            Section textSection = new Section();
            textSection.Name = DefaultSections.Text;
            textSection.Segment = DefaultSectionContent.Text;
            textSection.Memory = DefaultSectionMemory.Text;
            defaultSections.Add(textSection);
            Section initArraySection = new Section();
            initArraySection.Name = DefaultSections.Init_array;
            initArraySection.Segment = DefaultSectionContent.Init_array;
            initArraySection.Memory = DefaultSectionMemory.Init_array;
            defaultSections.Add(initArraySection);
            Section armExtabSection = new Section();
            armExtabSection.Name = DefaultSections.ARM_extab;
            armExtabSection.Segment = DefaultSectionContent.ARM_extab;
            armExtabSection.Memory = DefaultSectionMemory.ARM_extab;
            defaultSections.Add(armExtabSection);
            Section armExidxSection = new Section();
            armExidxSection.Name = DefaultSections.ARM_exidx;
            armExidxSection.Segment = DefaultSectionContent.ARM_exidx;
            armExidxSection.Memory = DefaultSectionMemory.ARM_exidx;
            defaultSections.Add(armExidxSection);
            Section dataSection = new Section();
            dataSection.Name = DefaultSections.Data;
            dataSection.Segment = DefaultSectionContent.Data;
            dataSection.Memory = DefaultSectionMemory.Data;
            defaultSections.Add(dataSection);
            Section bssSection = new Section();
            bssSection.Name = DefaultSections.Bss;
            bssSection.Segment = DefaultSectionContent.Bss;
            bssSection.Memory = DefaultSectionMemory.Bss;
            defaultSections.Add(bssSection);
            Section heapSection = new Section();
            heapSection.Name = DefaultSections.Heap;
            heapSection.Segment = DefaultSectionContent.Heap;
            heapSection.Memory = DefaultSectionMemory.Heap;
            defaultSections.Add(heapSection);
            Section stackSection = new Section();
            stackSection.Name = DefaultSections.Stack;
            stackSection.Segment = DefaultSectionContent.Stack;
            stackSection.Memory = DefaultSectionMemory.Stack;
            defaultSections.Add(stackSection);
            return defaultSections;
        }
        #endregion
        #region WriteMemoryAllocation
        /// <summary>
        /// Places the allocations whose RuntimeClass equals section.Name, runs the section in
        /// section.Memory, loads it at addr, and appends the line that defines its size symbol.
        /// </summary>
        public string CreateMemoryAllocation(Section section, string addr, LDFile ld)
        {
            List<string> lines = new List<string>();
            lines.Add(DATA_ALIGNMENT);
            // _my_<Name>_start is the run address that the generated RamMemcpy copies to.
            lines.Add("_my_" + section.Name + "_start = .;");
            HashSet<string> set = new HashSet<string>();
            var memAlloc = ld.MemoryAllocations.Where(a => a.RuntimeClass == section.Name);
            foreach (var item in memAlloc)
            {
                // Example: FileName "uart.c" becomes "uart.o", matched as *uart.o so any path
                // prefix fits.
                string objectFile = item.FileName.Replace(".c", ".o");
                // A whole-file entry pulls every .text* input section of the object; the set
                // writes it once even when several such entries name the same file.
                if (item.AllocationType == "文件" && !set.Contains(objectFile))
                {
                    lines.Add("*" + objectFile + "(.text*);");
                    lines.Add(DATA_ALIGNMENT);
                    set.Add(objectFile);
                }
                // A variable entry selects only .data.<ContentName>, which exists when the
                // compiler gives each variable its own section; these entries are not
                // deduplicated.
                if (item.AllocationType == "变量")
                {
                    lines.Add("*" + objectFile + "(.data." + item.ContentName + ");");
                    lines.Add(DATA_ALIGNMENT);
                }
                // A function entry selects .text.<ContentName> in the same way.
                if (item.AllocationType == "函数")
                {
                    lines.Add("*" + objectFile + "(.text." + item.ContentName + ");");
                    lines.Add(DATA_ALIGNMENT);
                }
            }
            string size = WriteSizeString(section);
            // Example: section itcm in RAM2 at _my_rom_end gives .itcm : AT (_my_rom_end) { ... }
            // > RAM2, followed by _my_itcm_size = SIZEOF(.itcm);.
            return "." + section.Name + " : AT (" + addr + ") \n {\n \n\t" + string.Join("\n\t", lines) + "\n\n } > " + section.Memory + "\n\n" + size;
        }
        private string WriteSizeString(Section section)
        {
            return "_my_" + section.Name + "_size = SIZEOF(." + section.Name + ");\n";
        }
        /// <summary>
        /// Adds this section's size to the running load-address expression, one term per custom
        /// section.
        /// </summary>
        private string WriteAddrString(Section section, string addrString)
        {
            return addrString + " + _my_" + section.Name + "_size";
        }
        /// <summary>
        /// Collects each distinct object file named by any allocation, whatever its type, into one
        /// EXCLUDE_FILE selector; when none is named it returns an empty string.
        /// </summary>
        private string WriteEXCLUDE_FILE(LDFile ld)
        {
            string excludedFiles = "";
            HashSet<string> set = new HashSet<string>();
            for (int i = 0; i < ld.MemoryAllocations.Length; i++)
            {
                string objectFile = ld.MemoryAllocations[i].FileName.Replace(".c", ".o");
                if (!set.Contains(objectFile))
                {
                    excludedFiles += " *" + objectFile;
                    set.Add(objectFile);
                }
            }
            if (excludedFiles == "")
            {
                return "";
            }
            return "*(EXCLUDE_FILE(" + excludedFiles + ").text*)";
        }
        #endregion
        /// <summary>
        /// With no custom sections RamMemcpy copies nothing.
        /// </summary>
        public void GenerateText(LDFile ld, string path)
        {
            // The header declares each section's start and size symbols and defines RamMemcpy,
            // which copies every custom section from its flash load address to its run address in
            // ld.Sections order.
            List<string> lines = new List<string>();

            lines.Add("#ifndef __DEFAULT_H__");
            lines.Add("#define __DEFAULT_H__");

            // These are linker-defined symbols, so C code reads their addresses: &_my_X_size
            // carries the size and &_my_X_start the run address.
            for (int i = 0; i < ld.Sections.Length; i++)
            {
                lines.Add("extern unsigned long _my_" + ld.Sections[i].Name + "_start;");
                lines.Add("extern unsigned long _my_" + ld.Sections[i].Name + "_size;");
            }
            lines.Add("extern unsigned long _my_rom_end;");
            lines.Add("unsigned int volatile _my_rom_address;");
            lines.Add("void RamMemcpy (void) {");
            // The first section loads exactly at _my_rom_end and needs no offset.
            if (ld.Sections.Length != 0)
                lines.Add("memcpy(&_my_" + ld.Sections[0].Name + "_start,&_my_rom_end, &_my_" + ld.Sections[0].Name + "_size);");
            string addrString = "_my_rom_address = (unsigned int)&_my_rom_end";
            // For sections A, B, C this sets _my_rom_address = &_my_rom_end + &_my_A_size, copies
            // B, then adds &_my_B_size and copies C, matching the AT addresses in the script.
            for (int i = 0; i < ld.Sections.Length - 1; i++)
            {
                addrString += " + (unsigned int)&_my_" + ld.Sections[i].Name + "_size";
                lines.Add(addrString+";");
                lines.Add(WriteMemcpy(ld.Sections[i + 1].Name));
            }
            lines.Add("}");
            lines.Add("#endif");
            File.WriteAllLines(path, lines);
        }
        private string WriteMemcpy(string ramName)
        {
            return "memcpy(&_my_" + ramName + "_start,_my_rom_address, &_my_" + ramName + "_size);";
        }
    }
}
