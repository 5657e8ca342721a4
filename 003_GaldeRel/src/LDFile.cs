/*
 * Defines the layout model that Program fills from the JSON argument through Newtonsoft.Json and
 * that Output turns into a linker script and a C header. Regions, sections and allocations are
 * tied together only by matching name strings, and every address and size is kept as text.
 */
using System;

namespace GaldeRel
{
    public class LDFile
    {
        public String Name { get; set; }
        public String Type { get; set; }
        public FlashMemory[] FlashMemories { get; set; }
        public RamMemory[] RamMemories { get; set; }
        public Section[] Sections { get; set; }
        public MemoryAllocation[] MemoryAllocations { get; set; }
        public String FilePath { get; set; }
        public String FileFormat { get; set; }
        public String Describe { get; set; }
        public String Entry { get; set; }
        public String Ramend { get; set; }
        public String Heapend { get; set; }
    }

    public class FlashMemory
    {
        public FlashMemory(String name, String startAddress, String size)
        {
            flashName = name;
            flashAddr = startAddress;
            flashSize = size;
        }
        /// <summary>
        /// The parameterless constructors let Newtonsoft.Json create instances and then set
        /// properties from the JSON keys.
        /// </summary>
        public FlashMemory()
        {
        }
        public String flashName { get; set; }
        public String Permissions { get; set; }
        public String flashAddr { get; set; }
        public String flashSize { get; set; }

    }
    public class RamMemory
    {
        public RamMemory(String name, String startAddress, String size)
        {
            ramName = name;
            ramAddr = startAddress;
            ramSize = size;
        }
        public RamMemory()
        {
        }
        public String ramName { get; set; }
        public String Permissions { get; set; }
        public String ramAddr { get; set; }
        /// <summary>
        /// ramSize is also summed as a decimal integer for __stack_end__, after "0x0" is rewritten
        /// to "0".
        /// </summary>
        public String ramSize { get; set; }
    }

    /// <summary>
    /// Name yields the output section .Name and its _my_Name_start and _my_Name_size symbols;
    /// Memory is its run region; Segment serves as the body only for default sections.
    /// </summary>
    public class Section
    {
        public Section(String name, String segment, String memory)
        {
            this.Name = name;
            this.Segment = segment;
            this.Memory = memory;
        }
        public Section()
        {
        }
        public String Name { get; set; }
        public String Segment { get; set; }
        public String Memory { get; set; }
    }

    /// <summary>
    /// An allocation belongs to the custom section whose Name equals its RuntimeClass; ContentName
    /// picks the input section for single function or variable entries.
    /// </summary>
    public class MemoryAllocation
    {
        public MemoryAllocation(String allocationType, String fileName, String contentName, String runtimeClass)
        {
            AllocationType = allocationType;
            FileName = fileName;
            ContentName = contentName;
            RuntimeClass = runtimeClass;
        }
        public MemoryAllocation()
        {
        }
        public String AllocationType { get; set; }
        public String FileName { get; set; }
        public String ContentName { get; set; }
        public String RuntimeClass { get; set; }
    }
}
