/*
 * Declares the contract for running a compile step as a process: initialize it from a ProcessInfo,
 * run hooks around Execute, poll IsExited, and read its output and error lines, plus delegates for
 * reporting messages.
 */
using Compiler;
using System;
using System.Windows.Forms;
using Configuration;

namespace Compiler
{
    #region 编译配置接口
    //编译配置接口
    //1.统一的执行描述文件
    //2.统一的输出路径
    //3.统一的日志格式
    public interface IProcess
    {
        #region 接口API
        //初始化（目标名称，传入参数）
        int Initialize(ProcessInfo info);

        //获取标准输出流
        int ReadStandardOutput(out string[] output);

        //获取错误输出流
        int ReadStandardError(out string[] error);

        //执行
        int Execute();

        //进程执行前后的活动
        int ExePre();
        /// <summary>
        /// Counterpart of ExePre, for work after the process runs.
        /// </summary>
        int ExePost();

        //确定是否执行完成
        bool IsExited();
        #endregion
    }
    #endregion

    //编译消息输出句柄
    public delegate void MessagePrint(CProcess cp);
    /// <summary>
    /// Its one object parameter has the same shape as thread-pool and timer callbacks.
    /// </summary>
    public delegate void MessageProc(Object stateInfo);
}
