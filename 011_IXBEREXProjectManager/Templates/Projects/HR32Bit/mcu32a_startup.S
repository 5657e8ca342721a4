/* $projectname$: startup of the Cortex-M0 chip (MCU32A). The vector table gives the stack top
   (_estack) and the handlers; Reset_Handler copies .data from flash (_sidata) to _sdata.._edata,
   clears _sbss.._ebss and calls main. */
    .syntax unified
    .cpu cortex-m0
    .thumb

    .section .vectors, "a"
    .word _estack
    .word Reset_Handler
    .word Default_Handler       /* NMI */
    .word Default_Handler       /* HardFault */
    .word 0, 0, 0, 0, 0, 0, 0
    .word Default_Handler       /* SVCall */
    .word 0, 0
    .word Default_Handler       /* PendSV */
    .word Default_Handler       /* SysTick */

    .text
    .thumb_func
    .global Reset_Handler
Reset_Handler:
    ldr r0, =_sdata
    ldr r1, =_edata
    ldr r2, =_sidata
1:  cmp r0, r1
    bhs 2f
    ldr r3, [r2]
    str r3, [r0]
    adds r0, #4
    adds r2, #4
    b 1b
2:  ldr r0, =_sbss
    ldr r1, =_ebss
    movs r3, #0
3:  cmp r0, r1
    bhs 4f
    str r3, [r0]
    adds r0, #4
    b 3b
4:  bl main
5:  b 5b

    .thumb_func
    .weak Default_Handler
Default_Handler:
    b Default_Handler
