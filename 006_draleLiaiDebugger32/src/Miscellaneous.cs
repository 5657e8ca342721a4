/*
 * Declares the supported debug probe kinds and a progress callback that takes a message and a
 * value.
 */
namespace draleLia.iDebugger32
{
    public enum EmulatorType
    {
        EMU_HRLink,
        EMU_JLink,
        EMU_DAPLink,
        EMU_CKLink,
        EMU_OpenOCDDebugger
    }

    public delegate void OnProgressCallback(string message, int value);
}
