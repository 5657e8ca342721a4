/*
 * Provides a Visual Studio language service for C sources, keeping per-project tables in static
 * fields: source files, headers, search directories, user paths, macros and watch variables.
 * Static setters replace these tables and raise "modified" flags. A background thread started from
 * OnIdle loops over the active .c or .cpp document. On each pass it pushes changed tables to
 * ParserBase, parses the document and any queued extra files, then runs the EVMERIAParser passes
 * that fill its caches. ParseSource answers editor requests (outlining, brace highlighting, member
 * lists, code definition, method tips, quick info, goto) from those caches through an
 * HAuthoringScope. OnIdle also suspends the parse thread while a compile is running.
 */
namespace IXBEREX.EvnoDex
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Package;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.TextManager.Interop;
		using System.Threading;
		using System.Windows.Forms;
		using System.Management;
		using System.Runtime.InteropServices.ComTypes;
		using draleLia.iDebugEngine;

    /// <summary>
    /// Configuration lives in static fields, so the static setters can be called without an
    /// instance and still feed the instance's parse thread. The flags below tell that thread which
    /// tables changed since its last pass.
    /// </summary>
    [System.Runtime.InteropServices.Guid("2bb7550a-0c0f-45ff-8798-0ac50764e560")]
    public class EVMERIALanguageService : LanguageService 
    {
    	/// <summary>
    	/// Created lazily by GetLanguagePreferences and reused on every later call.
    	/// </summary>
    	private LanguagePreferences m_preferences;
        /// <summary>
        /// Built on the first GetScanner call; every later buffer gets this same scanner.
        /// </summary>
        private EVMERIAScanner m_scanner;
        /// <summary>
        /// Overwritten by the parse thread on every pass with the source of the focused view.
        /// </summary>
        private Microsoft.VisualStudio.Package.Source m_source;
        private EVMERIAParser m_parser; // parser

        /// <summary>
        /// Replaced by OnIdle whenever Configuration.ParseAlive is false, suspended and resumed
        /// around compiles, and aborted when ParseTimer fails.
        /// </summary>
        private static Thread parse_source;
        private static Thread listener_parser;

        /// <summary>
        /// Each flag is set by its setter and cleared by ParseTimer only after the matching table
        /// has been pushed into ParserBase for the current file's project.
        /// </summary>
        public static  bool  project_files_modified = false;
        public static  bool  sys_directory_modified = false;
        public static bool   user_directory_modified = false;
        public static bool   macros_modified = false;

				/// <summary>
				/// When true, the next Check request rebuilds the hidden scopes of the active file
				/// even if they are cached, and then the flag is cleared.
				/// </summary>
				public static bool   enter_check = false;
        private static bool keywords_modified = false;

				private static DateTime last_parse = new DateTime();

        /// <summary>
        /// Keyed by project path. A setter replaces the whole array for its key and removes the key
        /// when the cleaned list is empty.
        /// </summary>
        private static Dictionary<string, string[]> project_files = new Dictionary<string, string[]>();
        private static Dictionary<string, string[]> head_files = new Dictionary<string, string[]>();
        private static Dictionary<string, string[]> search_directories = new Dictionary<string, string[]>();
        private static Dictionary<string, string[]> user_path = new Dictionary<string, string[]>();
        private static Dictionary<string, string[]> macros = new Dictionary<string, string[]>();

				//用来判断工程是否被分析过，若没有,则分析
				public static Dictionary<string, bool> ParsedProject = new Dictionary<string, bool>();

        /// <summary>
        /// Paths of extra files that the parse thread runs through ParserBase after the active
        /// file; the list is emptied after each such batch.
        /// </summary>
        private static List<string> flexFiles = new List<string>();

        /// <summary>
        /// Chooses what a Goto request does. CODECONTEXT resolves a definition and jumps to it;
        /// SEARCHSYMBOL only selects the token in the current view, for one request.
        /// </summary>
        public enum GOTOSPAN
        {
            CODECONTEXT = 0,
            SEARCHSYMBOL
        }

				/// <summary>
				/// Changed by UpdateGotoSpan and set back to CODECONTEXT after a SEARCHSYMBOL
				/// request has been served.
				/// </summary>
				private static GOTOSPAN goto_span = GOTOSPAN.CODECONTEXT;

				/// <summary>
				/// Stays null until the first SetProjectWatchVariables call, so WatchVariables must
				/// check for null before using it.
				/// </summary>
				private static Dictionary<string, List<string>> watchVariables;
        private static string currentProject;

				/// <summary>
				/// Raised by InitializeParser when the parser type changes; the parse thread clears
				/// the m_parser caches and lowers it.
				/// </summary>
				private static bool switched = false;

				private static ParseRequest request = new ParseRequest(true);
#region new parser
				/// <summary>
				/// Each service instance owns its own EVMERIAParser; its caches are filled by the
				/// parse thread and read by ParseSource.
				/// </summary>
				public EVMERIALanguageService()
				{
					m_parser = new EVMERIAParser();
				}

				public EVMERIAParser Parser()
				{
					return m_parser;
				}
#endregion

				/// <summary>
				/// Translates the flag into ParserBase mode 1 for true and mode 0 for false.
				/// </summary>
				public static void SetParserSwitch(bool flag)
				{
					if(flag == true)
					{
						ParserBase.SetMode(1);
					}
					else
					{
						ParserBase.SetMode(0);
					}
				}

				/// <summary>
				/// Sorts the list by extension, ignoring case: .h files go to head_files, .c and
				/// .cpp files go to project_files, and any other file is dropped. For example,
				/// ["a.C", "b.h", "c.txt"] gives project_files[p] = ["a.C"] and head_files[p] =
				/// ["b.h"]. Returns 1 for a null list and 0 otherwise.
				/// </summary>
				public static int SetProjectFiles(string projectpath, List<string> sourcelist)
				{
					if(sourcelist == null)
					{
						return 1;
					}

					List<string> c_files = new List<string>();
					List<string> h_files = new List<string>();

					foreach(string s in sourcelist)
					{
						if(Path.GetExtension(s).ToLower() == ".h")
						{
							h_files.Add(s);
						}
						if(Path.GetExtension(s).ToLower() == ".c")
						{
							c_files.Add(s);
						}
						if(Path.GetExtension(s).ToLower() == ".cpp")
						{
							c_files.Add(s);
						}
					}
					// Either branch ends with the key mapped to a new array built from c_files. A
					// project with no .c or .cpp file is removed from the table.
					lock(project_files)
					{
						if(c_files.Count != 0)
						{
							if(project_files.ContainsKey(projectpath))
							{
								project_files[projectpath] = new string[c_files.Count];
							}
							else
							{
								project_files.Add(projectpath, new string[c_files.Count]);
							}
							project_files[projectpath] = c_files.ToArray();
						}
						else 
						{
							// With the key gone, ParseTimer falls back to its two-byte zero buffer
							// for this project's file list.
							project_files.Remove(projectpath);
						}
					}

					// Headers follow the same replace-or-remove rule in their own table, under
					// their own lock.
					lock(head_files)
					{
						if(h_files.Count != 0)
						{
							if(head_files.ContainsKey(projectpath))
							{
								head_files[projectpath] = new string[h_files.Count];
							}
							else
							{
								head_files.Add(projectpath, new string[h_files.Count]);
							}
							head_files[projectpath] = h_files.ToArray();
						}
						else 
						{
							head_files.Remove(projectpath);
						}
					}
					// Every project still listed in project_files is marked unparsed again, not
					// just the one passed in. This lets ParseTimer run for the current project
					// even outside Design state. A project just removed above is not reset here.
					foreach(string x in project_files.Keys)
					{
						if(ParsedProject.ContainsKey(x))
						{
							ParsedProject.Remove(x);
						}
						ParsedProject.Add(x ,false);
					}
					project_files_modified = true;
					return 0;
				}

				/// <summary>
				/// Returns the live list, so files that callers add are seen by the parse thread on
				/// its next pass.
				/// </summary>
				public static List<string> FlexFiles()
				{
					return flexFiles;
				}


				/// <summary>
				/// Removes every empty string from the caller's own list before storing it, so the
				/// caller sees the change; for example ["", "inc", ""] becomes ["inc"]. The key is
				/// then replaced, or removed if nothing is left.
				/// </summary>
				public static int SetSearchDirectories(string projectpath, List<string> directories)//direction is a list of search direction of project
				{
					while(directories.Contains(""))
					{
						directories.Remove("");
					}

					lock(search_directories)
					{
						if(directories.Count != 0)
						{
							if(search_directories.ContainsKey(projectpath))
							{
								search_directories[projectpath] = new string[directories.Count];
							}
							else
							{
								search_directories.Add(projectpath, new string[directories.Count]);
							}
							search_directories[projectpath] = directories.ToArray();
						}
						else 
						{
							search_directories.Remove(projectpath);
						}
					}

					sys_directory_modified = true;
					return 0;
				}

				/// <summary>
				/// Returns the stored list itself, or null when no table exists yet or the project
				/// has no entry.
				/// </summary>
				public static List<string> WatchVariables(string project)
				{
					if (watchVariables != null && watchVariables.ContainsKey(project))
					{
						return watchVariables[project];
					}
					else
					{
						return null;
					}
				}

				public static void SetCurrentProject(string project)
				{
					currentProject = project;
				}

				public static string CurrentProject()
				{
					return currentProject;
				}

				/// <summary>
				/// Stores the caller's list reference, replacing the empty list added for a new
				/// key. Any later change the caller makes to that list is therefore visible through
				/// WatchVariables.
				/// </summary>
				public static int SetProjectWatchVariables(string project, List<string> preWatches) 
				{
					if (watchVariables == null)
					{
						watchVariables = new Dictionary<string,List<string>>();
					}

					if (!(watchVariables.ContainsKey(project)))
					{
						watchVariables.Add(project, new List<string>());
					};

					watchVariables[project] = preWatches;

					return 0;
				}

				/// <summary>
				/// Sends the same flag to both the source class and the view filter so that both
				/// use the same formatting setting.
				/// </summary>
				public static void SetCodeFormat(bool flag)
				{
					EVMERIASource.SetCodeFormat(flag);
					EVMERIAViewFilter.SetCodeFormat(flag);
				}
				public static void SetDisplayMembers(bool flag)
				{
					Configuration.DisplayMembers = flag;
				}

				/// <summary>
				/// Same cleaning and replace-or-remove rule as SetSearchDirectories, but a null
				/// list returns 1 without changing anything.
				/// </summary>
				public static int SetUserPath(string projectpath, List<string> value)
				{
				    if(value == null)
				    {
				        return 1;
				    }
				    while(value.Contains(""))
				    {
				        value.Remove("");
				    }
				    lock(user_path)
				    {
				        if(value.Count != 0)
				        {
				            if(user_path.ContainsKey(projectpath))
				            {
				                user_path[projectpath] = new string[value.Count];
				            }
				            else
				            {
				                user_path.Add(projectpath, new string[value.Count]);
				            }
				            user_path[projectpath] = value.ToArray();
				        }
				        else 
				        {
				            user_path.Remove(projectpath);
				        }
				    }

				    user_directory_modified = true;
				    return 0;
				}

				/// <summary>
				/// Same rule as SetUserPath. Unlike the other tables, a macro change does not mark
				/// the project unparsed in ParseTimer; it only pushes the new macro buffer.
				/// </summary>
				public static int SetMacros(string projectpath, List<string> value)
				{
				    if(value == null)
				    {
				        return 1;
				    }
				    while(value.Contains(""))
				    {
				        value.Remove("");
				    }
				    lock(macros)
				    {
				        if(value.Count != 0)
				        {
				            if(macros.ContainsKey(projectpath))
				            {
				                macros[projectpath] = new string[value.Count];
				            }
				            else
				            {
				                macros.Add(projectpath, new string[value.Count]);
				            }
				            macros[projectpath] = value.ToArray();
				        }
				        else 
				        {
				            macros.Remove(projectpath);
				        }
				    }
				    macros_modified = true;
				    return 0;
				}

				/// <summary>
				/// Rebuilds the keyword set from the initial keywords each time, so user keywords
				/// from earlier calls are not kept. Each entry is trimmed and added only if not
				/// already present. For example, initial ["int"] with value [" foo ", "int", "foo"]
				/// gives ["int", "foo"].
				/// </summary>
				public static int SetUserKeywords(List<string> value)
				{
						if(value == null)
						{
								return 1;
						}

						Configuration.InitialKeywords();
						List<string> keywords = new List<string>(Configuration.Keywords);
						string s;
						foreach(string k in value)
						{
								s = k.Trim();
								if (!keywords.Contains(s))
								{
									keywords.Add(s);
								}
						}
						Configuration.SetKeywords(keywords);

						return 0;
				}

				/// <summary>
				/// Takes effect on the next Goto request only; always returns 0.
				/// </summary>
				public int UpdateGotoSpan(GOTOSPAN type)
				{
						goto_span = type;
						return 0;
				}

				/// <summary>
				/// These accessors return the live static dictionaries, so callers see later setter
				/// changes and can modify the shared tables.
				/// </summary>
				public Dictionary<string, string[]> ProjectFiles()
				{
				    return project_files;
				}

				public Dictionary<string, string[]> HeadFiles()
				{
				    return head_files;
				}

				public Dictionary<string, string[]> SearchDirectories()
				{
				    return search_directories;
				}
				public Dictionary<string, string[]> UserPath()
				{
				    return user_path;
				}

				public Dictionary<string, string[]> Macros()
				{
				    return macros;
				}

	      /// <summary>
	      /// Its DeviceType is checked by ValidateBreakpointLocation while debugging is in Run
	      /// state.
	      /// </summary>
	      private global::Configuration.DebugConfig debug_config = new global::Configuration.DebugConfig();

        /// <summary>
        /// The description and the file pattern are separated by a newline.
        /// </summary>
        public override string GetFormatFilterList()
		    {
		        return "EVMERIA File (*.c)\n*.c";
				}

        /// <summary>
        /// AutoOutlining, ParameterInformation and AutoListMembers are set before Init() on the
        /// single preferences object.
        /// </summary>
        public override LanguagePreferences GetLanguagePreferences()
    		{
					if(m_preferences == null)
					{
								m_preferences = new LanguagePreferences(this.Site, typeof(EVMERIALanguageService).GUID, this.Name);

								m_preferences.AutoOutlining = true;
								m_preferences.ParameterInformation = true;
								m_preferences.AutoListMembers = true;

								m_preferences.Init();
					}

					return m_preferences;
			}

      /// <summary>
      /// The buffer is used only on the first call; every later buffer shares the scanner built for
      /// that first one.
      /// </summary>
      public override IScanner GetScanner(IVsTextLines buffer)
		  {
		        if(m_scanner == null)
		        {
		            m_scanner = new EVMERIAScanner(buffer);
		        }

		        return m_scanner;
			}

      public override string Name
      {
        get
        {
          return "C Language";
        }
      }

			/// <summary>
			/// Acts only when the type changes: it clears ParserBase, records the new type, and
			/// raises switched so the parse thread drops the m_parser caches on its next loop.
			/// </summary>
			public static void InitializeParser(ParserBase.ParserType type)
			{
					if(type != ParserBase.Type)
					{
							ParserBase.Clear();
							ParserBase.Type = type;
							switched = true;
					}
			}

			/// <summary>
			/// LoseMemory 内存的极限读取
			/// </summary>
			private void LoseMemory()
			{
				// Reads TotalPhysicalMemory from the WMI Win32_ComputerSystem class; if there are
				// several instances, the last one wins. It then compares that total with this
				// process's working set. For example, 8 GiB total and a 2.5 GiB working set give
				// 0.3125, which is above 0.25, so ParserBase is cleared.
				string physicalInfo = "";
				ManagementClass cmos = new ManagementClass("Win32_ComputerSystem");
				ManagementObjectCollection moc = cmos.GetInstances();
				foreach (ManagementObject mo in moc)
				{
					physicalInfo = mo["TotalPhysicalMemory"].ToString();
				}
				long totalPhy = long.Parse(physicalInfo);
				double nowUsed = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 * 1.0 ;

				double percent = nowUsed / totalPhy;
				if(percent > 0.25)
				{
						ParserBase.Clear();
				}
			}
            /// <summary>
            /// Runs forever on the background thread, sleeping Configuration.ParseFrequence between
            /// passes. Retry paths sleep 1000 ms and skip that pause. Any exception ends the loop,
            /// and OnIdle then starts a new thread.
            /// </summary>
            private void ParseTimer()
            {
			  	try
          		{
			      	while (true)
				  	{
							LoseMemory();

							// Runs before any parsing so that the new parser type never sees
							// caches built by the old one.
							if(switched)
							{
									this.Parser().ClearAll();
									switched = false;

							}

		          // Parse current open source at required time.
		          if(draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Design || (null != currentProject && true == ParsedProject.ContainsKey(currentProject) && false == ParsedProject[currentProject]))
		          {
									if(Configuration.OutputRuntime)
									{
										Console.WriteLine("[ParseTimer]Begin parse : " + DateTime.Now);
									}

									// Parsing happens only in Design debug state, or when the
									// current project is known and marked unparsed. If the text
									// manager service is missing, the error is reported and the
									// pass is retried after a second.
									IVsTextManager textManager = this.GetService(typeof(SVsTextManager)) as IVsTextManager;
									if (null == textManager)
									{
										Configuration.ExceptionShoot(new Exception("GetService(typeof(SVsTextManager))失败，textManager对象为空"));
										Thread.Sleep(1000);
										continue;
									}
		            	IVsTextView textView;
		            	// The first argument of 1 asks for the view that has focus. ParseSource
		            	// passes 0 instead.
		            	textManager.GetActiveView (1, null, out textView);
		            	if (null == textView)
		            	{
		            		Thread.Sleep (1000);
		            		continue;
		            	}
		            	this.m_source = this.GetSource (textView);
		            	if (null == m_source)
		            	{
		            		Thread.Sleep (1000);
		            		continue;
		            	}

									if(Configuration.OutputRuntime)
									{
										Console.WriteLine("[ParseTimer]Parse braces begin : " + DateTime.Now);
									}

									if(Configuration.OutputRuntime)
									{
										Console.WriteLine("[ParseTimer]Parse braces end   : " + DateTime.Now);
									}

								// Only .c and .cpp files are parsed. For any other active file,
								// the pass just sleeps.
								if(Path.GetExtension(m_source.GetFilePath()).ToLower() == ".c" || Path.GetExtension(m_source.GetFilePath()).ToLower() == ".cpp")
									{
									string curproject = "";
									string filename = m_source.GetFilePath();
									// Line endings are normalized to "\n" before the text goes to
									// ParserBase. Flex files read below get the same treatment.
									string text = m_source.GetText().Replace("\r\n", "\n");//"\r\n" => "\n"
									// Picks the last project whose file array contains this exact
									// path. It stays "" when no project lists the file, and the
									// tables below then fall back to zero buffers.
									foreach(string e in ProjectFiles().Keys)
									{
											if(ProjectFiles()[e].Contains(filename))
											{
													curproject = e;
											}
									}

									if(Configuration.OutputRuntime)
									{
										Console.WriteLine("[ParseTimer]Parse parameters set begin : " + DateTime.Now);
									}

									if(EVMERIALanguageService.sys_directory_modified == true)
									{
            				// Marks the project that Parser().GetCurrentProject reports for this
            				// file as unparsed. It then sends the search directories for
            				// curproject, or a two-byte zero buffer when there are none.
            				ParsedProject[Parser().GetCurrentProject(this, filename)] = false;
										if(SearchDirectories().ContainsKey(curproject))
										{
												byte[] pathsbuf = ParserBase.ConvertStringArrayToByteArray(SearchDirectories()[curproject]);
												ParserBase.SetSysPathFromBuf(pathsbuf, pathsbuf.Length);
										}
										else
										{
												byte[] pathsbuf = new byte[2] {0x00, 0x00};
												ParserBase.SetSysPathFromBuf(pathsbuf, pathsbuf.Length);
										}

										EVMERIALanguageService.sys_directory_modified = false;
									}

									if(EVMERIALanguageService.user_directory_modified == true)
									{
                  	// User include paths follow the same rule: reset the parsed mark, then push
                  	// the project's paths or the zero buffer.
                  	ParsedProject[Parser().GetCurrentProject(this, filename)] = false;
										if(UserPath().ContainsKey(curproject))
										{
												byte[] usersbuf = ParserBase.ConvertStringArrayToByteArray(UserPath()[curproject]);
												ParserBase.SetUserPathFromBuf(usersbuf, usersbuf.Length);
										}
										else
										{
												byte[] usersbuf = new byte[2] {0x00, 0x00};
												ParserBase.SetUserPathFromBuf(usersbuf, usersbuf.Length);
										}

										EVMERIALanguageService.user_directory_modified = false;
									}

									if(EVMERIALanguageService.project_files_modified == true)
									{
											// The project's source file list is pushed the same
											// way, so ParserBase knows which files belong to the
											// project.
											ParsedProject[Parser().GetCurrentProject(this, filename)] = false;
											if(ProjectFiles().ContainsKey(curproject))
            				{
                						byte[] filesbuf = ParserBase.ConvertStringArrayToByteArray(ProjectFiles()[curproject]);

                						ParserBase.SetProjectFilesFromBuf(filesbuf, filesbuf.Length);
            				}
            				else
            				{
                						byte[] filesbuf = new byte[2] {0x00, 0x00};
                						ParserBase.SetProjectFilesFromBuf(filesbuf, filesbuf.Length);
            				}

            				EVMERIALanguageService.project_files_modified = false;
									}

									if(EVMERIALanguageService.macros_modified == true)
									{
											// Predefined macros are pushed without touching
											// ParsedProject.
											if(Macros().ContainsKey(curproject))
        							{
            						byte[] macrosbuf = ParserBase.ConvertStringArrayToByteArray(Macros()[curproject]);
            						ParserBase.SetPreMarcoFromBuf(macrosbuf, macrosbuf.Length);
        							}
        							else
        							{
            						byte[] macrosbuf = new byte[2] {0x00, 0x00};
            						ParserBase.SetPreMarcoFromBuf(macrosbuf, macrosbuf.Length);
        							}

        							EVMERIALanguageService.macros_modified = false;
									}

									if(Configuration.OutputRuntime)
									{
										Console.WriteLine("[ParseTimer]Parse parameters set end   : " + DateTime.Now);
									}

									// Waits until no compile is running before the text is handed
									// to ParserBase.
									WaitForCompile();

									if(Configuration.OutputRuntime)
									{
										Console.WriteLine("[ParseTimer]Parse source begin : " + DateTime.Now);
									}

									// The file name and text must be set before ParseAll, because
									// ParseAll works on whatever was set last.
									ParserBase.SetFilename(filename);
									ParserBase.SetText(text);
									ParserBase.ParseAll();

									if(Configuration.OutputRuntime)
									{
										Console.WriteLine("[ParseTimer]Parse source end   : " + DateTime.Now);
									}

									// The active file has just been parsed, so it is removed here
									// and not parsed again in the flex batch below.
									if(flexFiles.Contains(filename))
									{
											flexFiles.Remove(filename);
									}

									if(Configuration.OutputRuntime)
									{
											Console.WriteLine("[ParseTimer]Parse method begin : " + DateTime.Now);
									}

									// The EVMERIAParser passes run after ParseAll: methods, then
									// global declarations, then local declarations, then
									// PreParseAll for the file's project. Member lists and method
									// tips read these caches later.
									m_parser.ParseMethod(filename);

									if(Configuration.OutputRuntime)
									{
											Console.WriteLine("[ParseTimer]Parse method end   : " + DateTime.Now);
									}

									if(Configuration.OutputRuntime)
									{
											Console.WriteLine("[ParseTimer]Parse global declarations begin : " + DateTime.Now);
									}

									m_parser.ParseGlobalDeclarations(textView, m_source);

									if(Configuration.OutputRuntime)
									{
											Console.WriteLine("[ParseTimer]Parse global declarations end   : " + DateTime.Now);
									}

									if(Configuration.OutputRuntime)
									{
											Console.WriteLine("[ParseTimer]Parse local declarations begin : " + DateTime.Now);
									}

									m_parser.ParseLocalDeclarations(textView, m_source);

									if(Configuration.OutputRuntime)
									{
											Console.WriteLine("[ParseTimer]Parse local declarations end   : " + DateTime.Now);
									}

									if(Configuration.OutputRuntime)
									{
											Console.WriteLine("[ParseTimer]Parse preparseall begin : " + DateTime.Now);
									}

									Parser().PreParseAll(this, filename);

									if(Configuration.OutputRuntime)
									{
											Console.WriteLine("[ParseTimer]Parse preparseall end   : " + DateTime.Now);
									}

									// Each queued file waits for any compile, then uses the open
									// editor buffer's text if there is one. Otherwise it reads the
									// file from disk with code page 936. The whole queue is
									// cleared afterwards.
									if(flexFiles.Count > 0)
									{
										foreach(string file in flexFiles)
										{
											// Opening the file is not allowed while compiling
											WaitForCompile();

											Microsoft.VisualStudio.Package.Source src = this.GetSource(file);

											string tmptext = "";
											ParserBase.SetFilename(file);

											if(null != src)
											{
												tmptext = src.GetText().Replace("\r\n", "\n");
											}
											else
											{
												tmptext = File.ReadAllText(file, System.Text.Encoding.GetEncoding(936)).Replace("\r\n", "\n");//GB2312=>gb2312
											}
											ParserBase.SetText(tmptext);
											ParserBase.ParseAll();
										}
										flexFiles.Clear();
									}

									// Setting ParseAlive here keeps OnIdle from starting a second
									// thread.
									Configuration.ParseAlive = true;

									if(Configuration.OutputRuntime)
									{
										Console.WriteLine("[ParseTimer]End parse   : " + DateTime.Now);
									}
								}
              }

              //sleep for parse timer
              Thread.Sleep(Configuration.ParseFrequence);
          }
          }
			  catch(Exception e)
			  {
			  	// ParseAlive is set to false so the next OnIdle call starts a fresh parse thread.
			  	// An error from Abort is ignored so that the original exception is still reported.
			  	Configuration.ParseAlive = false;
					try
					{
			  		parse_source.Abort();
					}
					catch(Exception)
					{
					}

					Console.WriteLine();
			  	Configuration.ExceptionShoot(e);
        }
      }

      // Parse the current view source at requested time.
      public override AuthoringScope ParseSource(ParseRequest req)
    	{
			if(Configuration.OutputRuntime)
			{
				object[] objs = new object[] {"[ParseSource]Begin ", req.Reason.ToString(), " : ", DateTime.Now};
				Console.WriteLine(string.Concat(objs));
			}

      		// The same scope object is returned on every path, including early returns and caught
      		// exceptions. Each request reason fills only the parts of it that it uses.
      		HAuthoringScope ret = new HAuthoringScope();
      		try
      	{
		  		// Check requests feed hidden regions for outlining, using the active view whether
		  		// or not it has focus.
		  		if(req.Reason == ParseReason.Check)
		  		{
							IVsTextManager textManager = this.GetService(typeof(SVsTextManager)) as IVsTextManager;
							IVsTextView textView;
							textManager.GetActiveView (0, null, out textView);
							Microsoft.VisualStudio.Package.Source src = GetSource (textView);
							if (null == src)
							{    
									return ret;
							}

							src.GetText ();

		    		string filename = src.GetFilePath ();

						// Hidden scopes are rebuilt only when none are cached for this file or
						// when enter_check forces a rebuild.
						if (!m_parser.HiddenScope.ContainsKey (filename) ||
								enter_check)
						{
							if(Configuration.OutputRuntime)
							{
								Console.WriteLine("[ParseSource] Parse braces in ParseReson.Check begin : " + DateTime.Now);
							}

							m_parser.ParseHiddenScope(textView, src);

							if(Configuration.OutputRuntime)
							{
								Console.WriteLine("[ParseSource] Parse braces in ParseReson.Check end   : " + DateTime.Now);
							}

							enter_check = false;
						}

						if(req.Sink != null)
						{
							if(m_parser.HiddenScope[filename].Count != 0)
							{
								// Each region runs from the end of the pair's first span to the
								// start of its second span, so the text between them collapses.
								// For example, a first span ending at (3,10) and a second span
								// starting at (7,0) hide (3,10)-(7,0).
								for (int i = 0; i < m_parser.HiddenScope[filename].Count; ++i)
								{
									TextSpan span = new TextSpan();
									span.iStartLine = m_parser.HiddenScope[filename][i][0].iEndLine;
									span.iStartIndex = m_parser.HiddenScope[filename][i][0].iEndIndex;
									span.iEndLine = m_parser.HiddenScope[filename][i][1].iStartLine;
									span.iEndIndex = m_parser.HiddenScope[filename][i][1].iStartIndex;
									req.Sink.ProcessHiddenRegions = true;
									req.Sink.AddHiddenRegion(span);
								}
							}
						}
						}
						else if(req.Reason == ParseReason.HighlightBraces)
						{
            				// Brace pairs come from the cache filled by the parser. Files with no
            				// cached pairs get no highlight.
            				Microsoft.VisualStudio.Package.Source src = GetSource (req.View);
            				if (null == src)
							{
									return ret;
            				}

                    		if(!m_parser.HighlightBraces.ContainsKey(src.GetFilePath()))
							{
									return ret;
                    		}

							// The cached pairs are copied into an array, so the loop works on a
							// snapshot of the cache.
							TextSpan[][] tt = new TextSpan[m_parser.HighlightBraces[src.GetFilePath()].Count][];
                    		m_parser.HighlightBraces[src.GetFilePath()].CopyTo(tt);

		            		List<TextSpan[]> icons = tt.ToList<TextSpan[]>();

		            		foreach(TextSpan[] pairs in icons)
		            		{
		              			string charAfter = "";
			  					string charBefore = "";
		            
								// charAfter is the character after the caret and charBefore the character
								// before it; each stays empty at the line's end or start.
								if(req.Col < src.GetLineLength(req.Line))
								{
										charAfter = src.GetText(req.Line, req.Col, req.Line, req.Col + 1);
								}
								if(req.Col > 0)
								{
										charBefore = src.GetText(req.Line, req.Col - 1, req.Line, req.Col);
								}

                    			//match braces
			  		  			if(("{([").Contains(charBefore) && pairs[0].iStartLine == req.Line && pairs[0].iStartIndex + 1 == req.Col ||
									("{([").Contains(charAfter) && pairs[0].iStartLine == req.Line && pairs[0].iStartIndex == req.Col ||
									("})]").Contains(charBefore) && pairs[1].iStartLine == req.Line && pairs[1].iStartIndex + 1 == req.Col ||
									("})]").Contains(charAfter) && pairs[1].iStartLine == req.Line && pairs[1].iStartIndex == req.Col)

                    			{
									// A pair is highlighted when the caret sits just after or on
									// its opening bracket, or just after or on its closing
									// bracket. For example, "{" at column 4 with the caret at
									// column 5 matches through charBefore. An empty charBefore or
									// charAfter also passes the bracket test, because every string
									// contains the empty string, so only the position test decides
									// at the start or end of a line.
									req.View.HighlightMatchingBrace(0u, 2u, pairs);
                    			}
		            		}
						}

						// Member lists are offered only in Design debug state and outside comments
						// and strings. Global and local declarations are joined and sorted; if
						// either list is null, no declarations are set.
						if(draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Design && req.Reason == ParseReason.DisplayMemberList && req.TokenInfo.Type != TokenType.Comment && req.TokenInfo.Type != TokenType.String)	
						{
							List<HDeclaration> gls = m_parser.GlobalDeclarations(req.FileName);
							List<HDeclaration> lls = m_parser.LocalDeclarations(req.FileName);
							if(gls == null || lls == null)
							{
                return ret;
              }

              List<HDeclaration> sec = gls.Concat(lls).ToList();
		        		sec.Sort();
		        		ret.SetDeclarations(sec);//from m_parser.hdeclarations
						}
						else if(req.Reason == ParseReason.MemberSelect && req.TokenInfo.Type != TokenType.Comment && req.TokenInfo.Type != TokenType.String && draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Design)
						{
						IVsTextManager textManager = this.GetService(typeof(SVsTextManager)) as IVsTextManager;
		    		IVsTextView textView;
		    		textManager.GetActiveView(0, null, out textView);
          Microsoft.VisualStudio.Package.Source src = this.GetSource (textView);
          if (null != src)
		    		{
						// The Parser32 parser gets the whole buffer and the caret as 1-based line
						// and column.
						if(ParserBase.Type == ParserBase.ParserType.Parser32)
						{
						    string text = src.GetText();
						    List<HDeclaration> members;    
							  m_parser.ParseMembers (text, src.GetFilePath(), req.Line + 1, req.Col + 1, out members);

						    ret.SetDeclarations (members);
						}
						else
						{
						    if(!m_parser.Braces.ContainsKey(src.GetFilePath()))
						    {
								return ret;
						    }

						    List<TextSpan[]> tt = m_parser.Braces[src.GetFilePath()];

						    int start_line = 0;
						    int start_col = 0;
						    
						    foreach(TextSpan[] pairs in tt)
						    {
								TextSpan span = new TextSpan();
								span.iStartLine = pairs[0].iStartLine;
								span.iStartIndex = pairs[0].iStartIndex;
								span.iEndLine = pairs[1].iEndLine;
								span.iEndIndex = pairs[1].iEndIndex;
								if(Microsoft.VisualStudio.Package.TextSpanHelper.ContainsExclusive(span, req.Line, req.Col))
								{
									start_line = span.iStartLine;
									start_col = span.iStartIndex;
									break;
								}
						    }

						    string text = src.GetText (req.Line, 0, req.Line, req.Col);
						    List<HDeclaration> members;
		  					m_parser.ParseMembers (text, src.GetFilePath(), start_line + 1, start_col + 1, out members);

						    ret.SetDeclarations (members);
								}
		    			}

						}
          else if(req.Reason == ParseReason.CodeSpan)
          {
            if(req.View != null)
            {
							//only one SymInfo
							ParserBase.SymInfo[] symInfo = new ParserBase.SymInfo[1];

							// Code definition lookup takes the token text from its start index
							// through its inclusive end index. On a line containing "#undef",
							// column 1 is passed instead of the token's column.
							string strline = "";
							string symbol = "";
							int res = 0;

							IVsTextLines buffer;
							req.View.GetBuffer (out buffer);

							req.View.GetTextStream (req.Line, req.TokenInfo.StartIndex, req.Line, req.TokenInfo.EndIndex + 1, out symbol);

							if(null != buffer)
							{
									int length;
									buffer.GetLengthOfLine(req.Line, out length);
									buffer.GetLineText(req.Line, 0, req.Line, length, out strline);
							}

							if (!strline.Contains("#undef"))
							{
								ParserBase.GetSymDef(
									req.FileName,			// path
									symbol,					// Name, include endl
									req.Line + 1,			// row
									req.TokenInfo.StartIndex + 1,	// col
									ref res,
									ref symInfo[0]			// Files
									);
							}
							else
							{
								ParserBase.GetSymDef(
									req.FileName,			// path
									symbol,					// Name, include endl
									req.Line + 1,			// row
									1,    				// col
									ref res,
									ref symInfo[0]			// Files
									);
							}

            // A nonzero res means a definition was found. Its 1-based row and column are turned
            // back into 0-based values, and the window's context is cleared before the new one is
            // set. When nothing is found, the window is just cleared.
            if (res != 0)
            {
              EVMERIACodeDefViewContext cdvContext = new EVMERIACodeDefViewContext(symInfo[0].Pos.Col - 1, symInfo[0].Pos.Row - 1, EVMERIAParser.GetStr(symInfo[0].Pos.FileSID), symbol);
              IVsCodeDefView cdv = this.GetService(typeof(SVsCodeDefView)) as IVsCodeDefView;
              if(cdv != null)
              {
                cdv.SetContext(null);
                cdv.SetContext(cdvContext);
              }
            }
            else
            {
              IVsCodeDefView cdv = this.GetService(typeof(SVsCodeDefView)) as IVsCodeDefView;
              if(cdv != null)
              cdv.SetContext(null);
            }
            }
          }
					else if(req.Reason == ParseReason.MethodTip)
					{
						Microsoft.VisualStudio.Package.Source src = GetSource(req.View);
						if(src == null)
						{
								return ret;
						}
						string line = src.GetLine (req.Line);
						Stack<int> unfinished_brace = new Stack<int> ();
						int stop_col = 0;
						int map_col = 0;
						int res = 0;
						int res_cnt = 0;
						int abs_pos = 0;

						abs_pos = src.GetPositionOfLineIndex (req.Line, 0);
						map_col = src.GetPositionOfLineIndex (req.Line, req.Col) - abs_pos;
						for (int i = 0; i < line.Length; ++i)
						{
								if (i >= map_col)
								{
										stop_col = i;
										break;
								}
								if (line[i].Equals ('('))
								{
										unfinished_brace.Push (i);
								}
								else if (line[i].Equals (')'))
								{
										if (unfinished_brace.Count > 0)
										{
												unfinished_brace.Pop ();
										}
								}
								else if (line[i].Equals ('/') && i + 1 < line.Length)
								{
										if (line[i + 1].Equals ('*'))
										{
												i += line.Substring(i + 2).IndexOf ("*/") + 2 - 1;
										}
								}
						}
						
						TokenInfo token_info = null;
						res = 0;
						res_cnt = 0;
						int open_brace = 0;
						// open_brace is the innermost '(' still open before the caret, or 0 when
						// none is. For example, in "f(a, g(b), " the stack holds only 1 at the
						// end.
						if (unfinished_brace.Count > 0)
						{
								open_brace = unfinished_brace.Pop ();
						}
						// Walks left from the column of that '(' until it reaches an identifier
						// token, which is taken as the called function's name. For example, in
						// "foo (x" it checks column 4 ('(') and then column 3, which is inside
						// "foo".
						src.GetLineIndexOfPosition (open_brace + abs_pos, out res, out res_cnt);
						int tmp_int1 = 0;
						while (res_cnt > 0 || null == token_info)
						{
							token_info = GetSource (req.FileName).GetTokenInfo (req.Line, res_cnt);
							if (token_info.Type == TokenType.Identifier)
							{
									break;
							}
							res_cnt--;
						}

						string text = "";
						req.View.GetTextStream (req.Line, token_info.StartIndex, req.Line, token_info.EndIndex + 1, out text);

								// This span covers the function name and is used for every sink
								// call below.
								TextSpan span_tmp = new TextSpan ();
								span_tmp.iEndLine = req.Line;
								span_tmp.iStartLine = req.Line;
								span_tmp.iEndIndex = token_info.EndIndex;
								span_tmp.iStartIndex = token_info.StartIndex;

								tmp_int1 = 0;
								for (int i = open_brace + 1; i < line.Length; ++i)
								{
										res = 0;
										res_cnt = 0;
										src.GetLineIndexOfPosition (i + abs_pos, out res, out res_cnt);
										if (res_cnt >= req.Col)
										{
												break;
										}
										if (line[i].Equals (','))
										{
												tmp_int1++;
										}
										else if (line[i].Equals ('('))
										{
												i += line.Substring(i).IndexOf (')');
										}
										else if (line[i].Equals ('/') && line[i + 1].Equals ('*'))
										{
												if (line.Substring(i).IndexOf ("*/") < 0)
												{
														break;
												}
												i += line.Substring(i).IndexOf ("*/");
										}
										else if (line[i].Equals ('/') && line[i + 1].Equals ('/'))
										{
												break;
										}
								}

								// A ')' at stop_col tells the sink that the parameter list has
								// closed.
								if (line[stop_col].Equals (')'))
								{
										req.Sink.EndParameters (span_tmp);
								}

						// Method tips need a method table for the requested file and a project
						// that contains it; otherwise the empty scope is returned.
						if (m_parser.Methods(req.FileName) == null)
						{
								return ret;
						}

						string curproject = "";

						curproject = m_parser.GetCurrentProject(this, req.FileName);

						if(curproject == "")
						{
								return ret;
						}

            				// Every source file of the project is searched for methods whose name
            				// equals the identifier. Each match is added to the scope, and the
            				// sink is moved forward once for each comma counted.
            				foreach(string h_file in ProjectFiles()[curproject])
            				{
								if(m_parser.Methods(h_file) == null)
								{
									continue;
								}

								foreach(List<Method> list_member in m_parser.Methods(h_file).Values)
								{
									foreach(Method member in list_member)
									{
									if (member.Name == text)
									{
										Method method = new Method();
										// Parser32 names are built as "type name" with a space.
										// The other parser's type and name are concatenated
										// directly.
										if (ParserBase.Type == ParserBase.ParserType.Parser32)
										{
											method.Name = member.Type + " " + member.Name;
										}
										else
										{
											method.Name = member.Type + member.Name;
										}
										method.Type = "";
										method.Parameters = member.Parameters;
										method.Description = "";
										method.DropDownDisplay = "";
										method.span = member.span;
										ret.SetMethod (method);
										if (tmp_int1 == 0)
										{
												req.Sink.StartName (span_tmp, text);
												req.Sink.StartParameters (span_tmp);
										}
										else
										{
												req.Sink.StartName (span_tmp, text);
												req.Sink.StartParameters (span_tmp);
												for (int i = 0; i < tmp_int1; ++i)
												{
														req.Sink.NextParameter (span_tmp);
												}
										}
									}
									}
								}
            				}
 			        }
					else if(req.Reason == ParseReason.QuickInfo)
					{
							// Quick info is given only for identifier tokens. A token whose start
							// and end index are equal gets a span one column wide. The tip text
							// comes from ParseVariable, searched over the project's source list.
							TokenInfo tmptokeninfo = GetSource(req.View).GetTokenInfo (req.Line, req.Col);
							string type = "";
							if(tmptokeninfo.Type == TokenType.Identifier)
							{
									req.View.GetTextStream(req.Line, tmptokeninfo.StartIndex, req.Line, tmptokeninfo.EndIndex + 1, out type);
								        TextSpan span = new TextSpan();
								        span.iStartIndex = tmptokeninfo.StartIndex;
								        span.iEndIndex = tmptokeninfo.EndIndex;
								        span.iEndLine = span.iStartLine = req.Line;
								        if(span.iEndIndex == span.iStartIndex)
								        {
								            span.iEndIndex = span.iEndIndex + 1;
								        }

						string curproject = "";

						curproject = m_parser.GetCurrentProject(this, req.FileName);

						if(curproject == "")
						{
								return ret;
						}

	        				ret.SetTipInfo(m_parser.ParseVariable(this, type, req.Line, tmptokeninfo.StartIndex, req.FileName, ProjectFiles()[curproject]),span);
		        }
					}
					//add goto
					else if(req.Reason == ParseReason.Goto)
					{
					    // Goto needs the DTE service to open the target file; without it, nothing
					    // is set.
					    EnvDTE.DTE dte = this.GetService(typeof(SDTE)) as EnvDTE.DTE;
					    if(null == dte)
					    {
					    		return ret;
					    }

					    if (goto_span == GOTOSPAN.CODECONTEXT)
					    {
					    		int row, col;
					    		req.View.GetCaretPos (out row, out col);

					        // If the caret is not on an identifier, the token one column to the
					        // right is tried, which covers a caret placed just before a name.
					        int col_tmp = col;
					        TokenInfo tmptokeninfo = GetSource(req.FileName).GetTokenInfo(row, col);
					        if(tmptokeninfo.Type != TokenType.Identifier)
					        {
					            tmptokeninfo = GetSource(req.FileName).GetTokenInfo(row, col + 1);
					        }
					        string type = "";
					        req.View.GetTextStream(req.Line, tmptokeninfo.StartIndex, req.Line, tmptokeninfo.EndIndex + 1, out type);
					        //for macros jump begin

							m_parser.ParseGoTo(req.FileName, type, req.Line, tmptokeninfo.StartIndex, row, col_tmp, this);
					        // ParseGoTo stores its result inside m_parser, and GetGotoFile and
					        // GetGotoSpan read it back. The file is opened before its line is
					        // read.
					        dte.ItemOperations.OpenFile(m_parser.GetGotoFile (), "");

					        string mtstr = this.GetSource(m_parser.GetGotoFile()).GetLine(m_parser.GetGotoSpan().iStartLine);
					        TextSpan spanTmp = new TextSpan();
					        // On an "#undef" line that the parser found, the columns are shifted
					        // by the symbol's position in that line before the jump target is set.
					        if(mtstr.Contains("#undef") && m_parser.GotoFind())
					        {
								spanTmp.iStartIndex = mtstr.IndexOf(type) + m_parser.GetGotoSpan().iStartIndex;
								spanTmp.iEndIndex = mtstr.IndexOf(type) + m_parser.GetGotoSpan().iEndIndex;
								spanTmp.iStartLine = spanTmp.iEndLine = m_parser.GetGotoSpan().iStartLine;
								ret.SetGoTo(m_parser.GetGotoFile(), spanTmp);
					        }
					        else
							{
								ret.SetGoTo(m_parser.GetGotoFile(), m_parser.GetGotoSpan());
						    }
						    //for macros jump end
					    }
						//FIND ALL REFERENCE
					    else if (goto_span == GOTOSPAN.SEARCHSYMBOL)
					    {
					    		// This mode only moves the caret, centers and selects the token in
					    		// the current view, and gives it focus. It sets no goto data and
					    		// switches back to CODECONTEXT, so it applies to one request.
					    		if(null == req.FileName)
					    		{
					    				return ret;
					    		}

					    		IVsTextLines buffer;
					    		req.View.GetBuffer (out buffer);

					    		req.View.SetCaretPos (req.Line, req.Col);
					    		req.View.CenterLines (req.Line, 1);
					    		req.View.SetSelection (req.Line, req.TokenInfo.StartIndex, req.Line, req.TokenInfo.EndIndex);

					            	req.View.SendExplicitFocus ();

					    goto_span = GOTOSPAN.CODECONTEXT;
					    }

					}
      	}
      	catch(Exception e)
      	{
					Configuration.ExceptionShoot(e);
      	}

        if(Configuration.OutputRuntime)
        {
           object[] objs = new object[] {"[ParseSource]End   ", req.Reason.ToString(), " : ", DateTime.Now};
           Console.WriteLine(string.Concat(objs));
         }
         return ret;
    }

   public override Microsoft.VisualStudio.Package.Source CreateSource(IVsTextLines buffer)
    {
        int iLength;
        buffer.GetSize(out iLength);
    	// Each buffer gets an EVMERIASource with the colorizer for that buffer.
    	Microsoft.VisualStudio.Package.Source src = new EVMERIASource(this, buffer, this.GetColorizer(buffer));
        return src;
    }

    //该函数会间歇调用
    public override void OnIdle(bool periodic)
    {
        // Resets the active source's LastParseTime once it reaches int.MaxValue >> 12, which is
        // 524287.
        Microsoft.VisualStudio.Package.Source src = this.GetSource (this.LastActiveTextView);
        if (src != null && src.LastParseTime >= int.MaxValue >> 12)
        {
            src.LastParseTime = 0;
        }

        // Starts a new parse thread whenever none is marked alive. This is how the loop restarts
        // after ParseTimer fails.
        if(Configuration.ParseAlive == false)
        {
            ThreadStart d = new ThreadStart(this.ParseTimer);
            parse_source = new Thread(d);
            parse_source.Start();

            Configuration.ParseAlive = true;
        }
    // While Configuration.CompileOption.Compiling is true the parse thread is suspended, unless it
    // is already suspended or suspending. It is resumed once compiling ends.
    if (parse_source.IsAlive)
    {
        if (global::Configuration.CompileOption.Compiling)
        {
            if (parse_source.ThreadState != System.Threading.ThreadState.Suspended
                &&
                parse_source.ThreadState != System.Threading.ThreadState.SuspendRequested
                )
            {
                parse_source.Suspend();
            }
        }
        else
        {
            if (parse_source.ThreadState == System.Threading.ThreadState.Suspended)
            {
                parse_source.Resume();
            }
        }
    }
        base.OnIdle(periodic);
    }

    /// <summary>
    /// Polls every 10 ms and returns as soon as no compile is running.
    /// </summary>
    public static void WaitForCompile()
    {
        while (global::Configuration.CompileOption.Compiling)
            System.Threading.Thread.Sleep(10);
    }

    public override void Initialize()
    {
        base.Initialize();
				// The keywords are loaded only when the list is empty, so keywords already set
				// through SetUserKeywords are kept.
				if(Configuration.Keywords.Count == 0)
				{
					Configuration.InitialKeywords();
				}
    }

		/// <summary>
		/// Holds the most recently created view filter; each new view replaces it.
		/// </summary>
		EVMERIAViewFilter filter;
    public override Microsoft.VisualStudio.Package.ViewFilter CreateViewFilter(Microsoft.VisualStudio.Package.CodeWindowManager mgr, IVsTextView newView)
    {
    		filter = new EVMERIAViewFilter(mgr, newView);
				filter.SetService (this.Site);
			return filter;
    }
    public EVMERIAViewFilter GetViewFilter()
		{
				return filter;
		}

    /// <summary>
    /// Returns 1 for a line that is all whitespace, or whose tokens from col to the end are all
    /// comments, unknown or whitespace. A col at or past the line's end also counts as such a line.
    /// While debugging is in Run state it also returns 1 for device types 1537 and 1538.
    /// </summary>
    public override int ValidateBreakpointLocation(IVsTextBuffer buffer, int line, int col, TextSpan[] pCodeSpan)
    {
    try
		{
        Microsoft.VisualStudio.Package.Source src = this.GetSource ((IVsTextLines)buffer);
    	bool isSpaceLine = true;
    	bool isCommentLine = true;
    	if(null != buffer && null != src)
    	{
				string szLine = src.GetLine (line);
				for (int i = 0; i < szLine.Length; ++i)
				{
					if (!Char.IsWhiteSpace (szLine[i]))
					{
						isSpaceLine = false;
					}
				}
				TokenInfo tokenInfo = null;
		while(src != null && col < szLine.Length)
        {
						tokenInfo = src.GetTokenInfo (line, col);
						if (tokenInfo.Type != TokenType.Comment &&
								tokenInfo.Type != TokenType.Unknown &&
								tokenInfo.Type != TokenType.WhiteSpace)
						{
							isCommentLine = false;
						}
          	// The scan leaves col at the line length. For example, "  x = 1;" with col 2 ends with
          	// col 8, so the accepted span is (line,0)-(line,8).
          	col ++;
        }
     		if(isCommentLine || isSpaceLine)
     		return 1;
    	if(draleLia.iDebugEngine.Utils.Instance.DebugState == VsDebugState.Run)
    	{
				if(this.debug_config.DeviceType == 1537 || this.debug_config.DeviceType == 1538)
				{
					return 1;
				}
			}
		}

    // The span is filled and 0 is returned both for accepted lines and when buffer or src is null.
    if (pCodeSpan != null)
    {
        pCodeSpan[0].iEndIndex = col;
        pCodeSpan[0].iStartIndex = 0;
        pCodeSpan[0].iEndLine = pCodeSpan[0].iStartLine = line;
        }

				return 0;
			}

			catch(Exception e)
			{
				// After reporting the exception, it still returns 0, with a span ending at
				// whatever col was reached when the exception was thrown.
				Configuration.ExceptionShoot(e);
        if (pCodeSpan != null)
        {
            pCodeSpan[0].iEndIndex = col;
            pCodeSpan[0].iStartIndex = 0;
            pCodeSpan[0].iEndLine = pCodeSpan[0].iStartLine = line;
        }

				return 0;
			}

    }
#region add new DropDownBar
    public override Microsoft.VisualStudio.Package.TypeAndMemberDropdownBars CreateDropDownHelper(IVsTextView forView)
    {
      return new DropDownBars(this);
    }
#endregion

    /// <summary>
    /// Holds the answers that ParseSource collects for one request and hands them back through the
    /// AuthoringScope overrides. Any part that was never set keeps its default.
    /// </summary>
    public class HAuthoringScope : Microsoft.VisualStudio.Package.AuthoringScope
    {
    	private HDeclarations declarations;
    	private Methods methods;
    	string gotoFile;
    	TextSpan gotoSpan;
    	TextSpan tipSpan;
    	string tipType;

    	public HAuthoringScope()
    	{
      	declarations = new HDeclarations();
      	methods = new Methods();
    	}

      	/// <summary>
      	/// Returns the tip set by SetTipInfo, or null text and an empty span if none was set.
      	/// </summary>
      	public override string GetDataTipText(int line, int col, out TextSpan span)
        {
        	span = tipSpan;
        	return tipType;
        }

      	public override Microsoft.VisualStudio.Package.Declarations GetDeclarations(IVsTextView view, int line, int col, TokenInfo info, ParseReason reason)
        {
        	return declarations;
        }

      	public override Microsoft.VisualStudio.Package.Methods GetMethods(int line, int col, string name)
        {
        	return methods;
        }

      	/// <summary>
      	/// Only GotoDefn returns the stored file and span. Every other command gets null and an
      	/// empty span.
      	/// </summary>
      	public override string Goto(VSConstants.VSStd97CmdID cmd, IVsTextView textView, int line, int col, out TextSpan span)
       {
			span = new TextSpan();
			switch(cmd)
			{
				case VSConstants.VSStd97CmdID.GotoDefn:
				{
					span = gotoSpan;
					return gotoFile;
				}
			}
			return null;
		}

		/// <summary>
		/// Replaces the declaration list. SetMethod, by contrast, appends, so several matching
		/// methods build up for one method tip.
		/// </summary>
		public void SetDeclarations(List<HDeclaration> decs)
		{
			this.declarations = new HDeclarations(decs);
		}

		public void SetGoTo(string file, TextSpan span)
		{
			this.gotoFile = file;
			this.gotoSpan = span;
		}

		public void SetTipInfo(string tipType, TextSpan tipSpan)
		{
			this.tipSpan = tipSpan;
			this.tipType = tipType;
		}

		public void SetMethod(Method med)
		{
			methods.AddMethod (med);
		}	
    };

      /// <summary>
      /// Keeps a list of expression strings that the count and index accessors read.
      /// InitialExpressions must be called first, because the list is null until then.
      /// </summary>
      internal class AutoAuthoringSink : Microsoft.VisualStudio.Package.AuthoringSink
      {
        private List<string> expressions;

        public AutoAuthoringSink(ParseReason reason, int line, int col, int maxErrors)
          : base(reason, line, col, maxErrors)
        {
        }

        public int InitialExpressions(List<string> exps)
        {
          expressions = exps;
          return 0;
        }

        public int GetAutoExpressionCount(out int count)
        {
          count = expressions.Count;
          return 0;
        }

        public string GetAutoExpression(int index)
        {
          return expressions[index];
        }

        /// <summary>
        /// Passes each reported expression span straight to the base sink; the expression list is
        /// not touched.
        /// </summary>
        public override void AutoExpression(TextSpan expr)
        {
          base.AutoExpression(expr);
        }
      };
  }
}
