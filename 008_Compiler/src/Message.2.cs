namespace Compiler
{
    /// <summary>
    /// User-facing message texts for build errors and prompts. They are public static fields rather
    /// than constants, so an assignment anywhere changes them for every later use. Several are
    /// joined directly to paths or other messages, so their leading spaces and final punctuation
    /// matter.
    /// </summary>
    public class Message
    {
        #region Variable
        /// <summary>
        /// 无法找到以下文件:
        /// </summary>
        public static string CANNOTFIND = "无法找到以下文件: ";
        /// <summary>
        /// 汇编项目应至少有一个.asm文件。
        /// </summary>
        public static string ATLEASTONEASM = "汇编项目应至少有一个.asm文件。";
        /// <summary>
        /// C项目应至少有一个.c文件。
        /// </summary>
        public static string ATLEASTONEC = "C项目应至少有一个.c文件。";
        /// <summary>
        /// 缺少源文件,项目应至少有一个源文件。
        /// </summary>
        public static string ATLEASTONESOURCE = "缺少源文件,项目应至少有一个源文件。";
        /// <summary>
        /// 不存在。
        /// </summary>
        public static string DONOTEXIST = "不存在。";
        /// <summary>
        /// 输出路径
        /// </summary>
        public static string OUTPUTPATH = "输出路径";
        /// <summary>
        /// 清理失败, 目标目录被外部进程占用, 请关闭相关进程后再试
        /// </summary>
        public static string CLEANEXCEPTION = " 清理失败，目标目录被外部进程占用，请关闭相关进程后再试。";
        /// <summary>
        /// 当前编译器版本不支持 &lt;Preprocess Switch&gt; 参数
        /// </summary>
        public static string IGNOREPREPROCESSPARAMETER = "当前编译器版本不支持 <Preprocess Switch> 参数。";
        /// <summary>
        /// 将生成默认配置
        /// </summary>
        public static string GENERATEDEFAULTLD = "将生成默认配置。";
        /// <summary>
        /// 默认配置已生成在
        /// </summary>
        public static string DEFUALTGENERATED = "默认配置已生成在";
        /// <summary>
        /// 项目可能没有启动文件，是否要继续？
        /// </summary>
        public static string NOTEXISTSTARTUP = "项目可能没有启动文件，是否要继续？";
        /// <summary>
        /// 继续
        /// </summary>
        public static string GOON = "继续";
        /// <summary>
        /// 取消
        /// </summary>
        public static string CANCEL = "取消";
        #endregion
    }
}
