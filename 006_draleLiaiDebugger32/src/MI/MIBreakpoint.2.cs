using System;                                                              

namespace draleLia.iDebugger32.MI
{
	/**
	 * @class MIBreakpoint
	 * @brief 定义断点的结构
	 * 
	 * 保存断点的相关信息
	 */
	public class MIBreakpoint
	{
		int		number		= 0;      /*!< 断点号 */
		bool	enabled		= false;/*!< 使能 */
		long	address		= 0;        /*!< 所在地址 */
		int		line		= 0;        /*!< 所在源文件的行号 */
		int		times		= 0;        /*!< 被执行的次数 */
		int		ignore		= 0;      /*!< 忽略的次数 */
		
		bool    isWpt       = false; /*!< watchpoint */
		bool    isAWpt      = false; /*!< hardware access watchpoint */
		bool    isRWpt      = false; /*!< hardware read watchpoint */
		bool    isWWpt      = false; /*!< hardware write watchpoint */
		bool    isHdw       = false; /*!< hardware breakpoint */
		bool	isStw		= false; /*!< software breakpoint */
		
		String  type        = ""; /*!< 断点类型 */
		String 	disp		= ""; /*!< 断点的考虑 */
		String  func		= ""; /*!< 所在地址的函数体 */
		String	file		= ""; /*!< 所在的文件 */
		String	cond		= ""; /*!< 断点的条件，可能为null */
		String  what 		= "";
		String  threadId	= "";

		/**
		 * @fn public MIBreakpoint(MITuple tuple)
		 * @brief 构造函数
		 *
		 * @param tuple 由一系列MIResult组成的表格，保存了一个断点的信息。
		 */
		public MIBreakpoint(MITuple tuple)
		{
			Parse(tuple);
		}

		/**
		 * @fn public int GetNumber()
		 * @brief 获得断点号。
		 *
		 * @return int 断点号
		 */
		public int GetNumber()
		{
			return number;
		}
		
		public bool IsTemporary()
		{
			// Temporary means the disposition starts with "del". An empty disposition is not
			// temporary.
			return GetDisposition().StartsWith("del");
		}
		
		public bool IsWatchpoint()
		{
			return isWpt;
		}
		
		public void SetWatcpoint(bool w)
		{
			isWpt = w;
		}
		
		public bool IsHardware()
		{
			return isHdw;
		}

		public bool IsSoftware()
		{
			return isStw;
		}

		/// <summary>
		/// Each of these setters also writes isWpt. Passing false clears the watchpoint flag even
		/// if another kind flag is still set.
		/// </summary>
		public void SetHardware(bool hd)
		{
			isWpt = hd;
			isHdw = hd;
		}

		public void SetSoftware(bool st)
		{
			isWpt = st;
			isStw = st;
		}

		public bool IsAccessWatchpoint()
		{
			return isAWpt;
		}
		
		public void SetAccessWatchpoint(bool a)
		{
			isWpt = a;
			isAWpt = a;
		}

		public bool IsReadWatchpoint()
		{
			return isRWpt;
		}
		
		public void SetReadWatchpoint(bool r)
		{
			isWpt = r;
			isRWpt = r;
		}

		public bool IsWriteWatchpoint()
		{
			return isWWpt;
		}

		public void SetWriteWatchpoint(bool w)
		{
			isWpt = w;
			isWWpt = w;
		}
		
		public string GetDisposition()
		{
			return disp;
		}

		/**
		 * @fn public bool IsEnabled()
		 * @brief 获得断点的使能情况
		 *
		 * @return bool 使能是真(true)的，否则为假(false)
		 */
		public bool IsEnabled()
		{
			return enabled;
		}
		
		public void SetEnabled(bool e)
		{
			enabled = e;
		}

		/**
		 * @fn public long GetAddress()
		 * @brief 获得断点处于的指令地址
		 * 
		 * @return long 断点对应的指令地址
		 */
		public long GetAddress()
		{
			return address;
		}
	
		/**
		 * @fn public string GetFunction()
		 * @brief 获得断点所属的函数体名称
		 * 
		 * @return string 函数名称
		 */
		public string GetFunction()
		{
			return func;
		}

		/**
		 * @fn public string GetFile()
		 * @brief 获得断点所属的文件
		 * 
		 * @return string 文件名称
		 */
		public string GetFile()
		{
			return file;
		}
	
