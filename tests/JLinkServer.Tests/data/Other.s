@ Data in flash sector 2 only (0x800): DownloadFlash with a sector erase must leave it alone.
@ Made with: arm-none-eabi-as Other.s -o o.o && arm-none-eabi-ld -Ttext=0x800 o.o -o o.elf &&
@ arm-none-eabi-objcopy -O ihex o.elf Other.hex
    .text
    .word 0x11223344, 0x55667788
