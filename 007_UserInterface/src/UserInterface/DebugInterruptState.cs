namespace UserInterface
{
    /// <summary>
    /// What the condition-breakpoint word says about interrupts while debugging
    /// (ConditionBreakpointForm.GetInterrputState).
    /// </summary>
    public enum DebugInterruptState
    {
        /// <summary>The chip has no interrupt setting in the word; the project setting applies.</summary>
        None,
        /// <summary>Bit 0 of the word is set: interrupts are skipped.</summary>
        SkipInterrupt,
        /// <summary>Bit 0 of the word is clear: interrupts are debugged.</summary>
        DebugInterrupt
    }
}
