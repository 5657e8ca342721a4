/*
 * Turns the reply to a breakpoint or watchpoint insert command into an array of MIBreakpoint
 * objects. The reply is stored by the constructor and only read on the first GetMIBreakpoints
 * call. That call runs Parse, which keeps each result whose name has a known prefix and whose
 * value is a tuple. Each kept result becomes a breakpoint with its kind flags and enabled state
 * set from the result name.
 */
using System;
using System.Collections.Generic;

/**
 * @file SetBreakpointInfo.cs
 * @brief 设定断点的命令结果
 *
 * 此文件实现CMI返回类型中设定断点信息的接口
 */
namespace draleLia.iDebugger32.MI
{
	/**
	 * @class MIBreakInsertInfo
	 * @brief 定义关于设定断点执行命令的结果类型
	 *
	 * 保存设定断点结果的结构，以供设定断点之后的处理。
	 */
	public class MIBreakInsertInfo : MIInfo
	{
		MIBreakpoint[]					breakpoints; /*! 断点信息 */
		/**
		 * @fn private void Parse()
		 * @brief 转化MIOutput
		 *
		 * 转化MIOutput至MIBreakInsertInfo中设定断点结果的字段，以供存取。
		 */
		private void Parse()
		{
            // Parse always assigns an array, possibly empty, so it runs at most once per instance.
            List<MIBreakpoint> list = new List<MIBreakpoint>();
			// A reply that IsDone() rejects, or one with no result record, yields an empty array
			// rather than null.
			if (IsDone())
			{
				MIOutput o	= GetMIOutput();
				MIResultRecord rr = o.GetMIResultRecord();
				if (rr != null)
				{
					MIResult []results = rr.GetMIResults();
					
					for (int i = 0; i < results.Length; ++i)
                    {
                        String var = results[i].GetVariable();
					  MIValue v	   = results[i].GetMIValue();
					  MIBreakpoint bp = null;
                      // Results are matched by name prefix and a non-tuple value is skipped, so bp
                      // stays null and nothing is added.
                      if (var.StartsWith("wpt"))
                      {
                          if (v.GetType().Name == "MITuple")
                          {
                              bp = new MIBreakpoint((MITuple)v);
                              // Enabled is forced to true after construction, whatever the tuple's
                              // own enabled field said.
                              bp.SetEnabled(true);
                              bp.SetWriteWatchpoint(true);
                          }
                      }
                      else if (var.StartsWith("bkpt"))
                      {
                          if (v.GetType().Name == "MITuple")
                          {
                              bp = new MIBreakpoint((MITuple)v);
                              // SetAccessWatchpoint(false) also clears the general watchpoint
                              // flag, overriding anything the tuple's type field set.
                              bp.SetAccessWatchpoint(false);
                              bp.SetEnabled(true);
                          }
                      }
                      else if (var.StartsWith("hw-awpt"))
                      {
                          if (v.GetType().Name == "MITuple")
                          {
                              bp = new MIBreakpoint((MITuple)v);
                              bp.SetAccessWatchpoint(true);
                              bp.SetEnabled(true);
                          }
                      }
                      else if (var.StartsWith("hw-rwpt"))
                      {
                          if (v.GetType().Name == "MITuple")
                          {
                              bp = new MIBreakpoint((MITuple)v);
                              bp.SetReadWatchpoint(true);
                              bp.SetEnabled(true);
                          }
                      }
                      if (bp != null)
                      {
                          list.Add(bp);
                      }
                      
                    }

				} //end if rr != null
			} //end if has 'done'
			breakpoints = list.ToArray();
		}

		/**
		 * @fn public MIBreakInsertInfo(MIOutput record)
		 * @brief MIType标准接口
		 *
		 * \param record mi2控制器给出的执行回应。
		 */
		public MIBreakInsertInfo(MIOutput record)
		{
			// Storing the reply is the whole construction; any cost or failure of parsing is
			// deferred to GetMIBreakpoints.
			miOutput = record;
		}

		/**
		 * @fn public MIBreakpoint[] GetMIBreakpoints()
		 * @brief 得到mi分析后的断点信息
		 * @return 断点信息数组
		 */
		public MIBreakpoint[] GetMIBreakpoints()
		{
			if (breakpoints == null)
			{
				Parse();
			}
			return breakpoints;
		}

	}
}
