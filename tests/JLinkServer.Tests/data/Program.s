@ User program for DownloadFlash and the GDB session: a vector table, then count r0 to 5 and spin.
@ Made with: arm-none-eabi-as -mcpu=cortex-m0 -mthumb Program.s -o p.o &&
@ arm-none-eabi-ld -Ttext=0 p.o -o p.elf && arm-none-eabi-objcopy -O ihex p.elf Program.hex
    .syntax unified
    .cpu cortex-m0
    .thumb
    .text
    .word 0x20001000                    @ initial stack pointer
    .word Reset                         @ reset vector
    .org 0x40
    .thumb_func
Reset:                                  @ 0x40
    movs r0, #0
count:                                  @ 0x42
    adds r0, #1
    cmp r0, #5
    bne count
spin:                                   @ 0x48
    b spin
