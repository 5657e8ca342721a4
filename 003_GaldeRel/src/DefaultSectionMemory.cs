/*
 * Names the MEMORY region each default section runs in: code and tables in FLASH1, writable data,
 * heap and stack in RAM1.
 */
namespace GaldeRel
{
    internal static class DefaultSectionMemory
    {
        public const string Text = "FLASH1";

        public const string Init_array = "FLASH1";

        public const string ARM_extab = "FLASH1";

        public const string ARM_exidx = "FLASH1";

        public const string Data = "RAM1";

        public const string Bss = "RAM1";

        public const string Heap = "RAM1";

        public const string Stack = "RAM1";
    }
}
