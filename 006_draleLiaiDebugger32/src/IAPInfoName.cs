namespace draleLia.iDebugger32
{
    /// <summary>
    /// The flash-routine layout is JLinkServer.IapInfo (part 020); the managers here know it by
    /// this name and set filename after creating it.
    /// </summary>
    internal class IAPInfo : JLinkServer.IapInfo
    {
        public IAPInfo() : base("")
        {
        }
    }
}
