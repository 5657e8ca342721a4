/*
 * Common contract for parsed MI values, which callers narrow by class name before casting.
 */
namespace draleLia.iDebugger32.MI
{
    public interface MIValue
    {
        string toString();
        void Reindex();
    }
}
