@ Flash algorithm for the J-Link stand-in's chip (stubs/JLinkARM), in the form LoadFile runs:
@ position-independent Thumb code loaded at RAM start + 0x10, each routine returning 0 in r0 on
@ success, R9 pointing at FlashDevice. The flash controller sits at 0x40000000 (+0 ADDR, +4 DATA,
@ +8 CMD: 1 program word, 2 erase sector, 3 erase all; +12 STAT: 0 done).
@ Made with: arm-none-eabi-as -mcpu=cortex-m0 -mthumb FlashAlgo.s -o a.o &&
@ arm-none-eabi-ld -Ttext=0 a.o -o a.elf && arm-none-eabi-objcopy -O ihex a.elf FlashAlgo.hex
@ (FlashAlgo.map lists the symbol addresses from arm-none-eabi-nm a.elf.)
    .syntax unified
    .cpu cortex-m0
    .thumb
    .text
    .global Init, UnInit, EraseChip, EraseSector, ProgramPage, FlashDevice

    .thumb_func
Init:                       @ checks that R9 points at FlashDevice (its version word)
    mov r1, r9
    ldrh r2, [r1, #0]
    ldr r3, =0x0101
    cmp r2, r3
    bne fail
    movs r0, #0
    bx lr

    .thumb_func
UnInit:
    movs r0, #0
    bx lr

    .thumb_func
EraseChip:
    ldr r3, =0x40000000
    movs r2, #3
    str r2, [r3, #8]
    ldr r0, [r3, #12]
    bx lr

    .thumb_func
EraseSector:                @ r0 = sector address
    ldr r3, =0x40000000
    str r0, [r3, #0]
    movs r2, #2
    str r2, [r3, #8]
    ldr r0, [r3, #12]
    bx lr

    .thumb_func
ProgramPage:                @ r0 = address, r1 = byte count, r2 = data
    ldr r3, =0x40000000
next:
    cmp r1, #0
    ble done
    str r0, [r3, #0]
    ldr r4, [r2, #0]
    str r4, [r3, #4]
    movs r4, #1
    str r4, [r3, #8]
    ldr r4, [r3, #12]
    cmp r4, #0
    bne fail
    adds r0, #4
    adds r2, #4
    subs r1, #4
    b next
done:
    movs r0, #0
    bx lr
fail:
    movs r0, #1
    bx lr
    .pool

    .org 0x100
FlashDevice:
    .short 0x0101                       @ version
    .ascii "Stand-in 128 KiB flash"
    .org FlashDevice + 0x82
    .short 1                            @ on-chip flash
    .word 0x00000000                    @ device address
    .word 0x00020000                    @ device size
    .word 0x400                         @ page size
    .word 0
    .byte 0xFF                          @ erased value
    .org FlashDevice + 0x98
    .word 100                           @ program timeout, ms
    .word 500                           @ erase timeout, ms
    .word 0x400, 0x000000               @ 1 KiB sectors from address 0
    .word 0xFFFFFFFF, 0xFFFFFFFF
