using System.Windows.Forms;

using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    /// <summary>
    /// Part of MI, but that packages MI usage
    /// </summary>
    public delegate bool ProcResult(MIOutput output);
}
