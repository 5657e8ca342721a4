/*
 * Reads one GDB/MI stack-frame tuple into typed fields at construction and can print it back as MI
 * text. Parse walks the tuple's results and matches each name by prefix. A value that is not a
 * constant counts as an empty string, and a number that fails to parse leaves its field at 0.
 */
using System;
using System.Linq;
using System.Text;


namespace draleLia.iDebugger32.MI
{
	public class MIFrame
	{
		public MIFrame(MITuple tuple)
		{
			Parse(tuple);
		}

		public string GetFile()
		{
			return file;
		}

		public string GetFunction()
		{
			return func;
		}

		public int GetLine()
		{
			return line;
		}

		public long GetAddress()
		{
			return addr;
		}

		public int GetLevel()
		{
			return level;
		}

		public string toString()
		{
			StringBuilder buf = new StringBuilder();
			buf.Append("level=\"" + level + "\"");
			buf.Append(",addr=\"" + Convert.ToString(addr, 16) + "\"");
			buf.Append(",func=\"" + func + "\"");
			buf.Append(",file=\"" + file + "\"");
			buf.Append(",line=\"" + line + "\"");
			return buf.ToString();
		}

		private void Parse(MITuple tuple)
		{
			MIResult[] res = tuple.GetMIResults();
			for (int i = 0; i < res.Length; i++)
			{
				string var = res[i].GetVariable();
				MIValue val = res[i].GetMIValue();

				string cstr = "";
				if (val != null && val.GetType().Name == "MIConst")
				{
					cstr = ((MIConst)val).GetCString();
				}
				// level and line are decimal and addr is hex; Convert.ToInt64 with base 16 also
				// accepts a 0x prefix.
				if (var.StartsWith("level"))
				{
					try
					{
						level = Convert.ToInt32(cstr.Trim());
					}
					catch (Exception)
					{
					}
				}
				else if (var.StartsWith("addr"))
				{
					try
					{
						addr = Convert.ToInt64(cstr.Trim(), 16);
					}
					catch (Exception)
					{
					}
				}
				else if (var.StartsWith("func"))
				{
					// A function name starting with ?? is stored as an empty string.
					func = cstr != null && cstr.StartsWith("??") ? "" : cstr;
				}
				else if (var.StartsWith("file") || var.StartsWith("fullname"))
				{
					// file and fullname both write file, so whichever comes later in the tuple
					// wins.
					file = cstr;
				}
				else if (var.StartsWith("line"))
				{
					try
					{
						line = Convert.ToInt32(cstr.Trim());
					}
					catch (Exception)
					{
					}
				}
			}
		}

		private int level;

		private string func = "";
		private string file = "";
		private long addr;
		private int line;
	}
}
