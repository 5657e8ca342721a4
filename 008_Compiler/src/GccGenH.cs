/*
 * Links compiled objects into an ELF image as an MSBuild task, converts it to Intel HEX, prints
 * section sizes and writes a .rela file holding the project path. Execute drives the stages in
 * order: an up-to-date check, the link, objcopy, the size tool, and the .rela write. Every stage
 * after the check is gated on the exit code or Log.HasLoggedErrors. GetParameters (ARM) or
 * GetRV32Parameters builds the link command line, and both may call GenerateDefaultLd to fill a
 * linker script template from the ROM/RAM properties. Print turns tool output into build warnings
 * and errors, sharing the capped counters and other settings held in the static Configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Config.Bridge;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using File = System.IO.File;
using Path = System.IO.Path;

namespace Compiler
{
	/// <summary>
	/// MSBuild sets each public property from the task's attributes in the project file before
	/// calling Execute; continueSwitch is read back as an output.
	/// </summary>
	public class GccGenH : Microsoft.Build.Utilities.Task
	{
		#region "Property"
		/// <summary>
		/// MSBuild rejects the task invocation if OutputMap is not supplied.
		/// </summary>
		[Microsoft.Build.Framework.Required()]
		public string OutputMap { get; set; }
		public string OutputList { get; set; }
		public string OutputSize { get; set; }
		/// <summary>
		/// Read through Configuration.InputSwitch with the option table's default; when on,
		/// LDFilePath is used instead of the generated Default.ld.
		/// </summary>
		public string UseUserLDFile { get; set; }
		public string NoDefaultLibs { get; set; }
		public string NoStdLib { get; set; }
		public string LDFilePath { get; set; }
		/// <summary>
		/// When StartupRom parses as an integer, this holds JSON mapping region names such as
		/// "ROM1" to (origin, length); otherwise it is the plain hex origin of ROM1.
		/// </summary>
		public string RamStartAddress { get; set; }
		public string RamSize { get; set; }
		public string RomStartAddress { get; set; }
		public string RomSize { get; set; }
		public string UserLibraryInclude { get; set; }
		public string UserLibrary { get; set; }
		public string LinkerExtraOption { get; set; }
		/// <summary>
		/// Either JSON mapping region names to source file lists, or (when StartupRom is not
		/// numeric) a ';'-separated list of files placed in RAM1.
		/// </summary>
		public string RamFiles { get; set; }
		/// <summary>
		/// Number of the ROM region whose .text section receives the vector table and all code not
		/// assigned elsewhere, e.g. "1" selects ROM1.
		/// </summary>
		public string StartupRom { get; set; }
		/// <summary>
		/// Only the exact string "True" selects -lgcc_n on the ARM path.
		/// </summary>
		public string OptimizeLibrary { get; set; }
		/// <summary>
		/// Set to 1 after a full link or an up-to-date skip, and 0 on every failure path.
		/// </summary>
		[Output]
		public int continueSwitch { get; private set; }
		#endregion

		/// <summary>
		/// Returns true without linking for C++ projects and when the up-to-date check passes; any
		/// failed stage sets continueSwitch to 0 and returns false.
		/// </summary>
		public override bool Execute()
		{
			try
			{
				if (Configuration.ProjectType == "CPP")
				{
					return true;
				}
				Configuration.ReadOption("Linker");
				LogFile.LogMessage("开始链接分析");

				// Up-to-date check, done only when the generated script is used: a fresh
				// Default.ld is compared with the existing one.
				if (!Configuration.InputSwitch(this.UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
				{
					string ldname = Configuration.OutputPath + @"\Default.ld";
					if (File.Exists(ldname))
					{
						// The existing script is moved aside so GenerateDefaultLd can write its
						// fresh copy at the same path; any stale backup is deleted first because
						// File.Move fails on an existing target.
						string bakname = ldname + "bak";
						if (File.Exists(bakname))
						{
							File.Delete(bakname);
						}
						File.Move(ldname, bakname);
						GenerateDefaultLd();
						string bak = File.ReadAllText(bakname);
						string cur = File.ReadAllText(ldname);
						// The fresh copy is discarded and the old file restored; if linking goes
						// ahead, GetParameters generates the script again.
						File.Delete(ldname);
						File.Move(bakname, ldname);
						// Linking is skipped only when the script text is unchanged,
						// Configuration.DoneGenO is false, there are no extra .o items and the
						// target file already exists.
						if (bak == cur && !Configuration.DoneGenO)
						{
							if (Configuration.o_items.Count() == 0)
							{
								if (File.Exists(Configuration.targetFile))
								{
									Configuration.DoneGenO = false;
									continueSwitch = 1;
									return true;
								}
							}
						}
					}
				}
				LogFile.LogMessage("链接");
				ProcessInfo cppi;
				// Picks the driver executable (llvm_CC for the ES32CC tool chain, CC otherwise)
				// and the argument builder (RV32 or ARM) independently.
				if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_ES32CC)
				{
					if (Configuration.IsRV32())
					{
						cppi = new ProcessInfo(Configuration.llvm_CC, GetRV32Parameters(), Configuration.gcc_bin, null, null, Print);
					}
					else
					{
						cppi = new ProcessInfo(Configuration.llvm_CC, GetParameters(), Configuration.gcc_bin, null, null, Print);
					}
				}
				else
				{
					if (Configuration.IsRV32())
					{
						cppi = new ProcessInfo(Configuration.CC, GetRV32Parameters(), Configuration.gcc_bin, null, null, Print);
					}
					else
					{
						cppi = new ProcessInfo(Configuration.CC, GetParameters(), Configuration.gcc_bin, null, null, Print);
					}
				}
				SyncProcess process = new SyncProcess(cppi);
				// Execute starts the linker; the loop then polls every 10 ms until it exits, while
				// Print receives its output.
				int result = process.Execute();
				while (!process.IsExited()) {
					System.Threading.Thread.Sleep(10);
				}
				// Becomes true if Print logged an error from linker output, or anything else
				// logged one during this task.
				if (Log.HasLoggedErrors)
				{
					continueSwitch = 0;
					return false;
				}
				LogFile.LogMessage("生成目标文件");
				// A missing objcopy does not stop the run by itself. Unless the 50-error cap is
				// already reached, the error logged here makes the HasLoggedErrors check after the
				// run fail the task.
				if (!File.Exists(Configuration.OBJCOPY))
				{
					if (Configuration.ErrorCount < 50)
					{
						Configuration.ErrorCount++;
						Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Configuration.OBJCOPY + " " + Message.DONOTEXIST);
					}
				}
				// Reads <target>.elf and writes Intel HEX to targetFile, e.g. out\app.hex is
				// produced from out\app.elf. No callback is passed, so its output is not parsed.
				cppi = new ProcessInfo(Configuration.OBJCOPY, string.Format("-O ihex \"{0}\" \"{1}\"", Path.ChangeExtension(Configuration.targetFile, ".elf"), Configuration.targetFile), Configuration.gcc_bin, null, null, null);
				process = new SyncProcess(cppi);
				result = process.Execute();
				// The exit code is shown in hex, e.g. 1 gives "0x1" and 255 gives "0xff".
				if (result != 0)
				{
					ErrorInfo eei = new ErrorInfo("error", cppi.Exe, 0, 0, string.Format("执行失败，错误码:0x{0}", Convert.ToString(result, 16)), "");
					Log.LogError(string.Empty, string.Empty, string.Empty, eei.FileName, eei.Line, eei.Column, eei.Line, eei.Column, eei.Information);
					continueSwitch = 0;
					return false;
				}
				Utils.WaitSyncComplete(process);
				if (Log.HasLoggedErrors)
				{
					continueSwitch = 0;
					return false;
				}
				LogFile.LogMessage("空间分析");
				string xfTool = "";
				// RV32 uses Configuration.SIZE; every other target uses llvm_size.
				if (Configuration.IsRV32())
				{
					xfTool = Configuration.SIZE;
				}
				else
				{
					xfTool = Configuration.llvm_size;
				}
				if (!File.Exists(xfTool))
				{
					if (Configuration.ErrorCount < 50)
					{
						Configuration.ErrorCount++;
						Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, xfTool + " " + Message.DONOTEXIST);
					}
				}
				// Berkeley format with -x prints text/data/bss sizes in hex; Print echoes them to
				// the build log at high importance.
				cppi = new ProcessInfo(xfTool, string.Format(" --format=berkeley -x  \"{0}\"", Path.ChangeExtension(Configuration.targetFile, ".elf")), Configuration.gcc_bin, null, null, Print);
				process = new SyncProcess(cppi);
				result = process.Execute();
				if (result != 0)
				{
					ErrorInfo eei = new ErrorInfo("error", cppi.Exe, 0, 0, string.Format("执行失败，错误码:0x{0}", Convert.ToString(result, 16)), "");
					Log.LogError(string.Empty, string.Empty, string.Empty, eei.FileName, eei.Line, eei.Column, eei.Line, eei.Column, eei.Information);
					continueSwitch = 0;
					return false;
				}
				Utils.WaitSyncComplete(process);
				if (Log.HasLoggedErrors)
				{
					continueSwitch = 0;
					return false;
				}
				LogFile.LogMessage("生成rela文件");
				// Writes the project file path into <OutputPath>\<ProjectName>.rela using code
				// page 936, overwriting any previous file.
				string relaFile = Configuration.OutputPath + "\\" + Configuration.ProjectName + ".rela";
				File.WriteAllText(relaFile,Configuration.project_path, Encoding.GetEncoding(936));
				LogFile.LogMessage("链接完成");
				continueSwitch = 1;
			}
			catch (Exception e)
			{
				// Any exception from the stages above is routed to Configuration.ExceptionShoot
				// and fails the task; the finally block calls Util.EndCompiling on every path,
				// including the early returns.
				Configuration.ExceptionShoot(e);
				continueSwitch = 0;
				return false;
			}
			finally
			{
				Util.EndCompiling();
			}
			return true;
		}

		/// <summary>
		/// Matches "file.ext:" where the extension is c, o or s in either case, or exe, followed by
		/// a line number, a parenthesised location, "warning" or a word plus "error", then
		/// ":message". For "main.o:(.text+0x10): undefined reference to `f'", sub is "(.text+0x10)"
		/// and err/war stay empty.
		/// </summary>
		private Regex gccerr = new Regex(@"(?<file>[\\\w:\s\(\./\-\)]+.([CcOoSs]|exe)):((?<line>\d+)|(?<sub>\(.*\))|(?<war>\s*warning\s*)|(?<err>\w*\s*error\s*)):(?<msg>.*)", RegexOptions.Compiled);
		/// <summary>
		/// Matches "file: [lld] warning:message" or "file: [lld] error:message"; e.g. "x: [lld]
		/// error: bad" gives file "x", err " error " and msg " bad".
		/// </summary>
		private Regex llderr = new Regex(@"(?<file>[\\\w:\s\(\./\-\)]+):(?<lld>\s*\[lld\])((?<war>\s*warning\s*)|(?<err>\w*\s*error\s*)):(?<msg>.*)", RegexOptions.Compiled);
		/// <summary>
		/// Output callback for the linker and size runs. The lock stops concurrent callbacks from
		/// interleaving log lines or counter updates. All output is echoed first and stdout is
		/// drained unparsed. Each stderr line is then tried against the lld pattern before the gcc
		/// pattern, and lines matching neither are dropped after the echo.
		/// </summary>
		public void Print(CProcess cp){
			try
			{
				lock(this){
					Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
					while (cp.OutputQ.Count > 0)
					{
						cp.OutputQ.Dequeue();
					}
					while (cp.ErrorQ.Count > 0)
					{
						string str = cp.ErrorQ.Dequeue();
						Match gccm = gccerr.Match(str);
						Match glldm = llderr.Match(str);
						ErrorInfo ei = null;
						if (glldm.Success)
						{
							string message = glldm.Result("${msg}");
							string file = glldm.Result("${file}");
							string err = glldm.Result("${err}");
							string war = glldm.Result("${war}");
							ei = new ErrorInfo(err + war, file, 0, 0,message, "");
						}
						else if (gccm.Success)
						{
							string message = gccm.Result("${msg}");
							string file = gccm.Result("${file}");
							int line = gccm.Result("${line}").Trim() == "" ? 0 : int.Parse(gccm.Result("${line}"));
							string sub = gccm.Result("${sub}");

							string err = gccm.Result("${err}");
							string war = gccm.Result("${war}");
							// The message is formatted "sub:msg", so for a line-number match it
							// begins with ':'.
							ei = new ErrorInfo(err + war, file, line, 0, string.Format("{0}:{1}",sub,message), "");
						}
						if (ei != null)
						{
							// Any type not containing "warning" is logged as an error, including
							// the empty type from a line-number or sub match. Each kind stops
							// being logged once its shared counter reaches 50.
							if (ei.Type.Contains("warning"))
							{
								if (Configuration.WarningCount < 50)
								{
									Configuration.WarningCount++;
									Log.LogWarning(string.Empty, string.Empty, string.Empty, ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, ei.Information);
								}
							}
							else
							{
								if (Configuration.ErrorCount < 50)
								{
									Configuration.ErrorCount++;
									Log.LogError(string.Empty, string.Empty, string.Empty, ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, ei.Information);
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Utils.LogException(e);
			}
		}

		/// <summary>
		/// Reads Configure\Default.ld under the application directory and replaces the $$$FLASH$$$,
		/// $$$RAM$$$, $$$TEXT$$$ and $$$RAM_TEXTn$$$ placeholders. It writes the result to
		/// &lt;OutputPath&gt;\Default.ld, overwriting it, and returns that path.
		/// </summary>
		public string GenerateDefaultLd()
		{
			string defaultld = Path.Combine(Application.StartupPath, "Configure\\Default.ld");
			string ldcontext = File.ReadAllText(defaultld);
			// 整数型表示了代码启动的空间
			int spaceTextStart;
			// 获取设计的内存信息。
			Dictionary<string, Tuple<string, string>> romrams;
			Dictionary<string, List<string>> rams;
			// JSON mode, chosen when StartupRom is a number; spaceTextStart keeps that number even
			// if the JSON below fails to parse.
			if (int.TryParse(StartupRom, out spaceTextStart))
			{
				try
				{
					// Leading and trailing '$' and spaces are trimmed before parsing. Any failure,
					// including a null property, falls back to the single ROM1/RAM1 layout from
					// the size properties, with zero-length regions 2 and 3.
					romrams = (Dictionary<string, Tuple<string, string>>)Decode(RomStartAddress.Trim(new char[] { '$', ' ' }), typeof(Dictionary<string, Tuple<string, string>>));
				}
				catch
				{
					romrams = new Dictionary<string, Tuple<string, string>>();
					if (RomSize != null && RomSize.Trim() != "")
					{
						romrams["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
					}
					else
					{
						romrams["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
					}
					if (RamSize != null && RamSize.Trim() != "")
					{
						romrams["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
					}
					else
					{
						romrams["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
					}
					romrams["ROM2"] = new Tuple<string, string>("0x0", "0x0");
					romrams["ROM3"] = new Tuple<string, string>("0x0", "0x0");
					romrams["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
					romrams["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
				}
				try
				{
					// A parse failure or a null result leaves every one of the six regions with an
					// empty file list.
					rams = (Dictionary<string, List<string>>)Decode(RamFiles.Trim(new char[] { '$', ' ' }), typeof(Dictionary<string, List<string>>));
				}
				catch
				{
					rams = null;
				}
				if (rams == null)
				{
					rams = new Dictionary<string, List<string>>();
					rams["RAM1"] = new List<string>();
					rams["RAM2"] = new List<string>();
					rams["RAM3"] = new List<string>();
					rams["ROM1"] = new List<string>();
					rams["ROM2"] = new List<string>();
					rams["ROM3"] = new List<string>();
				}
			}
			else
			{
				// Plain mode: text starts in ROM1, regions 2 and 3 get zero length, and every
				// ';'-separated RamFiles entry is assigned to RAM1.
				spaceTextStart = 1;
				romrams = new Dictionary<string, Tuple<string, string>>();
				if (RomSize != null && RomSize.Trim() != "")
				{
					romrams["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
				}
				else
				{
					romrams["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
				}
				if (RamSize != null && RamSize.Trim() != "")
				{
					romrams["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
				}
				else
				{
					romrams["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
				}
				romrams["ROM2"] = new Tuple<string, string>("0x0", "0x0");
				romrams["ROM3"] = new Tuple<string, string>("0x0", "0x0");
				romrams["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
				romrams["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
				rams = new Dictionary<string, List<string>>();
				rams["RAM1"] = new List<string>();
				rams["RAM2"] = new List<string>();
				rams["RAM3"] = new List<string>();
				rams["ROM1"] = new List<string>();
				rams["ROM2"] = new List<string>();
				rams["ROM3"] = new List<string>();
				if (RamFiles != null && RamFiles.Trim() != "")
				{
					string[] files = RamFiles.Trim().Split(';');
					foreach (string file in files)
					{
						rams["RAM1"].Add(file);
					}
				}
			}
			#region "MEMORY"
			string flash = "";
			// Keys are expected as "ROM" plus a digit, so Substring(3) turns "ROM2" into FLASH2.
			// Convert.ToUInt32 with base 16 accepts a "0x" prefix.
			foreach (KeyValuePair<string, Tuple<string, string>> rom in romrams)
			{
				if (rom.Key.Contains("ROM"))
				{
					UInt32 uinta = Convert.ToUInt32(rom.Value.Item1.Trim(), 16);
					// Rounds the origin up to a multiple of 4, e.g. 0x1002 becomes 0x1004; an
					// already aligned value keeps its original text and the length is passed
					// through unchanged.
					UInt32 uintb = ((uinta + 3) / 4) * 4;
					string romorg;
					if (uintb != uinta)
					{
						romorg = "0x" + Convert.ToString(uintb, 16);
					}
					else
					{
						romorg = rom.Value.Item1;
					}
					string mline = string.Format("  FLASH{0} (rx)  : ORIGIN = {1}, LENGTH = {2}\n", rom.Key.Substring(3), romorg, rom.Value.Item2);
					flash += mline;
				}
			}
			ldcontext = ldcontext.Replace("$$$FLASH$$$", flash);
			string memory = "";
			foreach (KeyValuePair<string, Tuple<string, string>> ram in romrams)
			{
				if (ram.Key.Contains("RAM"))
				{
					// Same 4-byte rounding as for ROM, producing lines such as "RAM1 (wx) : ORIGIN
					// = 0x20000000, LENGTH = ...".
					UInt32 uinta = Convert.ToUInt32(ram.Value.Item1.Trim(), 16);
					UInt32 uintb = ((uinta + 3) / 4) * 4;
					string ramorg;
					if (uintb != uinta)
					{
						ramorg = "0x" + Convert.ToString(uintb, 16);
					}
					else
					{
						ramorg = ram.Value.Item1;
					}
					string mline = string.Format("  RAM{0}   (wx)  : ORIGIN = {1}, LENGTH = {2}\n", ram.Key.Substring(3), ramorg, ram.Value.Item2);
					memory += mline;
				}
			}
			ldcontext = ldcontext.Replace("$$$RAM$$$", memory);
			#endregion
			#region "TEXT"
			StringBuilder strb = new StringBuilder();
			// Only the startup ROM gets the full output section with vectors, rodata, init/fini
			// and the _etext/_sidata symbols. Other ROMs get a .textN section only when files are
			// assigned to them.
			foreach (KeyValuePair<string, Tuple<string, string>> rom in romrams)
			{
				if (rom.Key.Contains("ROM"))
				{
					int romint = int.Parse(rom.Key.Substring(3));
					if (romint == spaceTextStart)
					{
						strb.Append(string.Format("  .text{0} : \n", romint.ToString()));
						strb.Append("  {\n");
						strb.Append(string.Format("    KEEP( *(.vectors));\n"));
						// Collects files assigned to every region except this ROM, so their code
						// is excluded here and placed by their own region. With RAM1 = ["foo.c"]
						// this emits "*(EXCLUDE_FILE(*foo.o ).text*);".
						List<string> hadfilles = new List<string>();
						foreach (KeyValuePair<string, List<string>> ram in rams)
						{
							if (ram.Key != rom.Key)
							{
								hadfilles.AddRange(ram.Value);
							}
						}
						if (hadfilles.Count > 0)
						{
							strb.Append("    *(EXCLUDE_FILE(");
							foreach (string file in hadfilles)
							{
								strb.Append(string.Format("*{0}.o ", Path.GetFileNameWithoutExtension(file)));
							}
							strb.Append(").text*);\n");
						}
						else
						{
							strb.Append("    *(.text*);\n");
						}
						strb.Append("    . = ALIGN(4);\n");
						strb.Append("    KEEP(*(.init));\n");
						strb.Append("    KEEP(*(.fini));\n");
						strb.Append("    . = ALIGN(4);\n");
						strb.Append("    *(.rodata);\n");
						strb.Append("    . = ALIGN(4);\n");
						strb.Append("    *(.rodata*);\n");
						strb.Append("    . = ALIGN(4);\n");
						strb.Append("    *(.glue_7t);\n");
						strb.Append("    . = ALIGN(4);\n");
						strb.Append("    *(.glue_7);\n");
						strb.Append("    . = ALIGN(4);\n");
						strb.Append("    etext = .;\n");
						strb.Append("  }");
						strb.Append(string.Format(" > FLASH{0}\n  \n", romint.ToString()));
						strb.Append("  . = ALIGN(4);\n");
						strb.Append("  _etext = . ;\n");
						strb.Append("  PROVIDE (etext = .);\n");
						strb.Append("  _sidata = .;\n  \n");
					}
					else if (!(rams[rom.Key].Count <= 0))
					{
						strb.Append(string.Format("  .text{0} : \n", romint.ToString()));
						strb.Append("  {\n");
						foreach (string file in rams[rom.Key])
						{
							strb.Append(string.Format("    *{0}.o(.text*);\n    . = ALIGN(4);\n", Path.GetFileNameWithoutExtension(file)));
						}
						strb.Append("  }");
						strb.Append(string.Format(" > FLASH{0}\n  \n", romint.ToString()));
					}
				}
			}
			ldcontext = ldcontext.Replace("$$$TEXT$$$", strb.ToString());

			// Each RAM region's files have their .text placed via $$$RAM_TEXTn$$$. An empty list
			// replaces the placeholder with an empty string, and strb is cleared before each
			// region.
			foreach (KeyValuePair<string, Tuple<string, string>> ram in romrams)
			{
				if (ram.Key.Contains("RAM"))
				{
					strb.Clear();
					int ramint = int.Parse(ram.Key.Substring(3));
					foreach (string file in rams[ram.Key])
					{
						strb.Append(string.Format("    *{0}.o(.text*);\n    . = ALIGN(4);\n", Path.GetFileNameWithoutExtension(file)));
					}

					ldcontext = ldcontext.Replace(string.Format("$$$RAM_TEXT{0}$$$", ramint.ToString()), strb.ToString());
				}
			}
			#endregion
			string newld = Configuration.OutputPath + "\\Default.ld";
			File.WriteAllText(newld, ldcontext);
			return newld;
		}

		/// <summary>
		/// Builds the whole ARM link command as one string. Order: optimization (GCC only), extra
		/// options, -T script, target/CPU, GCC flags, gc-sections, map, -o with objects, library
		/// dirs, libraries, then default libs.
		/// </summary>
		public string GetParameters()
		{
			LogFile.LogMessage("生成编译参数");
			string cc = "";
			//优化参数放到最前面
			if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
			{
				cc = " -" + Configuration.OptimizationLevel.ToString() + " ";
			}
			// A user path containing ':' is treated as absolute, otherwise as relative to the
			// project directory. If the file is missing, a default script is generated and a
			// warning is logged without the 50 cap.
			if (Configuration.InputSwitch(this.UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
			{
				string ldPath = LDFilePath.Trim();
				if (ldPath.Contains(":"))
				{
					if (File.Exists(ldPath))
					{
						Configuration.ldFileName = ldPath;
					}
					else
					{
						// 不存在
						//生成默认的ld文件
						string newld = this.GenerateDefaultLd();
						Configuration.WarningCount++;
						Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, this.LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);
						Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + newld);
						Configuration.ldFileName = newld;
					}
				}
				else
				{
					ldPath = Path.GetDirectoryName(Configuration.project_path) + "\\" + ldPath.Trim();
					if (File.Exists(ldPath))
					{
						Configuration.ldFileName = ldPath;
					}
					else
					{
						//不存在
						//生成默认的ld文件
						string newld = this.GenerateDefaultLd();
						Configuration.WarningCount++;
						Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, this.LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);
						Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + newld);
						Configuration.ldFileName = newld;
					}
				}
			}
			else
			{
				//生成默认的ld文件
				string newld = this.GenerateDefaultLd();
				Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + newld);
				Configuration.ldFileName = newld;
			}
			LogFile.LogMessage("LD文件完成");
			// Appended verbatim; -nodefaultlibs or -nostdlib given here, or anywhere else in cc,
			// suppresses the default libraries added at the end.
			if (LinkerExtraOption != null)
			{
				cc += LinkerExtraOption;
			}
			cc = cc + " -T \"" + Configuration.ldFileName + "\" ";
			// Only the exact string "Cortex-M0" selects armv6m; any other processor value links as
			// Cortex-M3 (armv7m).
			if (Configuration.processor == "Cortex-M0")
			{
				cc += " --target=armv6m-none-eabi -mcpu=cortex-m0 -mfloat-abi=soft -gdwarf-3 ";
			}
			else
			{
				cc += " --target=armv7m-none-eabi -mcpu=cortex-m3 -mfloat-abi=soft -gdwarf-3 ";
			}
			if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
			{
				cc+= "-nostartfiles -Xlinker --print-map ";
				cc+= "-Xlinker --no-enum-size-warning ";
				cc+= "-mthumb  -mthumb-interwork ";
			}
			if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC || Configuration.tool_chain_type == Configuration.ToolChainType.TC_ES32CC)
			{
				cc += "-Wl,--gc-sections ";
			}
			// The map file sits next to the target, e.g. out\app.hex gives out\app.map.
			cc = cc + "-Wl,-Map,\"" + Path.ChangeExtension(Configuration.targetFile, ".map") + "\" ";
			string obj = "";
			// Objects for C and assembly sources are expected in OutputPath under the source file
			// name with .o, e.g. src\main.c becomes <OutputPath>\main.o.
			if (Configuration.c_items != null)
			{
				foreach (ITaskItem item in Configuration.c_items)
				{
					obj = obj + "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
				}
			}
			LogFile.LogMessage("COBJ完成");
			if (Configuration.S_items != null)
			{
				foreach (ITaskItem item in Configuration.S_items)
				{
					obj = obj + "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
				}
			}
			LogFile.LogMessage("SOBJ完成");
			if (Configuration.o_items != null)
			{
				foreach (ITaskItem item in Configuration.o_items)
				{
					obj = obj + "\"" + item.GetMetadata("FullPath") + "\" ";
				}
			}
			LogFile.LogMessage("目标完成");
			if (Configuration.lib_items.Count() != 0)
			{
				foreach (ITaskItem item in Configuration.lib_items)
				{
					obj = obj + "\"" + item.GetMetadata("FullPath") + "\" ";
				}
			}
			// A comma-separated list; blank entries are skipped and the rest are quoted as given.
			if (Configuration.LibDependences != "")
			{
				foreach (string x in Configuration.LibDependences.Split(','))
				{
					if (x.Trim() != "")
					{
						obj = obj + "\"" + x + "\" ";
					}
				}
			}
			LogFile.LogMessage(".a完成");

			string source = Path.ChangeExtension(Configuration.targetFile, ".elf");
			cc = cc + "-o \"" + source + "\" " + obj;
			if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
			{
				// Trailing backslashes are stripped and relative entries are joined to the project
				// directory, e.g. "lib\" becomes "<projdir>\lib". The flag letter comes from the
				// option table's GCCLibraryInclude entry.
				foreach (string x in UserLibraryInclude.Split(','))
				{
					if (x != " " && x != "")
					{
						string y = x;
						while (y[y.Length - 1] == '\\')
						{
							y = y.Substring(0, y.Length - 1);
						}
						if (!y.Contains(":"))
						{
							y = Path.GetDirectoryName(Configuration.project_path) + "\\" + y.Trim();
						}
						cc = cc + "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + y.Trim() + "\" ";
					}
				}
			}
			LogFile.LogMessage("UserLibraryInclude完成");
			if (UserLibrary != null && UserLibrary.Trim() != "")
			{
				foreach (string x in UserLibrary.Split(','))
				{
					if (x != " " && x != "")
					{
						// Emitted as "-<paraname> name", with the flag taken from the option
						// table's GCCLibrary entry.
						cc = cc + "-" + Configuration.SearchOptions("GCCLibrary").paraname + " " + x.Trim() + " ";
					}
				}
			}
			LogFile.LogMessage("UserLibrary完成");
			// libgcc is searched under gcc_bin\..\lib\gcc\<GCC_Name>\<GCC_Version>\thumb\<arch>
			// and libc/libm under gcc_bin\..\<GCC_Name>\lib\thumb\<arch>, with v6m for Cortex-M0
			// and v7-m otherwise.
			if (!cc.Contains("-nodefaultlibs") && !cc.Contains("-nostdlib"))
			{
				string libgcc;
				if (OptimizeLibrary != null && OptimizeLibrary == "True")
				{
					libgcc = "-lgcc_n";
				}
				else
				{
					libgcc = "-lgcc";
				}
				if (Configuration.processor == "Cortex-M0")
				{
					cc = cc + libgcc;
					cc = cc + " -L\"" + Path.Combine(Configuration.gcc_bin+"\\..\\lib\\gcc",Configuration.GCC_Name,Configuration.GCC_Version, "thumb\\v6m") + "\" ";
					cc += "-lc ";
					cc = cc + "-L\"" + Path.Combine(Configuration.gcc_bin+"\\..",Configuration.GCC_Name, "lib\\thumb\\v6m") + "\" ";
				}
				else
				{
					cc = cc + libgcc;
					cc = cc + " -L\"" + Path.Combine(Configuration.gcc_bin+"\\..\\lib\\gcc",Configuration.GCC_Name, Configuration.GCC_Version, "thumb\\v7-m") + "\" ";
					cc += "-lc ";
					cc = cc + "-L\"" + Path.Combine(Configuration.gcc_bin+"\\..",Configuration.GCC_Name, "lib\\thumb\\v7-m") + "\" ";
				}
				cc += "-lm ";
			}
			return cc;
		}

		/// <summary>
		/// Same layout as GetParameters, with these differences: no optimization flag, and -march
		/// is the processor string with -mabi from Util.GetRV32mabi. It always adds -nostartfiles,
		/// --gc-sections and -static, always uses -lgcc, and uses library dirs with processor\mabi
		/// subfolders.
		/// </summary>
		public string GetRV32Parameters()
		{
			LogFile.LogMessage("生成编译参数");

			string cc = "";
			if (Configuration.InputSwitch(this.UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
			{
				// Existence is tested on LDFilePath as given, before trimming or joining with the
				// project directory.
				if (File.Exists(this.LDFilePath))
				{
					string ldPath = LDFilePath.Trim();
					if (ldPath.Contains(":"))
					{
						Configuration.ldFileName = ldPath;
					}
					else
					{
						ldPath = Path.GetDirectoryName(Configuration.project_path) + "\\" + ldPath.Trim();
						Configuration.ldFileName = ldPath;
					}
				}
				else
				{
					//不存在
					//生成默认的ld文件
					string newld = this.GenerateDefaultLd();
					Configuration.WarningCount++;
					Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, this.LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);
					Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + newld);
					Configuration.ldFileName = newld;
				}
			}
			else
			{
				//生成默认的ld文件
				string newld = this.GenerateDefaultLd();
				Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + newld);
				Configuration.ldFileName = newld;
			}
			LogFile.LogMessage("LD文件完成");
			if (LinkerExtraOption != null)
			{
				cc += LinkerExtraOption;
			}
			cc = cc + " -T \"" + Configuration.ldFileName + "\" ";
			{
                string mabi = Util.GetRV32mabi(Configuration.processor);
                cc += string.Format(" -march={0} -mabi={1} ",Configuration.processor,mabi);
                cc += " -nostartfiles -Wl,--gc-sections  -static ";
			}
			cc = cc + "-Wl,-Map,\"" + Path.ChangeExtension(Configuration.targetFile, ".map") + "\" ";
			string obj = "";
			if (Configuration.c_items != null)
			{
				foreach (ITaskItem item in Configuration.c_items)
				{
					obj = obj + "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
				}
			}
			LogFile.LogMessage("COBJ完成");
			if (Configuration.S_items != null)
			{
				foreach (ITaskItem item in Configuration.S_items)
				{
					obj = obj + "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
				}
			}
			LogFile.LogMessage("SOBJ完成");
			if (Configuration.o_items != null)
			{
				foreach (ITaskItem item in Configuration.o_items)
				{
					obj = obj + "\"" + item.GetMetadata("FullPath") + "\" ";
				}
			}
			LogFile.LogMessage("目标完成");
			if (Configuration.lib_items.Count() != 0)
			{
				foreach (ITaskItem item in Configuration.lib_items)
				{
					obj = obj + "\"" + item.GetMetadata("FullPath") + "\" ";
				}
			}
			if (Configuration.LibDependences != "")
			{
				foreach (string x in Configuration.LibDependences.Split(','))
				{
					if (x.Trim() != "")
					{
						obj = obj + "\"" + x + "\" ";
					}
				}
			}
			LogFile.LogMessage(".a完成");
			string source = Path.ChangeExtension(Configuration.targetFile, ".elf");
			cc = cc + "-o \"" + source + "\" " + obj;
			if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
			{
				foreach (string x in UserLibraryInclude.Split(','))
				{
					if (x != " " && x != "")
					{
						string y = x;
						while (y[y.Length - 1] == '\\')
						{
							y = y.Substring(0, y.Length - 1);
						}
						if (!y.Contains(":"))
						{
							y = Path.GetDirectoryName(Configuration.project_path) + "\\" + y.Trim();
						}
						cc = cc + "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + y.Trim() + "\" ";
					}
				}
			}
			LogFile.LogMessage("UserLibraryInclude完成");
			if (UserLibrary != null && UserLibrary.Trim() != "")
			{
				foreach (string x in UserLibrary.Split(','))
				{
					if (x != " " && x != "")
					{
						cc = cc + "-" + Configuration.SearchOptions("GCCLibrary").paraname + " " + x.Trim() + " ";
					}
				}
			}
			LogFile.LogMessage("UserLibrary完成");
			if (!cc.Contains("-nodefaultlibs") && !cc.Contains("-nostdlib"))
			{
				string libgcc = "-lgcc";
				{
                    string mabi = Util.GetRV32mabi(Configuration.processor);
                    cc = cc + libgcc;
                    // E.g. a processor "rv32imc" with mabi "ilp32" searches
                    // <GCC_Version>\rv32imc\ilp32 under the libgcc tree.
                    cc = cc + " -L\"" + Path.Combine(Configuration.gcc_bin + "\\..\\lib\\gcc", Configuration.GCC_Name, Configuration.GCC_Version,Configuration.processor,mabi) + "\" ";
                    cc += "-lc ";
                    cc = cc + "-L\"" + Path.Combine(Configuration.gcc_bin + "\\..", Configuration.GCC_Name, "lib",Configuration.processor,mabi) + "\" ";
				}
				cc += "-lm ";
			}
			return cc;
		}

		/// <summary>
		/// Serializes with default Json.NET settings into a string.
		/// </summary>
		public static string Encode(object obj)
		{
			JsonSerializer js = new JsonSerializer();
			StringBuilder str = new StringBuilder();
			js.Serialize(new JsonTextWriter(new StringWriter(str)), obj);
			return str.ToString();
		}

		/// <summary>
		/// Deserializes into the requested type; malformed JSON throws, which GenerateDefaultLd
		/// catches to fall back to the plain layout.
		/// </summary>
		public static object Decode(string str, Type type)
		{
			JsonSerializer js = new JsonSerializer();
			StringBuilder sb = new StringBuilder(str);
			StringReader sr = new StringReader(sb.ToString());
			JsonTextReader jt = new JsonTextReader(sr);
			object o = js.Deserialize(jt, type);
			return o;
		}

	}
}
