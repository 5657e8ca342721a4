/*
 * Runs the server from a script of command blocks: Main builds a Proxy from the program arguments
 * and passes it to ReadLines. A block is a "($send) name" line, any number of "para = value"
 * lines, then "($send end)". ReadLines folds the block into one iConstants.Cmd flag value and
 * stores each parameter on proxy.iMetadata as it is read. It performs the named action only when
 * the end marker arrives, then resets the flags to Unknown for the next block.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using CommunicationDLL;
using System.Linq;

namespace LinkServer
{
	public class LinkServer
	{
		/// <summary>
		/// Reads script lines in a loop. Lines come from the console, or from the file
		/// "CommandLine" beside the executable. The loop ends on a status block reporting done or
		/// error, when the lines run out, or when reading a line throws; a command that throws is
		/// logged and reading goes on.
		/// </summary>
		public static void ReadLines(Proxy proxy)
		{
			try
			{
				// cmdreg takes the word after "($send)". para_value needs a space on each side of
				// '=', so "port = "3333"" gives para "port" and value "3333" once the quotes are
				// trimmed, while "port=3333" is ignored.
				Regex cmdreg=new Regex(@"\(\$send\)\s*(?<cmd>\w+)\s*");
				Regex endreg=new Regex(@"\(\$send end\)\s*");
				Regex para_value=new Regex(@"(?<para>\w+) = (?<value>.*)");
				iConstants.Cmd command=iConstants.Cmd.Unknown;

				string path=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)+@"\"+"CommandLine";
				string[] lines=null;
				int index=0;
				while(true)
				{
					string strLine=null;
					if(proxy.ReadConsole)
					{
						strLine=Console.ReadLine();
					}
					else
					{
						// The file is read whole on the first pass, and index then walks it. Past
						// its last line strLine stays null and the loop ends, as it also does when
						// Console.ReadLine reports end of input.
						if(lines==null)
						{
							lines=File.ReadAllLines(path);
						}
						if(index<lines.Count())
						{
							strLine=lines[index++];
						}
					}
					if(strLine!=null)
					{
						Match end=endreg.Match(strLine);
						if(end.Success)
						{
							// The end marker is tested before anything else, so it finishes the
							// current block in any state. One seen outside a block runs no action,
							// since no action bit is set.
							command|=iConstants.Cmd.C_End;
						}
						if((command&iConstants.Cmd.C_End)!=0)
						{
							try
							{
								if((command & iConstants.Cmd.QueryDevice)!=0)
								{
									proxy.QueryDevice();
								}
								if((command & iConstants.Cmd.Startup)!=0)
								{
									proxy.ValidateStartup();
								}
								if((command & iConstants.Cmd.Status)!=0)
								{
									// The status check holds a lock on the StatusLines array while
									// printing it, and break leaves the whole read loop, not just
									// the foreach.
									lock(proxy.StatusLines)
									{
										if(proxy.StatusLines.Count()>0)
										{
											string[] statusLines=proxy.StatusLines;
											if(statusLines!=null)
											{
												foreach (string status in statusLines) {
													Console.WriteLine(status);
												}
												if(statusLines[0]=="($receive)status"
												   &&statusLines[2]=="($receive end)")
												{
													if(statusLines[1]=="done"||statusLines[1].Contains("error"))
													{
														break;
													}
												}
											}
										}
									}
								}
								if((command & iConstants.Cmd.SetStatus)!=0)
								{
									proxy.SetStatus();
								}
								if((command & iConstants.Cmd.GetStatus)!=0)
								{
									proxy.GetStatus();
								}
								if((command & iConstants.Cmd.Quit)!=0)
								{
								}
								if((command & iConstants.Cmd.CommTest)!=0)
								{
									// ShowDialog is modal, so no further script lines are read
									// until the test window closes.
									CommT ct=new CommT(proxy);
									ct.ShowDialog();
								}
							}
							// A command that throws is logged; reading goes on with the next command.
							catch(Exception error)
							{
								Log.Ins.LogException(error);
							}
							// The reset happens even after a logged exception, so a failed block
							// never carries its bits into the next one.
							command=iConstants.Cmd.Unknown;
						}
						else if(command==iConstants.Cmd.Unknown)
						{
							// A command name that no test below matches still sets C_Start, so its
							// parameters are stored and its end marker runs nothing.
							Match begincmd=cmdreg.Match(strLine);
							if(begincmd.Success)
							{
								string cmd=begincmd.Result("${cmd}");
								command=iConstants.Cmd.C_Start;
								if(cmd==iConstants.Command(iConstants.Cmd.QueryDevice))
								{
									command|=iConstants.Cmd.QueryDevice;
								}
								if(cmd==iConstants.Command(iConstants.Cmd.Startup))
								{
									command|=iConstants.Cmd.Startup;
								}
								if(cmd==iConstants.Command(iConstants.Cmd.Status))
								{
									command|=iConstants.Cmd.Status;
								}
								if(cmd==iConstants.Command(iConstants.Cmd.SetStatus))
								{
									command|=iConstants.Cmd.SetStatus;
								}
								if(cmd==iConstants.Command(iConstants.Cmd.GetStatus))
								{
									command|=iConstants.Cmd.GetStatus;
								}
								if(cmd==iConstants.Command(iConstants.Cmd.Quit))
								{
									command|=iConstants.Cmd.Quit;
								}
								if(cmd==iConstants.Command(iConstants.Cmd.CommTest))
								{
									command|=iConstants.Cmd.CommTest;
								}
							}
						}
						else if((command & iConstants.Cmd.C_Start)!=0)
						{
							Match match=para_value.Match(strLine);
							if(match.Success)
							{
								string para=match.Result("${para}");
								string value=match.Result("${value}");
								proxy.iMetadata.SetMetadata(para,value.TrimStart('"').TrimEnd('"'));
								command|=iConstants.Cmd.C_Parameter;
							}
						}
					}
					else
					{
						break;
					}
				}
			}
			catch(Exception error) 
			{
				Log.Ins.LogException(error);
			}			
		}
		private static void Main(string[] args)
		{
			Proxy proxy=new Proxy(args);

			// Read Command-lines
			ReadLines(proxy);
		}


	}
}
