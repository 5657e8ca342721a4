/*
 * Output section names, written with a leading dot; both default-section writers switch on these
 * values to choose each section's layout.
 */
namespace GaldeRel
{
    internal static class DefaultSections
    {
        public const string Text = "text";

        public const string Init_array = "init_array";

        public const string ARM_extab = "ARM.extab";

        public const string ARM_exidx = "ARM.exidx";

        public const string Data = "data";

        public const string Bss = "bss";

        public const string Heap = "heap";

        public const string Stack = "stack";
    }
}