		/**
		 * @fn public int GetLine()
		 * @brief 获得断点所在的行
		 * 
		 * @return int 行数
		 */
		public int GetLine()
		{
			return line;
		}
		
		/**
		 * @fn public int GetTimes()
		 * @brief 获得断点的命中次数
		 *
		 * @return int 命中的次数
		 */
		public int GetTimes()
		{
			return times;
		}

		public string GetWhat()
		{
			return what;
		}
		
		/**
		 * @fn public int GetIgnoreCount()
		 * @brief 获得断点被忽略的次数
		 *
		 * @return int 断点被忽略的次数
		 */
		public int GetIgnoreCount()
		{
			return ignore;
		}
		
		/**
		 * @fn public String GetCondition()
		 * @brief 获得断点被触发的条件
		 * 
		 * @return string 断点被触发的条件
		 */
		public string GetCondition()
		{
			return cond;
		}

		public string GetThreadId()
		{
			return threadId;
		}
		/**
		 * @fn private void Parse(MITuple tuple)
		 * @brief 转化MITuple
		 *
		 * 转化MITuple至Breakpoint中的各个域中
		 */
		private void Parse(MITuple tuple)
		{
			// Fields missing from the tuple keep their defaults of 0, false or empty string.
			MIResult []results = tuple.GetMIResults();
			for (int i = 0; i < results.Length; ++i)
			{
				string var = results[i].GetVariable();
				MIValue v = results[i].GetMIValue();
				string str = "";
				// Values that are not constants, such as lists or tuples, give an empty string.
				// Numeric fields then fail to convert and keep their old value.
				if (v != null && v.GetType().Name == "MIConst")
				{
					str = ((MIConst)v).GetCString();
				}
				// Keys are matched by prefix, not equality, and the first branch whose prefix fits
				// wins.
				if (var.StartsWith("number"))
				{
					try 
					{
						// Unparsable numbers are ignored and the field keeps its previous value.
						number = Convert.ToInt32(str.Trim());
					} 
					catch (Exception)
					{

					}
				}
				else if (var.StartsWith("type"))
				{
					type = str;
					// Flags are only ever set here, never cleared.
					if (type.StartsWith("hw"))
					{
						isHdw = true;
						isWWpt= true;
						isWpt = true;
					}

					if (type.StartsWith("breakpoint"))
					{
						isStw = true;
					}

					if (type.StartsWith("acc"))
					{
						isWWpt= true;
						isRWpt= true;
						isWpt = true;
					}

					if (type.StartsWith("read"))
					{
						isRWpt= true;
						isWpt = true;
					}
					if (type.StartsWith("watchpoint"))
					{
						isWpt = true;
					}

				}
				else if (var.StartsWith("disp"))
				{
					disp = str;
				}
				else if (var.StartsWith("enabled"))
				{
					// Any value starting with "y" counts as enabled. Everything else, including
					// empty, is disabled.
					enabled = str.StartsWith("y");
				}
				else if (var.StartsWith("addr"))
				{
					try 
					{
						// Hex with or without a 0x prefix, e.g. "0x20200090" gives 538968208.
						address = Convert.ToInt64(str.Trim(), 16);
					} 
					catch (Exception)
					{
					}
				}
				else if (var.StartsWith("func"))
				{
					func = str;
				}
				else if (var.StartsWith("file"))
				{
					file = str;
				}
				else if (var.StartsWith("thread"))
				{
					threadId = str;
				}
				else if (var.StartsWith("line"))
				{
					try 
					{
						line = Convert.ToInt32(str.Trim());
					} 
					catch (Exception)
					{
					}
				}
				else if (var.StartsWith("times"))
				{
					try 
					{
						times = Convert.ToInt32(str.Trim());
					} 
					catch (Exception)
					{
					}
				}
				else if (var.StartsWith("what") || var.StartsWith("exp"))
				{
					// Both "what" and "exp" keys fill this field.
					what = str;
				}
				else if (var.StartsWith("ignore"))
				{
					try 
					{
						ignore = Convert.ToInt32(str.Trim());
					} 
					catch (Exception)
					{
					}
				}
				else if (var.StartsWith("cond"))
				{
					cond = str;
				}

			}
		}
	}
}
