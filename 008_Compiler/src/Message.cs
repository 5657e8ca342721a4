/*
 * Holds the fixed Chinese user-facing texts that the compiler tasks show for missing files or
 * sources, cleanup failures, default linker configuration output and a continue-or-cancel prompt.
 * Each is a public static string that callers read by name and may join with their own text.
 */
using System.Windows.Forms;

namespace Compiler
{
    public class Message
    {
        public static string CANNOTFIND = "无法找到以下文件: ";
        public static string ATLEASTONEASM = "汇编项目应至少有一个.asm文件。";
        public static string ATLEASTONEC = "C项目应至少有一个.c文件。";
        public static string ATLEASTONESOURCE = "缺少源文件,项目应至少有一个源文件。";
        public static string DONOTEXIST = "不存在。";
        public static string OUTPUTPATH = "输出路径";
        public static string CLEANEXCEPTION = " 清理失败，目标目录被外部进程占用，请关闭相关进程后再试。";
        public static string IGNOREPREPROCESSPARAMETER = "当前编译器版本不支持 <Preprocess Switch> 参数。";
        public static string GENERATEDEFAULTLD = "将生成默认配置。";
        public static string DEFUALTGENERATED = "默认配置已生成在";
        public static string NOTEXISTSTARTUP = "项目可能没有启动文件，是否要继续？";
        public static string GOON = "继续";
        public static string CANCEL = "取消";
    }
}
