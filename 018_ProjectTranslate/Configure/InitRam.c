/*
 * Added by the project converter (IDE项目文件转换工具) to every project converted from Keil.
 * Keil's startup code calls the library entry __main, which sets up RAM before main; this does the
 * same for the GCC build: copy the initialised data from flash to RAM, clear .bss, then run main.
 * The symbols are those of the default linker script (GaldeRel: _sidata, __data_start__, ...).
 */
extern unsigned int _sidata, __data_start__, __data_end__, __bss_start__, __bss_end__;
extern int main(void);

void __main(void)
{
    unsigned int *src = &_sidata;
    unsigned int *dst = &__data_start__;

    while (dst < &__data_end__)
        *dst++ = *src++;
    for (dst = &__bss_start__; dst < &__bss_end__; )
        *dst++ = 0;
    main();
    for (;;)
        ;
}
