/*
 * Configure\Default.ld: the template GccGenH fills into <output>\Default.ld for an HR32Bit project
 * (GNU ld, Cortex-M). GccGenH replaces these markers (written $$$NAME$$$ in the text below):
 *   FLASH, RAM    the FLASHn (rx) and RAMn (wx) regions of the ROM and RAM banks;
 *   TEXT          the .textN section of the startup bank (vectors, code, rodata, ending with
 *                 _etext and _sidata) and those of the other ROM banks;
 *   RAM_TEXTn     the objects whose code runs from RAM bank n;
 *   SIZE          the chip's RAM size (the stack starts at its top).
 * The startup file copies .data (and the code of RAM1) from _sidata to _sdata.._edata and
 * clears _sbss.._ebss. RV32 chips link with it too: their small data (.sdata, .sbss) joins these.
 */
ENTRY(Reset_Handler)

MEMORY
{
$$$FLASH$$$
$$$RAM$$$
}

_estack = ORIGIN(RAM1) + $$$SIZE$$$;
_Min_Heap_Size = 0x0;
_Min_Stack_Size = 0x100;

SECTIONS
{
$$$TEXT$$$
  .ARM.extab : { *(.ARM.extab* .gnu.linkonce.armextab.*) }
  .ARM.exidx :
  {
    __exidx_start = .;
    *(.ARM.exidx* .gnu.linkonce.armexidx.*)
    __exidx_end = .;
  }
  .preinit_array :
  {
    PROVIDE_HIDDEN (__preinit_array_start = .);
    KEEP (*(.preinit_array*))
    PROVIDE_HIDDEN (__preinit_array_end = .);
  }
  .init_array :
  {
    PROVIDE_HIDDEN (__init_array_start = .);
    KEEP (*(SORT(.init_array.*)))
    KEEP (*(.init_array*))
    PROVIDE_HIDDEN (__init_array_end = .);
  }
  .fini_array :
  {
    PROVIDE_HIDDEN (__fini_array_start = .);
    KEEP (*(SORT(.fini_array.*)))
    KEEP (*(.fini_array*))
    PROVIDE_HIDDEN (__fini_array_end = .);
  }
  . = ALIGN(4);
  _sidata = .;

  .data : AT (_sidata)
  {
    . = ALIGN(4);
    _sdata = .;
$$$RAM_TEXT1$$$
    *(.data)
    *(.data*)
    *(.sdata*)
    . = ALIGN(4);
    _edata = .;
  } > RAM1

  .ram2_text : AT (LOADADDR(.data) + SIZEOF(.data))
  {
$$$RAM_TEXT2$$$
  } > RAM2

  .ram3_text : AT (LOADADDR(.ram2_text) + SIZEOF(.ram2_text))
  {
$$$RAM_TEXT3$$$
  } > RAM3

  .bss (NOLOAD) :
  {
    . = ALIGN(4);
    _sbss = .;
    __bss_start__ = _sbss;
    *(.sbss*)
    *(.bss)
    *(.bss*)
    *(COMMON)
    . = ALIGN(4);
    _ebss = .;
    __bss_end__ = _ebss;
  } > RAM1

  ._user_heap_stack (NOLOAD) :
  {
    . = ALIGN(8);
    PROVIDE ( end = . );
    PROVIDE ( _end = . );
    . = . + _Min_Heap_Size;
    . = . + _Min_Stack_Size;
    . = ALIGN(8);
  } > RAM1

  .ARM.attributes 0 : { *(.ARM.attributes) }
}
