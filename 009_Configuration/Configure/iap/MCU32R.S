/*
 * Flash routines of MCU32R (RV32), in the form 006's CK-Link route downloads and drives (CKServerManager): the
 * image runs in RAM from 0x20000000, started at its entry, and stops at __bkpt_label, where 006 has a
 * breakpoint. Before each continue 006 writes g_func (1 program, 3 erase, 5 uninit), g_dstAddress, g_length
 * and g_rwBuffer; the routine does the job and comes back to __bkpt_label with g_error (0: done).
 * The chip's flash (32 KiB at 0) takes the bytes as the core writes them; erased, it reads 0xFF.
 * DevDscr (not loaded) describes the flash: the flash id at 164, the number of ranges at 304, then each
 * range's start, length and page size.
 * Built: riscv64-unknown-elf-gcc -march=rv32imac -mabi=ilp32 -nostdlib -Wl,-Ttext=0x20000000 MCU32R.S -o MCU32R.elf
 *        riscv64-unknown-elf-objcopy -O ihex MCU32R.elf MCU32R.hex
 */
    .option norelax             # no gp-relative addresses: nothing sets gp
    .text
    .global _start
_start:
    la sp, stack_top
    la t1, g_error
    sw zero, 0(t1)
    .global __bkpt_label
__bkpt_label:
    la t1, g_dstAddress
    lw a0, 0(t1)
    la t1, g_length
    lw a1, 0(t1)
    la t1, g_func
    lw t0, 0(t1)
    li t2, 1
    beq t0, t2, program
    li t2, 3
    beq t0, t2, erase
    li t2, 5
    beq t0, t2, done
    li t0, 1
    j result
erase:
    li t2, 0xFF
1:  beqz a1, done
    sb t2, 0(a0)
    addi a0, a0, 1
    addi a1, a1, -1
    j 1b
program:
    la a2, g_rwBuffer
2:  beqz a1, done
    lbu t2, 0(a2)
    sb t2, 0(a0)
    addi a0, a0, 1
    addi a2, a2, 1
    addi a1, a1, -1
    j 2b
done:
    li t0, 0
result:
    la t1, g_error
    sw t0, 0(t1)
    j __bkpt_label

    .bss
    .balign 4
    .global g_func, g_dstAddress, g_length, g_error, g_rwBuffer
g_func:       .space 4
g_dstAddress: .space 4
g_length:     .space 4
g_error:      .space 4
g_rwBuffer:   .space 256
    .size g_rwBuffer, 256
    .space 512
stack_top:

    .section DevDscr, "", @progbits
    .hword 0x0101
    .asciz "MCU32R 32 KiB flash"
    .org 164
    .word 0x00003252
    .org 304
    .word 1
    .word 0x00000000, 0x8000, 0x400
