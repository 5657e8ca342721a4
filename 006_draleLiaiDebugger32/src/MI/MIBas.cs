namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// 定义MI输出记录的接口
    /// </summary>
    public interface MIOOBRecord
    {
        /// <summary>
        /// Method names are lower-case and must be matched exactly by implementers.
        /// </summary>
        string toString();
    }
    /// <summary>
    /// 定义MI输出结构的接口
    /// </summary>
    public interface MIValue
    {
        string toString();
        void Reindex();
    }
}
