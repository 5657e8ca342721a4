/*
 * Implements a Visual Studio package that registers a C/C++ language service and adds four editor
 * commands: find all references, go to the matching brace, open an included header and go to a
 * definition. The language service is created lazily by CreateService the first time it is
 * requested. That also stores it in hrcclanguage and registers the package as an OLE component, so
 * FDoIdle can forward idle time to the service. Every command handler reads the caret position
 * from the active text view. It then asks the language service's parser for symbols, brace pairs,
 * include lists or a goto target, and opens a document or a tool window with the result.
 * Exceptions in the handlers are caught and passed to Configuration.ExceptionShoot rather than
 * propagated to the shell.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Diagnostics;

namespace IXBEREX.EvnoDex
{
    // The registration attributes map the .c, .h and .cpp extensions to EVMERIALanguageService and
    // turn on commenting, completion, brace matching, quick info and outlining for it. They also
    // declare the FindSymbolWindow and OpenHeaderWindow tool windows that the handlers below open.
    [PackageRegistration(UseManagedResourcesOnly = true)]
    // This attribute is needed to let the shell know that this package exposes some menus.
    [ProvideMenuResource("Menus.ctmenu", 1)]
    // This attribute registers a tool window exposed by this package.
    [ProvideToolWindow(typeof(IXBEREX.EvnoDex.FindSymbolWindow))]
    [ProvideToolWindow(typeof(IXBEREX.EvnoDex.OpenHeaderWindow))]
    // This attribute is used to register the information needed to show the this package
    // in the Help/About dialog of Visual Studio.
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)]
    [ProvideService(typeof(EVMERIALanguageService), ServiceName = "EVMERIA Language Service")]
    [Guid("c6473653-2f3e-4519-97d6-f4d7b2c4c9a0")]
    //Enable LanguageService 
    [ProvideLanguageExtension(typeof(EVMERIALanguageService), ".c")]
    [ProvideLanguageService(typeof(EVMERIALanguageService),"C Language", 0, EnableCommenting = true,
                                                                     ShowCompletion = true,
                                                                     ShowDropDownOptions = true,
                                                                     ShowMatchingBrace = true,
                                                                     MatchBraces = true,
                                                                     MatchBracesAtCaret = true,
                                                                     EnableFormatSelection = true,
                                                                     EnableAsyncCompletion = true,
                                                                     CodeSense = true,
                                                                     CodeSenseDelay = 0,
                                                                     QuickInfo = true,
                                                                     AutoOutlining = true,
                                                                     RequestStockColors = true)]
    [ProvideService(typeof(EVMERIALanguageService))]
    [ProvideLanguageExtension(typeof(EVMERIALanguageService), ".h")]
    [ProvideLanguageExtension(typeof(EVMERIALanguageService), ".cpp")]
    public sealed class EvnoDexPackage : Package, IOleComponent
    {
        // Assigned only inside CreateService, so it stays null until something has requested the
        // EVMERIALanguageService service. OnFindAllReference and the non-nearby part of
        // OnOpenHeadFile use it directly and depend on that request having happened first.
        private EVMERIALanguageService hrcclanguage;

        // Zero until FRegisterComponent succeeds; CreateService checks for zero so the package is
        // registered with the component manager at most once.
        private uint componentID;//Component Identifier

        // Splits an include target into a directory prefix and a file name ending in .h or .H. For
        // "sub/foo.h", dir is "sub/" and file is "foo.h". The dir group may be empty, and the
        // match is unanchored, so it takes the first run that fits.
        private Regex HeadFile = new Regex(@"(?<dir>(\w*(\.|\.\.)*(/|\\\\|\\))*)(?<file>(\w+\.[hH]))");

        /// <summary>
        /// Default constructor of the package.
        /// Inside this method you can place any initialization code that does not require 
        /// any Visual Studio service because at this point the package object is created but 
        /// not sited yet inside Visual Studio environment. The place to do all the other 
        /// initialization is the Initialize method.
        /// </summary>
        public EvnoDexPackage()
        {
            // Only tracing and service registration happen here, because the package is not yet
            // sited and no shell services are available.
            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture,"Entering constructor for: {0}", this.ToString()));

            try
            {
                // The callback defers construction of the language service until it is first
                // requested, and passing true promotes the service to the parent container so the
                // shell can find it.
                ServiceCreatorCallback callback = new ServiceCreatorCallback(CreateService);
                ((IServiceContainer)this).AddService(typeof(EVMERIALanguageService), callback, true);
            }
            catch (Exception e)
            {
                Console.Write(e.StackTrace);
                Configuration.ExceptionShoot(e);
            }
        }

        /////////////////////////////////////////////////////////////////////////////
        // Overriden Package Implementation

        #region Package Members

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        protected override void Initialize()
        {
            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Entering Initialize() of: {0}", ToString()));

            // base.Initialize must run first so that GetService can reach the shell's services
            // below.
            base.Initialize();

            //Command Service
            OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            // Without a menu command service, no commands are registered, but the configuration
            // setup below still runs.
            if (null != mcs)
            {
                // Create the command for the menu item
                CommandID menuCommandID = new CommandID(GuidList.guidEvnoDexCmdSet, 256);
                // Command IDs 256 to 259 under guidEvnoDexCmdSet must match the entries in the
                // Menus.ctmenu command table, or the handlers never fire. Each command is added
                // with Visible set to false.
                MenuCommand FindAllRef = new MenuCommand(OnFindAllReference, menuCommandID);
                // The commands start hidden.
                FindAllRef.Visible = false;
                mcs.AddCommand(FindAllRef);

                menuCommandID = new CommandID(GuidList.guidEvnoDexCmdSet, 257);
                MenuCommand GotoMatchBrace = new MenuCommand(OnGotoMatchBrace, menuCommandID);
                GotoMatchBrace.Visible = false;
                mcs.AddCommand(GotoMatchBrace);

                menuCommandID = new CommandID(GuidList.guidEvnoDexCmdSet, 258);
                MenuCommand OpenHeadFile = new MenuCommand(OnOpenHeadFile, menuCommandID);
                OpenHeadFile.Visible = false;
                mcs.AddCommand(OpenHeadFile);

                menuCommandID = new CommandID(GuidList.guidEvnoDexCmdSet, 259);
                MenuCommand GotoDefine = new MenuCommand(OnGotoDefine, menuCommandID);
                GotoDefine.Visible = false;
                mcs.AddCommand(GotoDefine);
            }

            // The log directory sits under the folder that holds this assembly, so its location
            // follows wherever the package is installed.
            Configuration.WorkDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            Configuration.LogPath = Configuration.WorkDirectory + "\\Log\\LanguageService";

            // Any log directory left from an earlier session is removed with all of its contents
            // each time the package initializes.
            if (Directory.Exists(Configuration.LogPath))
            {
                Directory.Delete(Configuration.LogPath, true);
            }

            if (Directory.Exists(Configuration.LogPath))
            {
                Directory.Delete(Configuration.LogPath, true);
            }

            //Initialize Configuration
            if (!Configuration.ReadLanguageConfig())
            {
                // A failed configuration read is reported but does not stop initialization, so the
                // commands stay registered.
                Configuration.ExceptionShoot(new Exception("Read LanguageService ConfigFile Failed."));
                Console.WriteLine("Read LanguageService ConfigFile Failed.");
            }
        }
        #endregion
        // Searches for references to the token under the caret or, failing that, to the selected
        // text. The parser fills a symbol list, which is shown in the FindSymbolWindow docked at
        // the bottom.
        private void OnFindAllReference(object sender, EventArgs e)
        {
            try
            {
                // GetActiveView with 1 asks for the view that has focus.
                IVsTextManager textmanager = GetService(typeof(SVsTextManager)) as IVsTextManager;
                IVsTextView textview;

                textmanager.GetActiveView(1, null, out textview);
                // Reads hrcclanguage directly, so this relies on the language service having
                // already been created through CreateService.
                Source source = hrcclanguage.GetSource(textview); ;

                int line, idx;
                textview.GetCaretPos(out line, out idx);
                if (source != null)
                {
                    TokenInfo info = source.GetTokenInfo(line, idx);
                    string str = "";
                    // TokenInfo.EndIndex is inclusive, so EndIndex + 1 is passed as the exclusive
                    // end in order to read the whole token text.
                    textview.GetTextStream(line, info.StartIndex, line, info.EndIndex + 1, out str);

                    string SelectText = "";
                    textview.GetSelectedText(out SelectText);

                    // Passing true to FindToolWindow creates the window if it does not exist yet.
                    // A null window or frame is treated as an error.
                    FindSymbolWindow SearchWindow = (FindSymbolWindow)FindToolWindow(typeof(FindSymbolWindow), 0, true);
                    if (SearchWindow == null || SearchWindow.Frame == null)
                    {
                        throw new NotSupportedException("Find Exceptions...");
                    }

                    List<symbol> symbols;

                    // Identifiers and keywords are searched by their token text at the token's
                    // start column. Any other token falls back to the selection, and with no
                    // selection the window is shown without being reinitialized.
                    if (info.Type == TokenType.Identifier || info.Type == TokenType.Keyword)
                    {
                        hrcclanguage.Parser().ParseSymbol(str, source.GetFilePath(), source.GetText(), line, info.StartIndex, this, out symbols);
                        SearchWindow.Initilize(this, str, symbols);
                    }
                    else if(SelectText != "")
                    {
                        // The search starts from the earlier row of the selection, so backward
                        // selections work. For a selection from (10,4) back to (8,2), rows > rowe,
                        // which gives row 8, column 2.
                        int rows, idxs, rowe, idxe;
                        textview.GetSelection(out rows, out idxs, out rowe, out idxe);
                        int rowIR = (rows > rowe) ? rowe : rows;
                        int idxIR = (rows > rowe) ? idxe : idxs;
                        hrcclanguage.Parser().ParseSymbol(SelectText, source.GetFilePath(), source.GetText(), rowIR, idxIR, this, out symbols);
                        SearchWindow.Initilize(this, SelectText, symbols);
                    }

                    // The window is docked at the bottom before it is shown. ThrowOnFailure turns
                    // a failing HRESULT into an exception that the catch below reports.
                    IVsWindowFrame windowFrame = (IVsWindowFrame)SearchWindow.Frame;
                    Guid pos_insert = Guid.Empty;
                    windowFrame.SetFramePos(VSSETFRAMEPOS.SFP_fDockBottom, ref pos_insert, 0, 0, 0, 0);
                    ErrorHandler.ThrowOnFailure(windowFrame.Show());
                }
            }
            catch(Exception exp)
            {
                Console.Write(exp.Message);
                Configuration.ExceptionShoot(exp);
            }
        }
        // Moves the caret between a '{' and its matching '}' using the brace pairs the parser has
        // stored for the current file. Each pair is a TextSpan array holding the opening span at
        // index 0 and the closing span at index 1.
        private void OnGotoMatchBrace(object sender, EventArgs e)
        {
            try
            {
                // The text manager is taken from the language service's site rather than from the
                // package.
                IVsTextManager textmanager = this.hrcclanguage.GetService(typeof(SVsTextManager)) as IVsTextManager;
                IVsTextView textview;

                textmanager.GetActiveView(1, null, out textview);
                int line, idx;
                textview.GetCaretPos(out line, out idx);

                if (textview != null)
                {
                    Source source = this.hrcclanguage.GetSource(textview);
                    if (source == null)
                        return;
                    string FilePath = source.GetFilePath();
                    // Files the parser has not recorded braces for are left alone.
                    if (!this.hrcclanguage.Parser().Braces.ContainsKey(FilePath))
                        return;

                    List<TextSpan[]> braces = this.hrcclanguage.Parser().Braces[FilePath];
                    string FrontChar = "";
                    string BackChar = "";
                    // BackChar is the character right after the caret and FrontChar the one right
                    // before it. Each stays empty at the end or start of a line, so it cannot
                    // match a brace there.
                    if (idx < source.GetLineLength(line))
                    {
                        BackChar = source.GetText(line, idx, line, idx + 1);
                    }
                    if (idx > 0)
                    {
                        FrontChar = source.GetText(line, idx - 1, line, idx);
                    }

                    if (braces.Count > 0)
                    {
                        // Only the first pair that matches is used, and the break stops the scan
                        // once the caret has moved.
                        foreach (TextSpan[] t in braces)
                        {
                            // A caret either on an opening brace or just after it counts as a
                            // match. With '{' at column 7, a caret at column 7 matches through
                            // BackChar and one at column 8 through FrontChar. The caret then moves
                            // to the end of the closing span, and both braces are highlighted.
                            if ((FrontChar == "{" && t[0].iStartLine == line && t[0].iStartIndex + 1 == idx)
                                || (BackChar == "{" && t[0].iStartLine == line && t[0].iStartIndex == idx))
                            {
                                textview.SetCaretPos(t[1].iEndLine, t[1].iEndIndex);
                                textview.EnsureSpanVisible(t[1]);
                                textview.HighlightMatchingBrace((uint)0, (uint)2, t);
                                break;
                            }
                            else if ((BackChar == "}" && t[1].iStartLine == line && t[1].iStartIndex == idx)
                                      || (FrontChar == "}" && t[1].iStartLine == line && t[1].iStartIndex + 1 == idx))
                            {
                                // The caret is on or just after a closing brace, so it jumps back
                                // to the start of the opening brace.
                                textview.SetCaretPos(t[0].iStartLine, t[0].iStartIndex);
                                textview.EnsureSpanVisible(t[0]);
                                textview.HighlightMatchingBrace((uint)0, (uint)2, t);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Configuration.ExceptionShoot(exp);
            }
        }
        // Opens the header named on the caret's line. The parser's include list for that position
        // is tried first. If that does not finish, the quoted or angle-bracket name is resolved
        // against the source file's folder and then against the project's user paths or search
        // directories.
        private void OnOpenHeadFile(object sender, EventArgs e)
        {
            try
            {
                IVsTextManager textmanager = GetService(typeof(SVsTextManager)) as IVsTextManager;
                IVsTextView textview;

                textmanager.GetActiveView(1, null, out textview);
                int line, idx;
                textview.GetCaretPos(out line, out idx);

                IVsTextLines textlines;
                textview.GetBuffer(out textlines);
                // idx is overwritten with the line length, so the whole line is read. The token
                // lookup below also uses the end of the line rather than the caret column.
                textlines.GetLengthOfLine(line, out idx);

                string Line = "", headfile = "", Path = "", FilePath = "";
                textlines.GetLineText(line, 0, line, idx, out Line);

                //近邻搜索
                EVMERIALanguageService lang = GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                // Requesting the service through GetService creates it if needed and sets
                // hrcclanguage, which the fallback search below depends on.
                Source source = lang.GetSource(textview);
                if (source != null) 
                {
                    TokenInfo filename = source.GetTokenInfo(line, idx);//#include <文件名>

                    string fileName = source.GetFilePath();
                    int cnt = 0;
                    // The parser calls take one-based positions, hence line + 1 and StartIndex +
                    // 1. A return of 0 is the success case, and a count of zero skips straight to
                    // the fallback search.
                    if (0 == ParserBase.GetIncludedFileCount(fileName, line + 1, filename.StartIndex + 1, ref cnt) && 0 < cnt)
                    {
                        ParserBase.PosInfo[] PosInfo = new ParserBase.PosInfo[cnt];
                        if (0 == ParserBase.GetIncludedFileList(fileName, line + 1, filename.StartIndex + 1, PosInfo, cnt))
                        {
                            // With exactly one candidate, the file opens only if it exists on
                            // disk. If it does not exist, control falls through to the fallback
                            // search.
                            if (1 == cnt)
                            {
                                string tmpFile = EVMERIAParser.GetStr(PosInfo[0].FileSID);
                                bool extflag = false;
                                if (File.Exists(tmpFile))
                                {
                                    extflag = true;
                                }
                                if (extflag)
                                {
                                    // Round-tripping through Uri normalizes the path. "C:\My
                                    // Dir\a.h" has the AbsolutePath "C:/My%20Dir/a.h", which
                                    // decodes to "C:/My Dir/a.h" and becomes "C:\My Dir\a.h" once
                                    // the separators are replaced.
                                    Uri uri = new Uri(tmpFile);
                                    string uripath = HttpUtility.UrlDecode(uri.AbsolutePath);
                                    uripath = uripath.Replace('/', System.IO.Path.DirectorySeparatorChar);
                                    tmpFile = uripath;
                                    
                                    IVsWindowFrame windowFrame = null;
                                    IVsUIHierarchy hierarchy;
                                    uint itemid;
                                    Guid guid = VSConstants.LOGVIEWID_Code;
                                    VsShellUtilities.OpenDocument(this, tmpFile, guid, out hierarchy, out itemid, out windowFrame);
                                    if (windowFrame != null)
                                    {
                                        windowFrame.Show();
                                    }
                                    return;
                                }
                            }
                            else
                            {
                                // Duplicates and files missing on disk are dropped, so the count
                                // below counts distinct existing headers.
                                List<string> files = new List<string>();
                                foreach(ParserBase.PosInfo pInfo in PosInfo)
                                {
                                    string file = EVMERIAParser.GetStr(pInfo.FileSID);
                                    if (!files.Contains(file) && File.Exists(file))
                                    {
                                        files.Add(file);
                                    }
                                }

                                // A single distinct header opens directly, and the method returns
                                // without trying the fallback.
                                if (1 == files.Count)
                                {
                                    Path = files[0];
                                    Uri uri = new Uri(Path);
                                    string uripath = HttpUtility.UrlDecode(uri.AbsolutePath);
                                    uripath = uripath.Replace('/', System.IO.Path.DirectorySeparatorChar);
                                    Path = uripath;

                                    IVsWindowFrame windowFrame = null;
                                    IVsUIHierarchy hierarchy;
                                    uint itemid;
                                    Guid guid = VSConstants.LOGVIEWID_Code;
                                    VsShellUtilities.OpenDocument(this, Path, guid, out hierarchy, out itemid, out windowFrame);
                                    if (windowFrame != null)
                                    {
                                        windowFrame.Show();
                                    }
                                    return;
                                }
                                else
                                {
                                    // With zero or several distinct headers, the list goes to the
                                    // OpenHeaderWindow docked at the bottom so the user can
                                    // choose.
                                    OpenHeaderWindow Window = (OpenHeaderWindow)FindToolWindow(typeof(OpenHeaderWindow), 0, true);
                                    if (Window == null || Window.Frame == null)
                                    {
                                        throw new NotSupportedException("Find Exceptions...");
                                    }
                                    Window.Initialize(this, files);
                                    
                                    IVsWindowFrame windowFrame = (IVsWindowFrame)Window.Frame;
                                    Guid pos_insert = Guid.Empty;
                                    windowFrame.SetFramePos(VSSETFRAMEPOS.SFP_fDockBottom, ref pos_insert, 0, 0, 0, 0);
                                    ErrorHandler.ThrowOnFailure(windowFrame.Show());
                                    return;
                                }
                            }
                            
                        }
                    }
                }
                
                //非近邻搜索
                //访问工程头文件
                string PrjsName = hrcclanguage.Parser().GetCurrentProject(hrcclanguage, hrcclanguage.GetSource(textlines).GetFilePath());
                // A line containing a double quote is treated as a quoted include even if it also
                // contains '<'.
                if (Line.Contains("\""))
                {
                    // The name is the text between the first quote and the next one. For #include
                    // "sub/foo.h" that is "sub/foo.h".
                    headfile = Line.Substring(Line.IndexOf('"') + 1);//获取旮沓头文件
                    headfile = headfile.Substring(0, headfile.IndexOf('"'));
                    // If the regex does not match, Path and FilePath keep their earlier values and
                    // nothing opens below unless a path was set before.
                    Match m = HeadFile.Match(headfile);
                    string addrfile = "";
                    if (m.Success)
                    {
                        // The directory part has its forward slashes turned into backslashes, so
                        // "sub/" becomes "sub\". It is then joined after the source file's folder.
                        headfile = m.Result("${file}");
                        addrfile = m.Result("${dir}");      
                        addrfile = addrfile.Replace("/","\\");

                        if (addrfile == "")
                        {
                            Path = System.IO.Path.GetDirectoryName(hrcclanguage.GetSource(textlines).GetFilePath()) + "\\" + headfile;//头文件当前路径下
                        }
                        else
                        {
                            Path = System.IO.Path.GetDirectoryName(hrcclanguage.GetSource(textlines).GetFilePath()) + "\\" + addrfile + "\\" + headfile;//头文件当前路径下
                        }

                        // The project's user paths are searched only when the header is missing
                        // next to the source file. Files outside any project stop here with a
                        // message box.
                        if (!File.Exists(Path))
                        {
                            //UserPath
                            if (PrjsName == "")
                            {
                                MessageBox.Show("文件不属于当前解决方案且当前目录无法搜索到头文件");
                                return;               
                            }
                            if (hrcclanguage.UserPath().ContainsKey(PrjsName))
                            {
                                foreach (string s in hrcclanguage.UserPath()[PrjsName])
                                {
                                    // A separator is inserted only when the search path does not
                                    // already end with a backslash. So "C:\inc" plus "foo.h" and
                                    // "C:\inc\" plus "foo.h" both give "C:\inc\foo.h".
                                    if (s[s.Length - 1] != '\\')
                                    {
                                        if (addrfile == "")
                                        {
                                            Path = s + "\\" + headfile;
                                        }
                                        else
                                        {
                                            Path = s + "\\" + addrfile + "\\" + headfile;
                                        }
                                    }
                                    else
                                    {
                                        if (addrfile == "")
                                        {
                                            Path = s + headfile;
                                        }
                                        else
                                        {
                                            Path = s + addrfile + "\\" + headfile;
                                        }
                                    }

                                    if (File.Exists(Path))
                                    {
                                        FilePath = Path;
                                        break;
                                    }
                                }
                            }
                        }

                        // FilePath ends up as the last path tried, whether or not it exists. The
                        // existence check before opening filters out a miss.
                        FilePath = Path;
                    }

                }
                else if (Line.Contains("<"))
                {
                    // The name is the text between the first '<' and the next '>'. For #include
                    // <stdio.h> that is "stdio.h".
                    headfile = Line.Substring(Line.IndexOf('<') + 1);//获取旮沓头文件
                    headfile = headfile.Substring(0, headfile.IndexOf('>'));

                    // The source file's own folder is tried first, and the project's search
                    // directories only if the file is not there.
                    Path = System.IO.Path.GetDirectoryName(hrcclanguage.GetSource(textlines).GetFilePath()) + "\\" + headfile;//头文件当前路径下
                    if (!File.Exists(Path))
                    {
                        //SearchPath
                        if (PrjsName == "")
                        {
                            MessageBox.Show("文件不属于当前解决方案且当前目录无法搜索到头文件");
                            return;               
                        }
                        // Projects with no entry in SearchDirectories get no further search.
                        if (hrcclanguage.SearchDirectories().ContainsKey(PrjsName))
                        {
                            foreach (string s in hrcclanguage.SearchDirectories()[PrjsName])
                            {
                                // This uses the same trailing-backslash rule as the user path loop
                                // above.
                                if (s[s.Length - 1] != '\\')
                                {
                                    Path = s + "\\" + headfile;
                                }
                                else
                                {
                                    Path = s + headfile;
                                }
                                if (File.Exists(Path))
                                {
                                    FilePath = Path;
                                    break;
                                }
                            }
                        }
                    }

                    // As in the quoted branch, the last candidate becomes FilePath, and the check
                    // below decides whether anything opens.
                    FilePath = Path;
                }

                // FilePath stays empty when the line has neither a quote nor '<', so nothing opens
                // in that case.
                if (FilePath != "" && File.Exists(FilePath))
                {
                   Uri uri = new Uri(FilePath);
                   string uripath = HttpUtility.UrlDecode(uri.AbsolutePath);
                   uripath = uripath.Replace('/', System.IO.Path.DirectorySeparatorChar);
                   FilePath = uripath;
                                                
                    IVsWindowFrame windowFrame = null;
                    IVsUIHierarchy hierarchy;
                    uint itemid;
                    Guid guid = VSConstants.LOGVIEWID_Code;
                    VsShellUtilities.OpenDocument(this, FilePath, guid, out hierarchy, out itemid, out windowFrame);
                    if (windowFrame != null)
                    {
                        windowFrame.Show();
                    }
                }

            }
            catch(Exception exp)
            {
                Configuration.ExceptionShoot(exp);
            }
        }
        // Jumps to the definition of the identifier under the caret. ParseGoTo records the target
        // file and span inside the parser, and GetGotoFile and GetGotoSpan read them back
        // afterwards. The target file is opened, and a Goto parse request is built for its primary
        // view at the found position.
        private void OnGotoDefine(object sender, EventArgs e)
        {
            try
            {
                IVsTextManager textmanager = GetService(typeof(SVsTextManager)) as IVsTextManager;
                IVsTextView textview = null;
                if (textmanager != null)
                {
                    textmanager.GetActiveView(1, null, out textview);
                }
                if (textview != null)
                {
                    int line, idx;
                    textview.GetCaretPos(out line, out idx);
                    int startpos;
                    EVMERIALanguageService lang = GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                    Source source = lang.GetSource(textview);
                    if (source != null)
                    {
                        TokenInfo info = source.GetTokenInfo(line, idx);
                        // Only identifier tokens start a jump; for keywords, comments or other
                        // tokens nothing happens.
                        if (info != null && info.Type == TokenType.Identifier)
                        {
                            startpos = idx;
                            string name = "";
                            textview.GetTextStream(line, info.StartIndex, line, info.EndIndex + 1, out name);
                            // This call must come before GetGotoFile and GetGotoSpan, which return
                            // the parser's stored result.
                            lang.Parser().ParseGoTo(source.GetFilePath(), name, line, info.StartIndex, line, startpos, lang);

                            #region
                            //打开文件

                            IVsWindowFrame windowFrame = null;
                            IVsUIHierarchy hierarchy;
                            uint itemid;
                            Guid guid = VSConstants.LOGVIEWID_Code;
                            VsShellUtilities.OpenDocument(this, lang.Parser().GetGotoFile(), guid, out hierarchy, out itemid, out windowFrame);
                            if (windowFrame != null)
                            {
                                windowFrame.Show();
                            }

                            IVsTextView gotoView = null;
                            IntPtr ppView;
                            Guid IID_IVsTextView = typeof(IVsCodeWindow).GUID;
                            // The interface requested from the frame is IVsCodeWindow, so the
                            // returned pointer is wrapped as a code window and its primary view
                            // receives the goto request.
                            windowFrame.QueryViewInterface(ref IID_IVsTextView, out ppView);

                            IVsCodeWindow codewindow = (IVsCodeWindow)Marshal.GetObjectForIUnknown(ppView);
                            codewindow.GetPrimaryView(out gotoView);

                            // This is the full text of the target line, used to tell whether the
                            // definition sits on an #undef line.
                            string strForUnDef = lang.GetSource(lang.Parser().GetGotoFile()).GetLine(lang.Parser().GetGotoSpan().iStartLine);
                            TextSpan OpenFileSpan = new TextSpan();
                            ParseRequest gotorequest = null;//请求分析

                            // The service's goto span mode is switched before the parse request is
                            // created and run.
                            lang.UpdateGotoSpan(EVMERIALanguageService.GOTOSPAN.SEARCHSYMBOL);

                            {
                                 source = (Source)lang.GetSource(lang.Parser().GetGotoFile());
                                string strline =  source.GetText();//获取宏定义所在文件内容文本
                                #region
                                // On an #undef line for which the parser reports a find, the span
                                // columns are shifted by the position of the name within that
                                // line.
                                if (strForUnDef.Contains("#undef") && lang.Parser().GotoFind())//在原文件前面找到了宏定义则进行宏展开
                                {
                                    // As a worked case, with name FOO at column 7 of "#undef FOO"
                                    // and a goto span of 0 to 3, the new span runs from column 7
                                    // to column 10 on the goto span's start line.
                                    OpenFileSpan.iStartIndex = strForUnDef.IndexOf(name) + lang.Parser().GetGotoSpan().iStartIndex;//跳转处头
                                    OpenFileSpan.iEndIndex = strForUnDef.IndexOf(name) + lang.Parser().GetGotoSpan().iEndIndex;//跳转处尾
                                    OpenFileSpan.iStartLine = OpenFileSpan.iEndLine = lang.Parser().GetGotoSpan().iStartLine;

                                    TokenInfo DefInfo = new TokenInfo(OpenFileSpan.iStartIndex, OpenFileSpan.iEndIndex, TokenType.Identifier);

                                    gotorequest = lang.CreateParseRequest(source, OpenFileSpan.iStartLine, OpenFileSpan.iStartIndex, DefInfo,
                                                                            strline, lang.Parser().GetGotoFile(), ParseReason.Goto, gotoView);//动态创建解析请求

                                    // ParseSource runs the request at once, and its result is
                                    // stored in the request's Scope.
                                    gotorequest.Scope = lang.ParseSource(gotorequest);

                                }
                                #endregion
                                else
                                {
                                    // In the usual case, the span the parser stored is used
                                    // unchanged as the token position for the request.
                                    TokenInfo DefInfo = new TokenInfo(lang.Parser().GetGotoSpan().iStartIndex, lang.Parser().GetGotoSpan().iEndIndex, TokenType.Identifier);

                                    gotorequest = lang.CreateParseRequest(source, lang.Parser().GetGotoSpan().iStartLine,
                                                                            lang.Parser().GetGotoSpan().iStartIndex, DefInfo,
                                                                            strline, lang.Parser().GetGotoFile(), ParseReason.Goto, gotoView);//动态创建解析请求
                                    gotorequest.Scope = lang.ParseSource(gotorequest);

                                }

                            }
                          
                            #endregion
                        }
                    }

                }
            }
            catch(Exception exp)
            {
                Configuration.ExceptionShoot(exp);
            }
        }


        #region IOleComponent Members
        // Builds the language service for this package only; requests from other containers or for
        // other types get null. The service is created on every call, but the component
        // registration happens only once.
        private object CreateService(IServiceContainer container, Type serviceType)
        {
            if (container != this)
            {
                return null;
            }

            if (serviceType == typeof(EVMERIALanguageService))
            {
                // The service is sited on the package so that its own GetService calls reach the
                // shell.
                hrcclanguage = new EVMERIALanguageService();
                hrcclanguage.SetSite(this);

                IOleComponentManager mgr = GetService(typeof(SOleComponentManager)) as IOleComponentManager;
                // Registering once lets the component manager call FDoIdle, which is how the
                // language service gets its idle-time processing.
                if (componentID == 0 && mgr != null)
                {
                    OLECRINFO[] crinfo = new OLECRINFO[1];

                    crinfo[0].cbSize = (uint)Marshal.SizeOf(typeof(OLECRINFO));
                    // The flags ask for idle time, including periodic idle time. With
                    // uIdleTimeInterval set to 1000, periodic idle calls come about once per
                    // second.
                    crinfo[0].grfcrf = (uint)_OLECRF.olecrfNeedIdleTime |
                                       (uint)_OLECRF.olecrfNeedPeriodicIdleTime;
                    crinfo[0].grfcadvf = (uint)_OLECADVF.olecadvfModal |
                                         (uint)_OLECADVF.olecadvfRedrawOff |
                                         (uint)_OLECADVF.olecadvfWarningsOff;
                    crinfo[0].uIdleTimeInterval = 1000;
                    mgr.FRegisterComponent(this, crinfo, out componentID);
                }

                return hrcclanguage;
            }
            return null;
        }
        #endregion

        #region IOleComponent Members
        // Returning 1 lets any modal message loop keep running.
        public int FContinueMessageLoop(uint uReason, IntPtr pvLoopData, MSG[] pMsgPeeked)
        {
            return 1;
        }

        // Forwards idle time to the language service, telling it whether this is a periodic idle
        // call, and returns 0 so no further idle time is requested.
        public int FDoIdle(uint grfidlef)
        {
            EVMERIALanguageService service = GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
            if (service != null)
            {
                // Whether the periodic flag is set is worked out by masking grfidlef with
                // oleidlefPeriodic.
                service.OnIdle((grfidlef & (uint)_OLEIDLEF.oleidlefPeriodic) != 0);
            }
            return 0;
        }

        // Returning 0 means the package does not handle or translate any message.
        public int FPreTranslateMessage(MSG[] pMsg)
        {
            return 0;
        }

        // Returning 1 never blocks shutdown.
        public int FQueryTerminate(int fPromptUser)
        {
            return 1;
        }

        public int FReserved1(uint dwReserved, uint message, IntPtr wParam, IntPtr lParam)
        {
            return 1;
        }

        // The component has no window, so no handle is returned.
        public IntPtr HwndGetWindow(uint dwWhich, uint dwReserved)
        {
            return IntPtr.Zero;
        }

        // Activation and state changes need no handling, so these members and Terminate return at
        // once.
        public void OnActivationChange(IOleComponent pic, int fSameComponent, OLECRINFO[] pcrinfo, int fHostIsActivating, OLECHOSTINFO[] pchostinfo, uint dwReserved)
        {
            return;
        }

        public void OnAppActivate(int fActive, uint dwOtherThreadID)
        {
            return;
        }

        public void OnEnterState(uint uStateID, int fEnter)
        {
            return;
        }

        public void OnLoseActivation()
        {
            return;
        }

        public void Terminate()
        {
            return;
        }
        #endregion

    }
}
