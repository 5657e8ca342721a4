/*
 * Holds the GNU ld script bodies placed inside each default output section.
 * Output.GetDefaultSections pairs each constant with the entries of the same name in
 * DefaultSections and DefaultSectionMemory, and the writers wrap the body in braces. The verbatim
 * literals carry their tabs and newlines into the script unchanged.
 */
namespace GaldeRel
{
    internal static class DefaultSectionContent
    {
        /// <summary>
        /// Code section body: KEEP retains .init and .fini under garbage collection, and the
        /// .ctors/.dtors lists place crtbegin objects first, exclude crtend, then sort numbered
        /// entries.
        /// </summary>
        public const string Text =
@"
    . = ALIGN(4);  
    KEEP(*(.init));
    KEEP(*(.fini));
    . = ALIGN(4);
    *(.rodata);
    . = ALIGN(4);
    *(.rodata*);
    . = ALIGN(4);
    *(.glue_7t);
    . = ALIGN(4);
    *(.glue_7);
    . = ALIGN(4);

    /* .ctors */
	*crtbegin.o(.ctors)
	*crtbegin?.o(.ctors)
	*(EXCLUDE_FILE(*crtend?.o *crtend.o) .ctors)
	*(SORT(.ctors.*))
	*(.ctors)

	/* .dtors */
 	*crtbegin.o(.dtors)
 	*crtbegin?.o(.dtors)
 	*(EXCLUDE_FILE(*crtend?.o *crtend.o) .dtors)
 	*(SORT(.dtors.*))
 	*(.dtors)
	*(.rodata*)
	KEEP(*(.eh_frame*))	
	 . = ALIGN(4);";

        public const string Init_array =
@"
    PROVIDE_HIDDEN (__preinit_array_start = .);
	KEEP(*(.preinit_array*))
	PROVIDE_HIDDEN (__preinit_array_end = .);
	
	__init_array_start = .;
	KEEP(*(.init_array*))
	__init_array_end = .;
	. = ALIGN(4);";

        public const string ARM_extab =
@"
    *(.ARM.extab* .gnu.linkonce.armextab.*)
	. = ALIGN(4);";

        public const string ARM_exidx =
@"
    __exidx_start = .;
	*(.ARM.exidx* .gnu.linkonce.armexidx.*)
	__exidx_end = .;";

        /// <summary>
        /// __data_start__ and __data_end__ bound the initialised data at its RAM run address, not
        /// at its flash load address.
        /// </summary>
        public const string Data =
@"
    __data_start__ = .;
	*(vtable)
	. = ALIGN(4);
	*(.data*)
	. = ALIGN(4);

	KEEP(*(.jcr*))
	. = ALIGN(4);
	/* All data end */
	__data_end__ = .;";

        public const string Bss =
@"
    PROVIDE (__bss_start__ = .);
    *(.bss*)
    *(COMMON)
    . = ALIGN(4);
    PROVIDE (__bss_end__ = .);

    . = ALIGN(256);";

        public const string Heap =
@"
    PROVIDE (__heap_start = .);
    *(.heap*)
    PROVIDE (__heap_end__ = .);";

        public const string Stack =
@"
    PROVIDE (__stack_start = .);
    *(.stack)
    PROVIDE (__stack_end__ = .);";
    }
}
