/*
 * Converts a project file into an MSBuild-style XML project with the extension .hrccproj. The two
 * path buttons fill SourceText and target_dir. The convert button then picks a reader by the
 * source extension: ReadKeilFile for .uvproj, ReadIDE3File for anything else. Each reader returns
 * a ProjectItem whose option dictionaries and file groups WriteProjectFile serialises through
 * WriteCompileOptions and WriteFilesNoCopy. The convert handler sets add_initram before writing
 * because WriteFilesNoCopy reads it, and it reads startup_converted, set by ReadKeilFile, for its
 * message. Reading a .uvproj can rename and replace a startup assembly file on disk.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Runtime.InteropServices;
using System.Text;

namespace ProjectTranslate
{
	public partial class ConvertForm : System.Windows.Forms.Form
	{
		public ConvertForm()
		{			
			InitializeComponent();
		}
		#region Dll
		/// <summary>
		/// Win32 INI lookup. It copies the value of key in section of filePath into retVal, writing
		/// at most size characters including the terminator, or copies def when the key is absent.
		/// It returns the number of characters copied.
		/// </summary>
		[DllImport("kernel32",EntryPoint="GetPrivateProfileString")] 
		private static extern int GetPrivateProfileString(string section,string key, string def, StringBuilder retVal,int size,string filePath); 
		#endregion
		#region 字段				
		/// <summary>
		/// Folder the open dialog starts in. It is updated to the directory of each chosen source
		/// file and reused as the starting folder of the folder browser.
		/// </summary>
		private string current_dir = "";
		/// <summary>
		/// Folder the converted project is written to. It starts empty, so with a source path typed
		/// by hand before any dialog is used, Path.Combine yields a bare file name, resolved
		/// against the process's current directory.
		/// </summary>
		private string target_dir = "";
		/// <summary>
		/// INI file whose section "startup" maps chip names to replacement startup file names; when
		/// the file is absent no startup replacement is tried.
		/// </summary>
		private string startup_ini = Path.Combine(Application.StartupPath, "startup.ini");
		/// <summary>
		/// Folder holding the replacement startup files named in startup_ini.
		/// </summary>
		private string startup_dir = Path.Combine(Application.StartupPath,@"Configure\Startup");
		/// <summary>
		/// Template copied into the project folder as InitRam.c when add_initram is set.
		/// </summary>
		private string initram_source = Path.Combine(Application.StartupPath, @"Configure\InitRam.c");
		/// <summary>
		/// Set by ConvertBtn_Click before WriteProjectFile runs and read by WriteFilesNoCopy; it is
		/// true only for .uvproj sources.
		/// </summary>
		private bool add_initram = false;
		/// <summary>
		/// Reset at the start of ReadKeilFile and set once a startup file has been copied;
		/// ConvertBtn_Click reads it to choose its completion message.
		/// </summary>
		private bool startup_converted = false;
		#endregion 
		#region 按钮点击
		/// <summary>
		/// Lets the user pick the source project and makes its folder the default target, so the
		/// converted file lands beside the source unless Target_Btn_Click changes it.
		/// </summary>
		private void SourceBtn_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.InitialDirectory = current_dir;
			dlg.Filter = "prjs files (*.prjs)|*.prjs|uvproj files (*.uvproj)|*.uvproj|All files (*.*)|*.*";
			// FilterIndex is one-based, so 2 preselects the *.uvproj filter.
			dlg.FilterIndex = 2 ;
			dlg.RestoreDirectory =false ;
			// Cancelling the dialog leaves every path field unchanged.
			if(dlg.ShowDialog() ==DialogResult.OK) 
			{ 
				SourceText.Text = dlg.FileName;
				current_dir = Path.GetDirectoryName(dlg.FileName);
                // An earlier choice of target folder is replaced here, so the target must be
                // chosen after the source.
                target_dir = current_dir;
                ConvertText.Text = current_dir;
			}
		}      		

		/// <summary>
		/// Overrides target_dir with a chosen folder; the read-only ConvertText only displays it.
		/// </summary>
		private void Target_Btn_Click(object sender, System.EventArgs e)
		{
			FolderBrowserDialog dlg = new FolderBrowserDialog();
			// Browsing starts at the folder of the last chosen source file.
			dlg.SelectedPath = current_dir;
			dlg.ShowNewFolderButton = true;
			if (dlg.ShowDialog() == DialogResult.OK)
			{
				ConvertText.Text = dlg.SelectedPath;
				target_dir = dlg.SelectedPath;
			}
		}

		/// <summary>
		/// Runs one conversion: read the source into a ProjectItem, write the new project into
		/// target_dir, and report the outcome in a message box. Exceptions from reading (malformed
		/// XML, failed file moves, repeated dictionary keys) are caught below and shown with their
		/// stack trace. WriteProjectFile reports its own write errors and returns false.
		/// </summary>
		private void ConvertBtn_Click(object sender, System.EventArgs e)
		{
			string source = this.SourceText.Text;			
			// SourceText is editable, so the path may have been typed rather than chosen; only an
			// existing file is converted.
			if (File.Exists(source) )
			{
				try
				{
					// Lower-casing makes the check case-insensitive, so "Demo.UVPROJ" also takes
					// the .uvproj branch.
					string extension = Path.GetExtension(source).ToLower();
					string dest = Path.ChangeExtension(source,"hrccproj");
					// Example: source C:\p\demo.uvproj with target_dir D:\out gives
					// D:\out\demo.hrccproj. An existing file of that name is overwritten when the
					// writer is created.
					dest = Path.Combine(target_dir,Path.GetFileName(dest));
					ProjectItem item;
					// Only .uvproj takes the first reader; .prjs and every other extension are
					// parsed by ReadIDE3File.
					if(extension ==".uvproj")
					{
						item = ReadKeilFile(source);
                        // add_initram must be set before WriteProjectFile, because
                        // WriteFilesNoCopy reads it while writing the Compile items.
                        add_initram = true;
					}
					else
					{
						item = ReadIDE3File(source);
                        add_initram = false;
					}
					bool ok = WriteProjectFile(item,dest,false);
					if (ok)
					{
                        // startup_converted was reset and possibly set by ReadKeilFile above, so
                        // it reflects this conversion only.
                        if (extension == ".uvproj")
                        {
                            if (startup_converted)
                                MessageBox.Show("转换文件完成，startup文件替换为draleLia自带startup文件，原文件已备份");
                            else
                                MessageBox.Show("转换文件完成，startup文件未能替换，请手工替换。");
                        }
                        else
                            MessageBox.Show("转换文件成功");
						
					}
					else
						MessageBox.Show("转换文件失败");
				}
				catch(Exception ex)
				{
					// Also reached when WriteProjectFile cannot create the destination file,
					// because XmlWriter.Create runs outside its try block.
					MessageBox.Show("项目文件格式不正确.\n"+ex.Message+"\n"+ex.StackTrace);
				}
			}
			else
				MessageBox.Show("所选源文件不存在.");
		}
		#endregion 
		#region 读IDE文件
		/// <summary>
		/// Parses a .prjs XML project. It seeds every option dictionary with defaults, then walks
		/// each project element and overwrites or adds entries from its children. It fills
		/// project_type, chip, configure, file_dict and the six option dictionaries. output_name
		/// and gcc are not set here.
		/// </summary>
		public ProjectItem ReadIDE3File(string sourcefile)
		{
			ProjectItem item = new ProjectItem();
			item.hasm = new Dictionary<string, string>();	
			item.hicc = new Dictionary<string, string>();
			item.evmeria = new Dictionary<string, string>();			
			item.hrco = new Dictionary<string, string>();			
			item.hlink = new Dictionary<string, string>();
			item.output = new Dictionary<string, string>();
			item.file_dict = new Dictionary<string, List<string>>();
			
			// Keys are option switches and values are what is written for them.
			// WriteCompileOptions treats a value equal to its switch as True, and the empty key
			// holds free-form extra options. These defaults survive wherever the source file has
			// no matching Para.
			item.hasm.Add("-i","");
			item.hasm.Add("-ef","-ef");
			item.hasm.Add("-lst","-lst");
			item.hasm.Add("-obj","-obj");
			item.hasm.Add("-map","-map-");
			item.hasm.Add("-cs","-cs");
			item.hasm.Add("-mp","-mp");
			// Example: "-wl2" matches neither "-wl0" nor "-wl1", so WriteCompileOptions writes
			// OutputMessageType "Errors only" unless the file overrides it.
			item.hasm.Add("-wl","-wl2");
			item.hasm.Add("-r","-rhex");
			item.hasm.Add("","");	

			item.hicc.Add("-ui","");
			item.hicc.Add("-E","-E");            
			item.hicc.Add("-dm","");

			item.hrco.Add("-bas","");
			item.hrco.Add("-argu","");
			item.hrco.Add("-sd","");
			item.hrco.Add("-E","-E");            
			item.hrco.Add("","");
            
			item.evmeria.Add("-fdd","");
			item.evmeria.Add("-lfunc","");
			item.evmeria.Add("-usptr","");
			item.evmeria.Add("-lptr","");
			item.evmeria.Add("-fa","");
			item.evmeria.Add("-hs","");
			item.evmeria.Add("-E","-E");            
			item.evmeria.Add("-O","-O0");
			item.evmeria.Add("","");

			item.hlink.Add("-nt","");
			item.hlink.Add("-ol","-ol");
			item.hlink.Add("-E","-E");           
			item.hlink.Add("-map","");
			item.hlink.Add("-lst","-lst");
			item.hlink.Add("","");

			// Default output folder; an Output Para whose text attribute is "Output files
			// directory" replaces it.
			item.output.Add("Output files directory","debug\\");

            

			XmlReader reader = XmlReader.Create(sourcefile);
			while (reader.Read())
			{
				// Elements are matched by name alone, so a project element at any depth is
				// handled.
				if (reader.Name == "project" && reader.IsStartElement())
				{					
					// ReadSubtree confines the inner loop to this project element. When it ends
					// the outer reader resumes after the element, so several project elements
					// would all be merged into the same item.
					XmlReader sub = reader.ReadSubtree();
					while(sub.Read())
					{
						if (sub.IsStartElement())
						{
							if (sub.Name == "configure")
							{
								// GetAttribute returns null when the attribute is missing, leaving
								// configure null, and WriteProjectFile then omits ChipConfig.
								item.configure = sub.GetAttribute("value");
							}
							else if (sub.Name == "chip")
							{
								item.chip = sub.GetAttribute("value");
							}
							else if (sub.Name == "filelist")
							{
								string value = sub.GetAttribute("value");
								// A filelist without a value attribute makes value null and this
								// call throws; the exception ends the read and is shown by
								// ConvertBtn_Click.
								if (value.Trim() != "")
								{
									// Files are separated by '?'. Example: "main.c?io.h?boot.lkr"
									// puts main.c under "C files", io.h under "Header files" and
									// boot.lkr under "LKR files". The extension is compared
									// case-insensitively.
									foreach(string file in (value.Split(new char[]{'?'})))
									{
										// An empty segment, such as one after a trailing '?', has
										// no extension and lands in "Other" as an empty name,
										// which WriteFilesNoCopy later skips.
										string ext = Path.GetExtension(file);
										string dict_key;
										if (ext.ToUpper()==".C")
											dict_key = "C files";
										else if (ext.ToUpper()==".OBJ")
											dict_key = "OBJ files";
										else if (ext.ToUpper()==".ASM")
											dict_key = "ASM files";
										else if (ext.ToUpper()==".LIB")
											dict_key = "LIB files";
										else if (ext.ToUpper()==".H")
											dict_key = "Header files";
                                        else if (ext.ToUpper() == ".LKR")
                                            dict_key = "LKR files";
										else
											dict_key = "Other";
										// Groups are created on first use, so file_dict only holds
										// groups that received at least one entry.
										if (item.file_dict.ContainsKey(dict_key))
										{
											item.file_dict[dict_key].Add(file);
										}
										else
										{
											List<string> files = new List<string>();
											files.Add(file);
											item.file_dict.Add(dict_key,files);
										}
									}
								}
							}
                            else if (sub.Name == "compiler")
                            {
                                // Only "0" selects EVMERIA. Any other value, or a missing attribute,
                                // gives HASM.
                                if (sub.GetAttribute("value") == "0")
                                    item.project_type = "EVMERIA";
                                else
                                    item.project_type = "HASM";
                            }
							else if (sub.Name == "compilerparas")
							{
								// compilerparas holds one child per tool. Each Para inside hasm,
								// evmeria, hicc, hrco and hlink is keyed by its paraname
								// attribute, and each inside Output by its text attribute. A
								// missing name or value becomes "", so a Para without paraname
								// sets the extra-options entry.
								XmlReader paras = sub.ReadSubtree();
								while(paras.Read())
								{
									if (paras.Name == "hasm" && paras.IsStartElement())
									{
										XmlReader hasm = paras.ReadSubtree();
										while(hasm.Read())
										{
											if (hasm.IsStartElement() && hasm.Name =="Para")
											{
												string paraname = hasm.GetAttribute("paraname");
												string val = hasm.GetAttribute("val");
												if (paraname == null)
													paraname = "";
												if (val == null)
													val ="";

												// Later Paras with the same name overwrite earlier
												// ones and the seeded default, so the last
												// occurrence wins.
												if (item.hasm.ContainsKey(paraname))
												{
													item.hasm[paraname] = val;
												}
												else
												{
													item.hasm.Add(paraname,val);
												}

											}
										}
									}
									else if (paras.Name == "evmeria" && paras.IsStartElement())
									{
										XmlReader evmeria = paras.ReadSubtree();
										while(evmeria.Read())
										{
											if (evmeria.IsStartElement() && evmeria.Name =="Para")
											{
												string paraname = evmeria.GetAttribute("paraname");
												string val = evmeria.GetAttribute("val");
												if (paraname == null)
													paraname = "";
												if (val == null)
													val ="";

												if (item.evmeria.ContainsKey(paraname))
												{
													item.evmeria[paraname] = val;
												}
												else
												{
													item.evmeria.Add(paraname,val);
												}
											}
										}
									}
									else if (paras.Name == "hicc" && paras.IsStartElement())
									{
										XmlReader hicc = paras.ReadSubtree();
										while(hicc.Read())
										{
											if (hicc.IsStartElement() && hicc.Name =="Para")
											{
												string paraname = hicc.GetAttribute("paraname");
												string val = hicc.GetAttribute("val");
												if (paraname == null)
													paraname = "";
												if (val == null)
													val ="";

												if (item.hicc.ContainsKey(paraname))
												{
													item.hicc[paraname] = val;
												}
												else
												{
													item.hicc.Add(paraname,val);
												}
											}
										}									
									}
									else if (paras.Name == "Output" && paras.IsStartElement())
									{
										XmlReader output = paras.ReadSubtree();
										while(output.Read())
										{
											if (output.IsStartElement() && output.Name =="Para")
											{
												// Output Paras are keyed by text rather than
												// paraname; only the key "Output files directory" is
												// used when writing.
												string paraname = output.GetAttribute("text");
												string val = output.GetAttribute("val");
												if (paraname == null)
													paraname = "";
												if (val == null)
													val ="";

												if (item.output.ContainsKey(paraname))
												{
													item.output[paraname] = val;
												}
												else
												{
													item.output.Add(paraname,val);
												}
											}
										}
									}
									else if (paras.Name == "hrco" && paras.IsStartElement())
									{
										XmlReader hrco = paras.ReadSubtree();
										while(hrco.Read())
										{
											if (hrco.IsStartElement() && hrco.Name =="Para")
											{
												string paraname = hrco.GetAttribute("paraname");
												string val = hrco.GetAttribute("val");
												if (paraname == null)
													paraname = "";
												if (val == null)
													val ="";

												if (item.hrco.ContainsKey(paraname))
												{
													item.hrco[paraname] = val;
												}
												else
												{
													item.hrco.Add(paraname,val);
												}
											}
										}
                                    }
                                    else if (paras.Name == "hlink" && paras.IsStartElement())
                                    {
                                        XmlReader hlink = paras.ReadSubtree();
                                        while (hlink.Read())
                                        {
                                            if (hlink.IsStartElement() && hlink.Name == "Para")
                                            {
                                                string paraname = hlink.GetAttribute("paraname");
                                                string val = hlink.GetAttribute("val");
                                                if (paraname == null)
                                                    paraname = "";
                                                if (val == null)
                                                    val = "";

                                                if (item.hlink.ContainsKey(paraname))
                                                {
                                                    item.hlink[paraname] = val;
                                                }
                                                else
                                                {
                                                    item.hlink.Add(paraname, val);
                                                }
                                            }
                                        }                            
                                    }
								}
							}
						}
					}
					
				}
			}			
			reader.Close();
			return item;
		}
		#endregion 
		#region 读KEIL文件
		/// <summary>
		/// Parses a .uvproj XML project. It reads chip, output folder and output name, then
		/// collects C, assembler and linker settings into gcc and the file groups into file_dict,
		/// keyed by group name. When a startup assembly file is listed and startup_ini maps the
		/// chip to a replacement, the original is renamed, the replacement is copied in and the
		/// listed path is switched to the new file.
		/// </summary>
		public ProjectItem ReadKeilFile(string sourcefile)
		{
			// Reset first so that a previous conversion's result cannot leak into this one's
			// completion message.
			startup_converted = false;
			ProjectItem item = new ProjectItem();
			// Fallback used when the file has no OutputName element.
			item.output_name = Path.GetFileNameWithoutExtension(sourcefile);
            item.project_type = "HR32Bit";

			item.file_dict = new Dictionary<string, List<string>>();
			item.hasm = new Dictionary<string, string>();	
			item.hicc = new Dictionary<string, string>();
			item.evmeria = new Dictionary<string, string>();			
			item.hrco = new Dictionary<string, string>();			
			item.hlink = new Dictionary<string, string>();
			item.output = new Dictionary<string, string>();

            item.gcc = new Dictionary<string, string>();

			item.output.Add("Output files directory","debug\\");

			XmlReader reader = XmlReader.Create(sourcefile);
			// Groups is searched with the same reader after this block, so it is only found when
			// it follows the first TargetOption. With no TargetOption the reader is already at the
			// end and no files are read.
			if (reader.ReadToFollowing("TargetOption"))
			{
				XmlReader sub = reader.ReadSubtree();
				while(sub.Read())
				{
					if (sub.IsStartElement() && sub.Name == "TargetCommonOption")
					{
						XmlReader TargetCommonOption = sub.ReadSubtree();
						// Device, OutputDirectory and OutputName are read in that order with one
						// forward-only reader, so an element placed before one already found is
						// not seen.
						if (TargetCommonOption.ReadToFollowing("Device"))
						{
							item.chip = TargetCommonOption.ReadElementContentAsString();
						}
						if (TargetCommonOption.ReadToFollowing("OutputDirectory"))
						{
							string dir = TargetCommonOption.ReadElementContentAsString();
							// The value .\ keeps the default debug\ folder; any other value
							// replaces it unchanged.
							if (dir !=".\\")
								item.output["Output files directory"] = dir;
						}
						if (TargetCommonOption.ReadToFollowing("OutputName"))
						{
							item.output_name = TargetCommonOption.ReadElementContentAsString();
						}
					}
					if (sub.IsStartElement() && sub.Name == "TargetArmAds")
					{
						XmlReader TargetArmAds = sub.ReadSubtree();
						while(TargetArmAds.Read())
						{
							if (TargetArmAds.IsStartElement() && TargetArmAds.Name =="Cads")
							{
								XmlReader Cads = TargetArmAds.ReadSubtree();
								while(Cads.Read())
								{
									if (Cads.IsStartElement() && Cads.Name == "Optim")
									{
										// Maps the numeric level to an option name: 2 gives O1, 3
										// gives O2, 4 gives Os, and any other number, such as 0 or
										// 1, gives O0. ReadElementContentAsInt throws on
										// non-numeric content.
										int optim = Cads.ReadElementContentAsInt();
										string val;
										if (optim == 2)
											val = "O1";
										else if( optim == 3)
											val ="O2";
										else if( optim == 4)
											val ="Os";
										else
											val ="O0";
										// Dictionary.Add throws on a repeated key, so a second
										// Optim element in the file stops the read with an
										// exception shown by ConvertBtn_Click.
										item.gcc.Add("GCCOptimizationSelect",val);
									}
									if (Cads.IsStartElement() && Cads.Name=="VariousControls")
									{
										XmlReader VariousControls = Cads.ReadSubtree();
										while(VariousControls.Read())
										{
											// The gcc keys used here become element names verbatim
											// in WriteCompileOptions.
											if (VariousControls.IsStartElement() && VariousControls.Name =="MiscControls")
												item.gcc.Add("GCCCExtraOption",VariousControls.ReadElementContentAsString());
											if (VariousControls.IsStartElement() && VariousControls.Name =="Define")
												item.gcc.Add("GCCCDefine",VariousControls.ReadElementContentAsString());
											if (VariousControls.IsStartElement() && VariousControls.Name =="Undefine")
												item.gcc.Add("GCCCUndefine",VariousControls.ReadElementContentAsString());
											// Semicolon-separated paths become comma-separated, so
											// "inc;..\lib" is stored as "inc,..\lib".
											if (VariousControls.IsStartElement() && VariousControls.Name =="IncludePath")
												item.gcc.Add("GCCCInclude",VariousControls.ReadElementContentAsString().Replace(';',','));
										}
									}
								}
							}
							if (TargetArmAds.IsStartElement() && TargetArmAds.Name =="Aads")
							{
								XmlReader Aads = TargetArmAds.ReadSubtree();
								// Only the first VariousControls under Aads is read; its values go
								// under GCCASM keys so they do not collide with the C compiler's
								// keys.
								if (Aads.ReadToDescendant("VariousControls"))
								{
									XmlReader VariousControls = Aads.ReadSubtree();
									while(VariousControls.Read())
									{
										if (VariousControls.IsStartElement() && VariousControls.Name =="Define")
											item.gcc.Add("GCCASMDefine",VariousControls.ReadElementContentAsString());
										if (VariousControls.IsStartElement() && VariousControls.Name =="Undefine")
											item.gcc.Add("GCCASMUndefine",VariousControls.ReadElementContentAsString());
										if (VariousControls.IsStartElement() && VariousControls.Name =="IncludePath")
											item.gcc.Add("GCCASMInclude",VariousControls.ReadElementContentAsString().Replace(';',','));
									}
								}
							}
							if (TargetArmAds.IsStartElement() && TargetArmAds.Name=="LDads")
							{
								XmlReader LDads = TargetArmAds.ReadSubtree();
								// The linker's Misc text becomes the extra linker option.
								if (LDads.ReadToDescendant("Misc"))
									item.gcc.Add("GCCLinkerExtraOption",LDads.ReadElementContentAsString());
							}
						}
					}
				}
			}
			if (reader.ReadToFollowing("Groups"))
			{
				XmlReader GroupsReader = reader.ReadSubtree();				
				while(GroupsReader.Read())
				{
					if (GroupsReader.IsStartElement() && GroupsReader.Name == "Group")
					{
						XmlReader GroupReader = GroupsReader.ReadSubtree();
						List<string> files = new List<string>();
						// The group name is read first, since the file list is searched only after
						// it with the same forward-only reader.
						GroupReader.ReadToDescendant("GroupName");
						string group = GroupReader.ReadElementContentAsString();
						if (GroupReader.ReadToFollowing("Files"))
						{
							XmlReader Files = GroupReader.ReadSubtree();
							while(Files.Read())
							{
								if (Files.IsStartElement() && Files.Name == "File")
								{
									// The first FilePath inside each File element is taken; a File
									// element without one adds nothing.
									XmlReader File = Files.ReadSubtree();
									while(File.Read())
									{
										if(File.ReadToDescendant("FilePath"))
										{
											string file = File.ReadElementContentAsString();
											// Replacement applies only to a .s file whose path
											// contains "startup" in any letter case, and only when
											// startup_ini exists; otherwise the path is kept as
											// listed.
											if ((file.ToLower().Contains("startup"))
                                                 && (Path.GetExtension(file).ToLower()==".s")
												&& (System.IO.File.Exists(startup_ini)))
											{
                                                // The buffer holds at most 31 characters plus the
                                                // terminator, so a longer mapped name comes back
                                                // truncated.
                                                StringBuilder chip_startup = new StringBuilder(32);                                                
                                                // item.chip, read earlier from Device, is the key
                                                // looked up in section "startup"; an absent key
                                                // yields the empty default and no replacement.
                                                GetPrivateProfileString("startup",item.chip,"",chip_startup,32,startup_ini);
                                                if (chip_startup.ToString() != "")
                                                {
                                                    string source = Path.Combine(startup_dir, chip_startup.ToString());
                                                    if (System.IO.File.Exists(source))
                                                    {
                                                        string target;
                                                        // Relative paths in the project are resolved against
                                                        // the folder of the .uvproj file.
                                                        if (!Path.IsPathRooted(file))
                                                            target = Path.Combine(Path.GetDirectoryName(sourcefile), file);
                                                        else
                                                            target = file;
                                                        // The original is kept by appending "bk" to its
                                                        // name, so startup_x.s becomes startup_x.sbk.
                                                        // File.Move throws if that backup name already
                                                        // exists, which ends the read.
                                                        if (System.IO.File.Exists(target))
                                                            System.IO.File.Move(target, target + "bk");
                                                        // The listed path keeps its folder but takes the
                                                        // mapped file name, so the converted project
                                                        // references the new file. Example:
                                                        // "src\startup_old.s" with mapping "startup_new.s"
                                                        // becomes "src\startup_new.s".
                                                        file = Path.Combine(Path.GetDirectoryName(file), chip_startup.ToString());
                                                        if (!Path.IsPathRooted(file))
                                                            target = Path.Combine(Path.GetDirectoryName(sourcefile), file);
                                                        else
                                                            target = file;
                                                        // Overwriting is allowed, so an existing file with
                                                        // the mapped name is replaced by the copy.
                                                        System.IO.File.Copy(source, target, true);
                                                        startup_converted = true;
                                                    }
                                                }
											}
											files.Add(file);
										}
									}					
								}
							}
						}
						// A group without files is still added with an empty list, so its Filter
						// is written later; two groups with the same name make Add throw.
						item.file_dict.Add(group,files);
					}
					
				}
			}
			reader.Close();
			return item;
		}
		#endregion 
		#region 写项目文件
		/// <summary>
		/// Translates each seeded or parsed option into one XML element inside the first
		/// PropertyGroup. Switch options become True when the stored value equals the switch and
		/// False otherwise, include lists are rebuilt from quoted paths, and empty keys carry extra
		/// option text. Null dictionaries are skipped, and entries whose keys match no branch write
		/// nothing.
		/// </summary>
		private void WriteCompileOptions(System.Xml.XmlWriter writer,ProjectItem item)
		{
			if (item.hasm != null)
			{
				foreach(KeyValuePair<string,string> kv in item.hasm)
				{
					if (kv.Key == "-i")
					{
						List<string> includes = new List<string>();
						// Only quoted paths are kept. Example: "a" "b c" splits into ["", a, " ",
						// b c, ""]; length 5 / 2 gives 2 rounds taking indices 1 and 3, so the
						// result is "a,b c". A value with no quotes splits into one part and
						// writes an empty element.
						string[] values = kv.Value.Split(new char[]{'"'});
						string path = "";
						if (values.Length >1)
						{
							for(int i=0; i < values.Length/2;i++)
							{
								includes.Add(values[i*2+1]);
							}
							path = String.Join(",",includes.ToArray());
						}
						writer.WriteStartElement("HasmInclude");
						writer.WriteString(path);
						writer.WriteEndElement();
					}
					else if (kv.Key == "-ef")
					{
						writer.WriteStartElement("HasmError");
						if (kv.Value =="-ef")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-lst")
					{
						writer.WriteStartElement("HasmList");
						if (kv.Value =="-lst")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-obj")
					{
						writer.WriteStartElement("OBJ");
						if (kv.Value =="-obj")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-map")
					{
						// The seeded default "-map-" does not equal "-map", so HasmMap is False
						// unless the source sets exactly "-map".
						writer.WriteStartElement("HasmMap");
						if (kv.Value =="-map")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-cs")
					{
						writer.WriteStartElement("CS");
						if (kv.Value =="-cs")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-mp")
					{
						writer.WriteStartElement("MP");
						if (kv.Value =="-mp")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-wl")
					{
						// Only "-wl0" and "-wl1" are recognised; every other value, including the
						// default "-wl2", writes "Errors only".
						writer.WriteStartElement("OutputMessageType");
						if (kv.Value =="-wl0")
							writer.WriteString("All messages");
						else if (kv.Value =="-wl1")
							writer.WriteString("Errors and warnings");
						else 
							writer.WriteString("Errors only");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-r")
					{
						// Unrecognised radix values fall back to hex, the same result as the
						// default "-rhex".
						writer.WriteStartElement("RadixFormat");
						if (kv.Value =="-rhex")
							writer.WriteString("hex");
						else if (kv.Value =="-rdec")
							writer.WriteString("dec");
						else if (kv.Value =="-roct")
							writer.WriteString("oct");
						else
							writer.WriteString("hex");
						writer.WriteEndElement();
					}
					else if (kv.Key == "")
					{
						writer.WriteStartElement("HasmExtraOption");
						writer.WriteString(kv.Value);
						writer.WriteEndElement();
					}
				}
			}
			if (item.hicc != null)
			{
				foreach(KeyValuePair<string,string> kv in item.hicc)
				{
					if (kv.Key == "-ui")
					{
						List<string> includes = new List<string>();
						string[] values = kv.Value.Split(new char[]{'"'});
						string path = "";
						if (values.Length >1)
						{
							for(int i=0; i < values.Length/2;i++)
							{
								includes.Add(values[i*2+1]);
							}
							path = String.Join(",",includes.ToArray());
						}
						writer.WriteStartElement("HiccInclude");
						writer.WriteString(path);
						writer.WriteEndElement();
					}
					else if (kv.Key == "-dm")
					{
						writer.WriteStartElement("PredefinitionMacro");
						writer.WriteString(kv.Value);
						writer.WriteEndElement();
					}
					else if (kv.Key == "-E")
					{
						writer.WriteStartElement("HiccError");
						if (kv.Value =="-E")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
				}
			}
			
			if (item.hrco != null)
			{
				foreach(KeyValuePair<string,string> kv in item.hrco)
				{
					if (kv.Key == "")
					{
						writer.WriteStartElement("HrcoExtraOption");
						writer.WriteString(kv.Value);
						writer.WriteEndElement();
					}
					else if (kv.Key == "-bas")
					{
						writer.WriteStartElement("BAS");
						if (kv.Value =="-bas")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-argu")
					{
						writer.WriteStartElement("ARGU");
						if (kv.Value =="-argu")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-sd")
					{
						writer.WriteStartElement("SD");
						if (kv.Value =="-sd")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-E")
					{
						writer.WriteStartElement("HrcoError");
						if (kv.Value =="-E")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
				}
			}

			if (item.evmeria != null)
			{
				foreach(KeyValuePair<string,string> kv in item.evmeria)
				{
					if (kv.Key == "-fdd")
					{
						writer.WriteStartElement("FDD");
						if (kv.Value =="-fdd")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-lfunc")
					{
						writer.WriteStartElement("LFUNC");
						if (kv.Value =="-lfunc")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-usptr")
					{
						writer.WriteStartElement("USPTR");
						if (kv.Value =="-usptr")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-lptr")
					{
						writer.WriteStartElement("LPTR");
						if (kv.Value =="-lptr")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-fa")
					{
						writer.WriteStartElement("FA");
						if (kv.Value =="-fa")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-hs")
					{
						writer.WriteStartElement("HS");
						if (kv.Value =="-hs")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-E")
					{
						writer.WriteStartElement("EvmeriaError");
						if (kv.Value =="-E")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-O")
					{
						// Only "-O1" gives O1; the default "-O0" and any other value give O0.
						writer.WriteStartElement("EvmeriaOptimizationSelect");
						if (kv.Value =="-O0")							
							writer.WriteString("O0");
						else if (kv.Value =="-O1")
							writer.WriteString("O1");
						else 
							writer.WriteString("O0");
						writer.WriteEndElement();
					}
					else if (kv.Key == "")
					{
						writer.WriteStartElement("EvmeriaExtraOption");
						writer.WriteString(kv.Value);
						writer.WriteEndElement();
					}
				}
			}

			if (item.hlink != null)
			{
				foreach(KeyValuePair<string,string> kv in item.hlink)
				{
					// This flag is inverted: a value of "-nt" writes False, and anything else,
					// including the default "", writes True.
					if (kv.Key == "-nt")
					{
						writer.WriteStartElement("NT");
						if (kv.Value =="-nt")
							writer.WriteString("False");
						else
							writer.WriteString("True");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-ol")
					{
						writer.WriteStartElement("OL");
						if (kv.Value =="-ol")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-E")
					{
						writer.WriteStartElement("HlinkError");
						if (kv.Value =="-E")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-map")
					{
						writer.WriteStartElement("HlinkMap");
						if (kv.Value =="-map")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "-lst")
					{
						writer.WriteStartElement("HlinkList");
						if (kv.Value =="-lst")
							writer.WriteString("True");
						else
							writer.WriteString("False");
						writer.WriteEndElement();
					}
					else if (kv.Key == "")
					{
						writer.WriteStartElement("HlinkExtraOption");
						writer.WriteString(kv.Value);
						writer.WriteEndElement();
					}
				}
			}
			if (item.output != null)
			{
				foreach(KeyValuePair<string,string> kv in item.output)
				{
					if( kv.Key == "Output files directory")
					{
						// Double quotes at either end are stripped before the folder is written as
						// TargetPath.
						string path = kv.Value.Trim(new char[]{'"'});
						writer.WriteStartElement("TargetPath");
						writer.WriteString(path);
						writer.WriteEndElement();
					}
				}
			}
			if (item.gcc != null)
			{
				foreach(KeyValuePair<string,string> kv in item.gcc)
				{
					  // gcc keys, all fixed strings chosen in ReadKeilFile, are written directly
					  // as element names with their collected text.
					  writer.WriteStartElement(kv.Key);					
					  writer.WriteString(kv.Value);
					  writer.WriteEndElement();
				}
			}
		}
        /// <summary>
        /// Writes up to three ItemGroups: one Filter per file group, one Compile item per source or
        /// object file, and one Content item per other file. Files are split by extension (.c,
        /// .obj, .asm, .s, .o, case-insensitive) and remember their group, which becomes a Filter
        /// child unless empty. When add_initram is set and at least one Compile item exists,
        /// InitRam.c is copied into the project folder if absent and listed as another Compile
        /// item.
        /// </summary>
        private void WriteFilesNoCopy(System.Xml.XmlWriter writer, ProjectItem item, string project_directory)
        {
            List<string> groups = new List<string>();
            Dictionary<string, string> others = new Dictionary<string, string>();
            Dictionary<string, string> content = new Dictionary<string, string>();
            // content and others are keyed by file path, so the same path listed in two groups
            // makes Add throw, and WriteProjectFile's catch reports it.
            foreach (KeyValuePair<string, List<string>> kv in item.file_dict)
            {
                groups.Add(kv.Key);
                foreach (string file in kv.Value)
                {
                    // Blank names, such as an empty segment from a .prjs file list, are skipped.
                    if (file.Trim() != "")
                    {
                        string ext = Path.GetExtension(file);

                        if (ext.ToUpper() == ".C" ||
                            ext.ToUpper() == ".OBJ" ||
                            ext.ToUpper() == ".ASM" ||
                            ext.ToUpper() == ".S" ||
                            ext.ToUpper() == ".O")
                            content.Add(file, kv.Key);
                        else
                            others.Add(file, kv.Key);
                    }
                }
            }
            // Every group key is listed, even one whose files were all blank or absent.
            if (groups.Count > 0)
            {
                writer.WriteStartElement("ItemGroup");
                foreach (string group in groups)
                {
                    writer.WriteStartElement("Filter");
                    writer.WriteAttributeString("Include", group);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            if (content.Count > 0)
            {
                writer.WriteStartElement("ItemGroup");
                foreach (string file in content.Keys)
                {
                    writer.WriteStartElement("Compile");
                    writer.WriteAttributeString("Include", file);
                    writer.WriteStartElement("SubType");
                    writer.WriteString("Code");
                    writer.WriteEndElement();
                    // An empty group name writes no Filter child, leaving the item outside any
                    // group.
                    if (content[file] != "")
                    {
                        writer.WriteStartElement("Filter");
                        writer.WriteString(content[file]);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                // InitRam.c is only handled inside the Compile group, so a project with no
                // compilable files gets neither the copy nor the item.
                if (add_initram)
                {
                    string initram_dest = Path.Combine(project_directory, "InitRam.c");
                    // An existing InitRam.c in the project folder is left as is. File.Copy throws
                    // if initram_source is missing, which WriteProjectFile reports as a failed
                    // conversion.
                    if (!System.IO.File.Exists(initram_dest))
                        System.IO.File.Copy(initram_source, initram_dest);
                    writer.WriteStartElement("Compile");
                    writer.WriteAttributeString("Include", "InitRam.c");
                    writer.WriteStartElement("SubType");
                    writer.WriteString("Code");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            if (others.Count > 0)
            {
                writer.WriteStartElement("ItemGroup");
                foreach (string file in others.Keys)
                {
                    writer.WriteStartElement("Content");
                    writer.WriteAttributeString("Include", file);
                    writer.WriteStartElement("SubType");
                    writer.WriteString("Content");
                    writer.WriteEndElement();
                    if (others[file] != "")
                    {
                        writer.WriteStartElement("Filter");
                        writer.WriteString(others[file]);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }
		/// <summary>
		/// Writes destfile as an MSBuild project: a main PropertyGroup with a new GUID, project
		/// type, chip and compile options, then Debug and Release PropertyGroups, the file
		/// ItemGroups and an Import element. It returns true on success. Errors raised while
		/// writing are shown in a message box and give false, while a failure to create the file
		/// throws to the caller.
		/// </summary>
		public bool WriteProjectFile(ProjectItem item, string destfile, bool copy_file)
		{
            string assemblyname = Path.GetFileNameWithoutExtension(destfile);
            string project_directory = Path.GetDirectoryName(destfile);
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.IndentChars = "\t";
			// Creating the writer creates or truncates destfile before anything is written, so an
			// error while writing leaves only the part written so far.
			XmlWriter writer = XmlWriter.Create(destfile,settings);
			
			try
			{
				// Later elements are written without a prefix and so fall in this default
				// namespace.
				writer.WriteStartElement("Project", "http://schemas.microsoft.com/developer/msbuild/2003");
				writer.WriteAttributeString("DefaultTargets", "Build");

				writer.WriteStartElement("PropertyGroup");
				writer.WriteStartElement("Configuration");
				writer.WriteAttributeString("Condition", " '$(Configuration)' == '' ");
				writer.WriteString("Debug");
				writer.WriteEndElement();
				writer.WriteStartElement("SchemaVersion");
				writer.WriteString("2.0");
				writer.WriteEndElement();
				writer.WriteStartElement("ProjectGuid");
				// A fresh GUID is generated on every run, so converting the same source twice
				// yields different ProjectGuid values.
				Guid guid = System.Guid.NewGuid();
				writer.WriteString("{" + guid.ToString() + "}");
				writer.WriteEndElement();
				writer.WriteStartElement("ProjectType");
				writer.WriteString(item.project_type);
				writer.WriteEndElement();
				writer.WriteStartElement("ChipType");
				writer.WriteString(item.chip);
				writer.WriteEndElement();
				// ChipConfig is written only when configure holds text; ReadKeilFile does not set
				// it.
				if (item.configure != null && item.configure != "")
				{
					writer.WriteStartElement("ChipConfig");
					writer.WriteString(item.configure);
					writer.WriteEndElement();
				}
				
				// The compile options must be written here, inside the first PropertyGroup, before
				// that group is closed below.
				WriteCompileOptions(writer,item);

				writer.WriteStartElement("AssemblyName");
				writer.WriteString(assemblyname);
				writer.WriteEndElement();
				writer.WriteStartElement("Name");
				writer.WriteString(assemblyname);
				writer.WriteEndElement();
				writer.WriteStartElement("RootNamespace");
				writer.WriteString(assemblyname);
				writer.WriteEndElement();
				writer.WriteEndElement();
				
				writer.WriteStartElement("PropertyGroup");
				writer.WriteAttributeString("Condition", " '$(Configuration)' == 'Debug' ");
				writer.WriteStartElement("DebugSymbols");
				writer.WriteString("true");
				writer.WriteEndElement();
				writer.WriteStartElement("OutputPath");
				writer.WriteString("debug\\");
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteStartElement("PropertyGroup");
				writer.WriteAttributeString("Condition", " '$(Configuration)' == 'Release' ");
				writer.WriteStartElement("DebugSymbols");
				writer.WriteString("false");
				writer.WriteEndElement();
				writer.WriteStartElement("OutputPath");
				writer.WriteString("debug\\");
				writer.WriteEndElement();
				writer.WriteEndElement();

                // The item groups follow all PropertyGroups and come before the Import.
                WriteFilesNoCopy(writer, item, project_directory);

				writer.WriteStartElement("Import");
				// The imported targets path is taken by MSBuild from a registry value under
				// HKEY_CURRENT_USER when the project is loaded.
				writer.WriteAttributeString("Project", "$(registry:HKEY_CURRENT_USER\\Software\\IXBEREX\\HRIDE4.0\\1.0_Config\\MSBuild\\SafeImports@EVMERIA)");
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.Close();
			}
			catch (Exception ex)
			{
				// Closing flushes what was written so far before the error is reported.
				writer.Close();
				MessageBox.Show("写项目文件出错：\n"+ex.Message+"\n"+ex.StackTrace);
				return false;
			}
            return true;
		}
        #endregion
    }
}
