/*
 * Marks log stream records, which MIStreamRecord writes back with the & prefix.
 */
namespace draleLia.iDebugger32.MI
{
    public class MILogStreamOutput : MIStreamRecord
    {
    }
}
