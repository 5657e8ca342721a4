namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// Stream records implement this, and MIInfoVariables reads symbols only from those.
    /// </summary>
    public interface MIOOBRecord
    {
        string toString();
    }//Out of band record.  A record that does not have a particular token
}
