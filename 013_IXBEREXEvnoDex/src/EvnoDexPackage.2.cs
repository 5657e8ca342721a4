/*
 * Visual Studio package that registers a C/C++ language service for .c, .cpp and .h files, two
 * tool windows and four editor commands, and feeds the language service from the shell's idle
 * loop. The constructor adds a creator callback, and CreateService builds the language service on
 * first request, stores it in hrcclanguage and registers the package as an OLE component so
 * FDoIdle can pass idle time on to it. Initialize wires the commands, clears the previous log
 * folder and loads the language configuration. Each command handler reads the active text view and
 * caret, asks the language service's parser for symbols, brace pairs, include targets or
 * definitions, and then moves the caret, opens a document or fills a tool window. Exceptions
 * inside handlers are caught and passed to Configuration.ExceptionShoot instead of propagating to
 * the shell.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using Microsoft.Win32;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.OLE.Interop;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using MSVSIP = Microsoft.VisualStudio.Shell.Interop;

namespace IXBEREX.EvnoDex
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    ///
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the 
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell.
    ///
    /// ProvideService and ProvideLanguageService attributes is relevant 
    /// for the CreateService method and help configuring the Visual Studio
    /// environment to know that the package is going to deliver much more services than what it's
    /// declaring in metadata.
    /// 
    /// PackageRegistration attribute simply registers the package without further action from the
    /// developer.
    /// 
    /// InstalledProductRegistration attribute is used to register the information needed to show 
    /// the this package in the Help/About dialog of Visual Studio.
    /// http://msdn.microsoft.com/en-us/library/bb166474.aspx
    /// </summary>
    [ProvideLanguageService(typeof(EVMERIALanguageService), "C Language", 0,
        CodeSense = true,
        EnableCommenting = true,
        MatchBraces = true,
        ShowCompletion = true,
        ShowMatchingBrace = true,
        MatchBracesAtCaret = true,
        AutoOutlining = true,
        EnableAsyncCompletion = true,
        EnableFormatSelection = true,
        QuickInfo = true,
        ShowDropDownOptions = true,
        RequestStockColors = true,
        CodeSenseDelay = 0)]
    [ProvideToolWindow(typeof(FindSymbolWindow))]
    [ProvideToolWindow(typeof(OpenHeaderWindow))]
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)] // Info on this package for Help/About
    [Guid(GuidList.guidEvnoDexPkgString)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideLanguageExtension(typeof(EVMERIALanguageService), ".c")]
    [ProvideLanguageExtension(typeof(EVMERIALanguageService), ".cpp")]
    [ProvideLanguageExtension(typeof(EVMERIALanguageService), ".h")]
    [ProvideServiceAttribute(typeof(EVMERIALanguageService), ServiceName = "EVMERIA Language Service")]
    [ProvideService(typeof(EVMERIALanguageService))]
    public sealed class EvnoDexPackage : Package, IOleComponent
    {
        /// <summary>
        /// Assigned only in CreateService, when the language service is first requested. The
        /// handlers that use this field directly (find symbol, brace matching, the include
        /// fallback) depend on that request having happened; otherwise the null dereference is
        /// caught and reported like any other failure.
        /// </summary>
        private EVMERIALanguageService hrcclanguage;
        /// <summary>
        /// Cookie returned by FRegisterComponent. Zero means the package has not registered as an
        /// OLE component yet, which keeps that registration to a single time.
        /// </summary>
        private uint componentID = 0;
        /// <summary>
        /// Splits a quoted include path into a directory prefix and a header name ending in .h or
        /// .H. For "../inc/foo.h" the dir group is "../inc/" and the file group is "foo.h". The
        /// match is unanchored, so text around the path is ignored.
        /// </summary>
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
            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Entering constructor for: {0}", this.ToString()));
            try
            {
                // Passing true to AddService promotes the service to the parent provider, so the
                // shell as well as this package can request EVMERIALanguageService. The callback
                // defers construction until the first request.
                ServiceCreatorCallback callback = new ServiceCreatorCallback(CreateService); //注册CreateService回调函数
                ((IServiceContainer)this).AddService(typeof(EVMERIALanguageService), callback, true); //添加服务方法
            }
            catch (Exception e)
            {
                // Failures here are printed and reported but not rethrown, so the package still
                // loads without the language service.
                Console.Write(e.StackTrace);
                Configuration.ExceptionShoot(e);
            }
        }

        #region Package Members
        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        protected override void Initialize()
        {
            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Entering Initialize() of: {0}", this.ToString()));
            // Called before GetService so that the MPF base setup of the package, including its
            // service container, is in place.
            base.Initialize();

            // Add our command handlers for menu (commands must exist in the .vsct file)
            OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            // When no menu command service is available, the commands are not registered and
            // initialization goes on.
            if (null != mcs)
            {
                // Create the command for the menu item.
                CommandID menuFindAllSymbol = new CommandID(GuidList.guidEvnoDexCmdSet, (int)PkgCmdIDList.cmdFindAllSymbol);
                // Each command binds an ID from the package command set to a handler in this
                // class. All four are added with Visible set to false.
                MenuCommand menuFindAllSymbolItem = new MenuCommand(OnFindAllReference, menuFindAllSymbol);
                menuFindAllSymbolItem.Visible = false;
                mcs.AddCommand(menuFindAllSymbolItem);

                CommandID menuFindBrace = new CommandID(GuidList.guidEvnoDexCmdSet, (int)PkgCmdIDList.cmdFindBrace);
                MenuCommand menuFindBraceItem = new MenuCommand(OnGotoMatchBrace, menuFindBrace);
                menuFindBraceItem.Visible = false;
                mcs.AddCommand(menuFindBraceItem);

                CommandID menuOpenfile = new CommandID(GuidList.guidEvnoDexCmdSet, (int)PkgCmdIDList.cmdOpenFile);
                MenuCommand menuOpenfileItem = new MenuCommand(OnOpenHeadFile, menuOpenfile);
                menuOpenfileItem.Visible = false;
                mcs.AddCommand(menuOpenfileItem);

                CommandID menugotodefine = new CommandID(GuidList.guidEvnoDexCmdSet, (int)PkgCmdIDList.cmdgotodefine);
                MenuCommand menugodefineItem = new MenuCommand(OnGotoDefine, menugotodefine);
                menugodefineItem.Visible = false;
                mcs.AddCommand(menugodefineItem);
            }
            // Configuration paths come from the folder that holds this assembly. The log path is
            // that folder plus \Log\LanguageService.
            Configuration.WorkDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            Configuration.LogPath = Configuration.WorkDirectory + @"\Log\LanguageService";
            // delete the old log
            if (Directory.Exists(Configuration.LogPath)) Directory.Delete(Configuration.LogPath, true);
            // The log directory and everything under it are removed recursively each time the
            // package initializes.
            if (Directory.Exists(Configuration.LogPath)) Directory.Delete(Configuration.LogPath, true);
            
            // A failed configuration read is reported and printed, but Initialize still completes
            // and the package stays loaded.
            bool readok = Configuration.ReadLanguageConfig();
            if (!readok)
            {
                Configuration.ExceptionShoot(new Exception("Read LanguageService ConfigFile Failed."));
                Console.WriteLine("Read LanguageService ConfigFile Failed.");
            }
        }
        #endregion
        #region event hander
        /// <summary>
        /// This function is the callback used to execute a command when the a menu item is clicked.
        /// See the Initialize method to see how the menu item is associated to this function using
        /// the OleMenuCommandService service and the MenuCommand class.
        /// </summary>
        private void OnFindAllReference(object sender, EventArgs e)
        {
            // Get Current Active View
            try
            {
                // Finds occurrences of the token under the caret, or of the selected text, and
                // shows them in the FindSymbolWindow docked at the bottom. Passing 1 to
                // GetActiveView asks for the view that has focus.
                IVsTextManager txtmgr = GetService(typeof(SVsTextManager)) as IVsTextManager;
                IVsTextView vstextview;
                txtmgr.GetActiveView(1, null, out vstextview);
                Source src = hrcclanguage.GetSource(vstextview);
                // Get Current Cursor Position
                int line, col;
                vstextview.GetCaretPos(out line, out col);
                // Get Current Token Info
                if (src != null)
                {
                    TokenInfo tokeninfo = src.GetTokenInfo(line, col);
                    string strcall = "";
                    // TokenInfo.EndIndex is inclusive, so reading up to EndIndex + 1 yields the
                    // whole token. A token on columns 4 to 7 is read with the range 4 to 8, which
                    // gives its four characters.
                    vstextview.GetTextStream(line, tokeninfo.StartIndex, line, tokeninfo.EndIndex + 1, out strcall);

                    string selectstr;
                    vstextview.GetSelectedText(out selectstr);
                    // Passing true makes FindToolWindow create the window if it does not exist
                    // yet. A missing window or frame aborts through the catch below.
                    FindSymbolWindow window = FindToolWindow(typeof(FindSymbolWindow), 0, true) as FindSymbolWindow;
                    if (window == null || window.Frame == null)
                    {
                        throw new NotSupportedException("Find Exceptions...");
                    }
                    // Identifiers and keywords are searched by the token text at its start column.
                    // Any other token falls back to the current selection. With neither, the
                    // window is shown without being reinitialized.
                    if (tokeninfo.Type == TokenType.Identifier || tokeninfo.Type == TokenType.Keyword)
                    {
                        List<symbol> _symList;
                        hrcclanguage.Parser().ParseSymbol(strcall, src.GetFilePath(), src.GetText(), line, tokeninfo.StartIndex, this, out _symList);
                        window.Initilize(this, strcall, _symList);
                    }
                    else
                    {
                        if(selectstr != "")
                        {
                            int sline, scol, eline, ecol;
                            vstextview.GetSelection(out sline, out scol, out eline, out ecol);
                            int Sline = sline > eline ? eline : sline;
                            int Scol = sline > eline ? ecol : scol;
                            List<symbol> _symList;
                            hrcclanguage.Parser().ParseSymbol(selectstr, src.GetFilePath(), src.GetText(), Sline, Scol, this, out _symList);
                            window.Initilize(this, selectstr, _symList); 
                        }
                    }
                    IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
                    Guid g = Guid.Empty;
                    // Docks the frame at the bottom before showing it. ThrowOnFailure turns a
                    // failing Show HRESULT into an exception that the catch below handles.
                    windowFrame.SetFramePos(VSSETFRAMEPOS.SFP_fBottom, ref g, 0, 0, 0, 0);
                    Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(windowFrame.Show());
                }
            }
            catch (Exception exception)
            {
                Console.Write(exception.Message);
                Configuration.ExceptionShoot(exception);
            }
        }
        /// <summary>
        /// Moves the caret between a brace and its partner, using brace pairs that the parser
        /// stores for each file path. Each entry holds two spans: index 0 for the opening brace and
        /// index 1 for the closing one. Files that the parser has not recorded are ignored.
        /// </summary>
        private void OnGotoMatchBrace(object sender, EventArgs e)
        {
            try
            {
                IVsTextManager txtmgr = hrcclanguage.GetService(typeof(SVsTextManager)) as IVsTextManager;
                IVsTextView vstextview;
                txtmgr.GetActiveView(1, null, out vstextview);
                int line, col;
                vstextview.GetCaretPos(out line, out col);

                if (vstextview != null)
                {
                    // Retrieve the source object for this cursor position
                    Source source = hrcclanguage.GetSource(vstextview);
                    if (source == null) return;

                    string filepath = source.GetFilePath();
                    if (!hrcclanguage.Parser().Braces.ContainsKey(filepath))
                        return;
                    List<TextSpan[]> braces = hrcclanguage.Parser().Braces[filepath];
                    string beforeCursor = "", afterCursor = "";
                    // The characters on each side of the caret are read separately. The guards
                    // leave beforeCursor empty at column 0 and afterCursor empty at the end of the
                    // line.
                    if (col < source.GetLineLength(line))
                        afterCursor = source.GetText(line, col, line, col + 1);
                    if (col > 0)
                        beforeCursor = source.GetText(line, col - 1, line, col);
                    if (braces.Count > 0)
                    {
                        foreach (TextSpan[] span in braces)
                        {
                            // The caret counts as being on an opening brace when it sits just
                            // before or just after it. For a "{" at column 8, caret column 8 or 9
                            // matches, and the caret jumps to the end of the closing span.
                            if ((beforeCursor == "{" && span[0].iStartLine == line && span[0].iStartIndex + 1 == col)
                            || (afterCursor == "{" && span[0].iStartLine == line && span[0].iStartIndex == col))
                            {
                                vstextview.SetCaretPos(span[1].iEndLine, span[1].iEndIndex);
                                vstextview.EnsureSpanVisible(span[1]);
                                vstextview.HighlightMatchingBrace(0, 2, span);
                                return;
                            }
                            // Mirror case for a closing brace, which sends the caret to the start
                            // of the opening span. HighlightMatchingBrace receives both spans of
                            // the pair.
                            if ((afterCursor == "}" && span[1].iStartLine == line && span[1].iStartIndex == col)
                            || (beforeCursor == "}" && span[1].iStartLine == line && span[1].iStartIndex + 1 == col))
                            {
                                vstextview.SetCaretPos(span[0].iStartLine, span[0].iStartIndex);
                                vstextview.EnsureSpanVisible(span[0]);
                                vstextview.HighlightMatchingBrace(0, 2, span);
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Configuration.ExceptionShoot(exception);
            }
        }
        /// <summary>
        /// Opens the header named on the caret's line. The parser's include lookup is tried first.
        /// If that yields no usable file, the line text is read as a quoted or angle-bracket
        /// include and searched for on disk.
        /// </summary>
        private void OnOpenHeadFile(object sender, EventArgs e)
        {
            try
            {
                IVsTextManager txtmgr = GetService(typeof(SVsTextManager)) as IVsTextManager;
                IVsTextView vstextview;
                txtmgr.GetActiveView(1, null, out vstextview);
                int line, col;
                vstextview.GetCaretPos(out line, out col);

                IVsTextLines lines;
                vstextview.GetBuffer(out lines);
                // col is overwritten with the line's length, so the whole line is read into
                // strprefix and the token lookup below uses the end of the line.
                lines.GetLengthOfLine(line, out col);

                string strprefix = "";
                string strcontents = "";
                string strfile = "";

                lines.GetLineText(line, 0, line, col, out strprefix);
                var srcview = GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                Source src = srcview.GetSource(vstextview);
                if (src != null)
                {
                    TokenInfo tokeninfo = src.GetTokenInfo(line, col);
                    string currentfile = src.GetFilePath();

                    int countOfIncludedFiles = 0;
                    // Two-call pattern: the first call returns the number of included files at
                    // this position, the array is sized from that count, and the second call fills
                    // it. A return of 0 means success. Line and column are the zero-based view
                    // position plus one.
                    if (ParserBase.GetIncludedFileCount(currentfile, line + 1, tokeninfo.StartIndex + 1, ref countOfIncludedFiles) == 0)
                    {
                        if (countOfIncludedFiles > 0)
                        {
                            ParserBase.PosInfo[] includedFiles = new ParserBase.PosInfo[countOfIncludedFiles];
                            if (ParserBase.GetIncludedFileList(currentfile, line + 1, tokeninfo.StartIndex + 1,
                                includedFiles, countOfIncludedFiles) == 0)
                            {
                                if (countOfIncludedFiles == 1)
                                {
                                    // A single result that does not exist on disk falls through to
                                    // the text-based search further down.
                                    string filepath = EVMERIAParser.GetStr(includedFiles[0].FileSID);
                                    if (File.Exists(filepath))
                                    {
                                        // The path is normalized through a Uri. For C:\my dir\a.h,
                                        // AbsolutePath is C:/my%20dir/a.h; UrlDecode restores the
                                        // space, and the slashes are turned back into the platform
                                        // separator.
                                        Uri u = new Uri(filepath);
                                        string decodedFilePath = System.Web.HttpUtility.UrlDecode(u.AbsolutePath);
                                        decodedFilePath = decodedFilePath.Replace('/', Path.DirectorySeparatorChar);
                                        filepath = decodedFilePath;
                                        IVsWindowFrame windowFrame = null;
                                        IVsUIHierarchy uiHierarchy;
                                        Guid logicalView = VSConstants.LOGVIEWID_Code;
                                        uint itemID;
                                        Microsoft.VisualStudio.Shell.VsShellUtilities.OpenDocument(this, filepath, logicalView, out uiHierarchy, out itemID, out windowFrame);
                                        if (windowFrame != null) windowFrame.Show();
                                        return;
                                    }
                                }
                                else
                                {
                                    // multiple files with same FullPath should only get one file
                                    List<string> filePath = new List<string>();
                                    // Duplicate paths and paths missing on disk are dropped before
                                    // deciding how to open the header.
                                    foreach (var file in includedFiles)
                                    {
                                        string filepath = EVMERIAParser.GetStr(file.FileSID);
                                        if (!filePath.Contains(filepath) && File.Exists(filepath))
                                        {
                                            filePath.Add(filepath);
                                        }
                                    }
                                    if (filePath.Count == 1)
                                    {
                                        string filepath = filePath[0];
                                        Uri u = new Uri(filepath);
                                        string decodedFilePath = System.Web.HttpUtility.UrlDecode(u.AbsolutePath);
                                        decodedFilePath = decodedFilePath.Replace('/', Path.DirectorySeparatorChar);
                                        filepath = decodedFilePath;
                                        IVsWindowFrame windowFrame = null;
                                        IVsUIHierarchy uiHierarchy;
                                        Guid logicalView = VSConstants.LOGVIEWID_Code;
                                        uint itemID;
                                        Microsoft.VisualStudio.Shell.VsShellUtilities.OpenDocument(this, filepath, logicalView, out uiHierarchy, out itemID, out windowFrame);
                                        if (windowFrame != null) windowFrame.Show();
                                        return;
                                    }
                                    // With zero or several distinct existing files, the
                                    // OpenHeaderWindow is filled with the list and docked at the
                                    // bottom.
                                    OpenHeaderWindow window = FindToolWindow(typeof(OpenHeaderWindow), 0, true) as OpenHeaderWindow;
                                    if (window == null || window.Frame == null)
                                    {
                                        throw new NotSupportedException("Find Exceptions...");
                                    }
                                    window.Initialize(this, filePath);
                                    IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
                                    Guid g = Guid.Empty;
                                    windowFrame.SetFramePos(VSSETFRAMEPOS.SFP_fBottom, ref g, 0, 0, 0, 0);
                                    Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(windowFrame.Show());
                                    return;
                                }
                            }
                        }
                    }
                }
                // The current file's project selects which search paths apply. An empty result
                // means the file is not in the solution, and the search then ends with a message
                // box if the header is not next to the source.
                string projfilepath = hrcclanguage.Parser().GetCurrentProject(hrcclanguage, hrcclanguage.GetSource(lines).GetFilePath());
                if (strprefix.Contains("\""))
                {
                    // The include name is the text between the first two double quotes on the
                    // line, so #include "sub/x.h" gives sub/x.h. A line with only one quote makes
                    // Substring throw, and the exception lands in the catch.
                    strcontents = strprefix.Substring(strprefix.IndexOf('"') + 1);
                    strcontents = strcontents.Substring(0, strcontents.IndexOf('"'));
                    Match M = HeadFile.Match(strcontents);
                    if (M.Success)
                    {
                        // Only the header name and its directory prefix are kept. The prefix has
                        // forward slashes turned into backslashes and is tried first relative to
                        // the current source file's folder.
                        strcontents = M.Result("${file}");
                        string dir = M.Result("${dir}");
                        dir = dir.Replace("/", "\\");
                        if (dir == "")
                        {
                            strfile = System.IO.Path.GetDirectoryName(hrcclanguage.GetSource(lines).GetFilePath()) + "\\" + strcontents;
                        }
                        else
                        {
                            strfile = System.IO.Path.GetDirectoryName(hrcclanguage.GetSource(lines).GetFilePath()) + "\\" + dir + "\\" + strcontents;
                        }
                        if (!System.IO.File.Exists(strfile))
                        {
                            if (projfilepath == "")
                            {
                                System.Windows.Forms.MessageBox.Show("文件不属于当前解决方案且当前目录无法搜索到头文件");
                                return;
                            }
                            // Falls back to the project's user include paths, adding a backslash
                            // only when a path lacks a trailing one. The loop stops at the first
                            // candidate that exists; otherwise strfile keeps the last candidate,
                            // which fails the final existence check.
                            if (hrcclanguage.UserPath().Count > 0)
                            {
                                foreach (string path in hrcclanguage.UserPath()[projfilepath])
                                {
                                    if (path[path.Length - 1] != '\\')
                                    {
                                        if (dir == "")
                                        {
                                            strfile = path + "\\" + strcontents;
                                        }
                                        else
                                        {
                                            strfile = path + "\\" + dir + "\\" + strcontents;
                                        }
                                    }
                                    else
                                    {
                                        if (dir == "")
                                        {
                                            strfile = path + strcontents;
                                        }
                                        else
                                        {
                                            strfile = path + dir + "\\" + strcontents;
                                        }
                                    }
                                    if (System.IO.File.Exists(strfile))
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                    }
                }
                else if (strprefix.Contains("<"))
                {
                    // Angle-bracket includes take the text between the first < and the following
                    // >. That name is tried next to the source file and then in the project's
                    // search directories.
                    strcontents = strprefix.Substring(strprefix.IndexOf('<') + 1);
                    strcontents = strcontents.Substring(0, strcontents.IndexOf('>'));
                    strfile = System.IO.Path.GetDirectoryName(hrcclanguage.GetSource(lines).GetFilePath()) + "\\" + strcontents;
                    if (!System.IO.File.Exists(strfile))
                    {
                        if (projfilepath == "")
                        {
                            System.Windows.Forms.MessageBox.Show("文件不属于当前解决方案且当前目录无法搜索到头文件");
                            return;
                        }
                        if (hrcclanguage.SearchDirectories().Count > 0)
                        {
                            foreach (string subpath in hrcclanguage.SearchDirectories()[projfilepath])
                            {
                                if (subpath[subpath.Length - 1] != '\\') strfile = subpath + "\\" + strcontents;
                                else strfile = subpath + strcontents;
                                if (System.IO.File.Exists(strfile))
                                {
                                    break;
                                }
                            }
                        }

                    }
                }
                // Only an existing path is opened, after the same Uri and decode normalization
                // used for parser results.
                if (strfile != "" && File.Exists(strfile))
                {
                    Uri u = new Uri(strfile);
                    string decodedFilePath = System.Web.HttpUtility.UrlDecode(u.AbsolutePath);
                    decodedFilePath = decodedFilePath.Replace('/', Path.DirectorySeparatorChar);
                    strfile = decodedFilePath;
                    IVsWindowFrame windowFrame = null;
                    IVsUIHierarchy uiHierarchy;
                    Guid logicalView = VSConstants.LOGVIEWID_Code;
                    uint itemID;
                    Microsoft.VisualStudio.Shell.VsShellUtilities.OpenDocument(this, strfile, logicalView, out uiHierarchy, out itemID, out windowFrame);
                    if (windowFrame != null) windowFrame.Show();
                }
            }
            catch (Exception exception)
            {
                Configuration.ExceptionShoot(exception);
            }
        }
        /// <summary>
        /// Jumps to the definition of the identifier under the caret. ParseGoTo records the target
        /// file and span in the parser, and the later GetGotoFile, GetGotoSpan and GotoFind calls
        /// read that state, so they must come after it.
        /// </summary>
        private void OnGotoDefine(object sender, EventArgs e)
        {
            try
            {

                IVsTextManager txtmgr = GetService(typeof(SVsTextManager)) as IVsTextManager;
                IVsTextView vstextview = null;
                if (txtmgr != null) txtmgr.GetActiveView(1, null, out vstextview);
                if (vstextview != null)
                {
                    int line, col;
                    vstextview.GetCaretPos(out line, out col);
                    EVMERIALanguageService _srcview = GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                    // Retrieve the source object for this cursor position
                    Source source = _srcview.GetSource(vstextview);
                    if (source != null)
                    {
                        TokenInfo info = source.GetTokenInfo(line, col);
                        if (info != null && info.Type == TokenType.Identifier)
                        {
                            int col_ = col;
                            string strprefix = "";
                            vstextview.GetTextStream(line, info.StartIndex, line, info.EndIndex + 1, out strprefix);
                            // The parser gets the token text, its start column and the caret
                            // column on the same line.
                            _srcview.Parser().ParseGoTo(source.GetFilePath(), strprefix, line, info.StartIndex, line, col_, _srcview);

                            IVsUIHierarchy uiHierarchy;
                            uint uiItemId;
                            IVsWindowFrame windowFrame = null;
                            Guid logicalView = VSConstants.LOGVIEWID_Code;
                            // Opens or activates the target file, then takes the primary text view
                            // of its code window, which the parse request below is bound to.
                            Microsoft.VisualStudio.Shell.VsShellUtilities.OpenDocument(this, _srcview.Parser().GetGotoFile(), logicalView, out uiHierarchy, out uiItemId, out windowFrame);
                            if (windowFrame != null) windowFrame.Show();

                            IVsTextView textView = null;
                            var viewType = typeof(IVsCodeWindow).GUID;
                            IntPtr viewPtr;
                            windowFrame.QueryViewInterface(ref viewType, out viewPtr);
                            var window = (IVsCodeWindow)Marshal.GetObjectForIUnknown(viewPtr);
                            window.GetPrimaryView(out textView);
                            // The target line's text is read so that an #undef line can be
                            // detected when building the span.
                            string str = _srcview.GetSource(_srcview.Parser().GetGotoFile()).GetLine(_srcview.Parser().GetGotoSpan().iStartLine);

                            TextSpan span = new TextSpan();
                            ParseRequest req = null;
                            _srcview.UpdateGotoSpan(EVMERIALanguageService.GOTOSPAN.SEARCHSYMBOL);
                            source = _srcview.GetSource(_srcview.Parser().GetGotoFile());
                            string strdetail = source.GetText();
                            TokenInfo _info;
                            // On an #undef line where the parser reports a find, the stored span
                            // is shifted by the first position of the symbol in that line. For
                            // "#undef FOO" with a span of 0 to 3, IndexOf gives 7 and the span
                            // becomes 7 to 10.
                            if (str.Contains("#undef") && _srcview.Parser().GotoFind())
                            {
                                span.iStartIndex = str.IndexOf(strprefix) + _srcview.Parser().GetGotoSpan().iStartIndex;
                                span.iEndIndex = str.IndexOf(strprefix) + _srcview.Parser().GetGotoSpan().iEndIndex;
                                span.iStartLine = span.iEndLine = _srcview.Parser().GetGotoSpan().iStartLine;
                                _info = new TokenInfo(span.iStartIndex, span.iEndIndex, TokenType.Identifier);
                                req = _srcview.CreateParseRequest(source, span.iStartLine, span.iStartIndex, _info, strdetail, _srcview.Parser().GetGotoFile(), ParseReason.Goto, textView);
                            }
                            else
                            {
                                _info = new TokenInfo(_srcview.Parser().GetGotoSpan().iStartIndex, _srcview.Parser().GetGotoSpan().iEndIndex, TokenType.Identifier);
                                req = _srcview.CreateParseRequest(source, _srcview.Parser().GetGotoSpan().iStartLine, _srcview.Parser().GetGotoSpan().iStartIndex, _info, strdetail, _srcview.Parser().GetGotoFile(), ParseReason.Goto, textView);
                            }
                            // The request is parsed with reason Goto on the target view, and the
                            // scope it returns is stored on the request.
                            req.Scope = _srcview.ParseSource(req);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Configuration.ExceptionShoot(exception);
            }
        }

        #endregion
        #region IOleComponent Members

        /// <summary>
        /// 管理文本buffer对象的对象名称 
        /// </summary>
        private object CreateService(IServiceContainer container, Type serviceType)
        {

            // Requests coming from any container other than this package get null.
            if (container != this)
                return null;
            if (serviceType == typeof(EVMERIALanguageService))
            {
                // Each request for this type creates a new language service and replaces the
                // field. The service is sited on the package so it can reach shell services.
                hrcclanguage = new EVMERIALanguageService();
                hrcclanguage.SetSite(this);
                
                // Register a timer to call our language service during
                // idle periods.
                IOleComponentManager mgr =
                    this.GetService(typeof(SOleComponentManager))
                    as IOleComponentManager;

                // Registration as an OLE component happens at most once, and only when the
                // component manager is available.
                if (componentID == 0 && mgr != null)
                {
                    OLECRINFO[] crinfo = new OLECRINFO[1];
                    crinfo[0].cbSize = (uint)Marshal.SizeOf(typeof(OLECRINFO));
                    // Asks for both ordinary and periodic idle time, with a periodic interval of
                    // 1000 milliseconds, and sets the modal, redraw-off and warnings-off advise
                    // flags.
                    crinfo[0].grfcrf = (uint)_OLECRF.olecrfNeedIdleTime |
                                    (uint)_OLECRF.olecrfNeedPeriodicIdleTime;
                    crinfo[0].grfcadvf = (uint)_OLECADVF.olecadvfModal |
                                    (uint)_OLECADVF.olecadvfRedrawOff |
                                    (uint)_OLECADVF.olecadvfWarningsOff;
                    crinfo[0].uIdleTimeInterval = 1000;
                    int hr = mgr.FRegisterComponent(this, crinfo, out componentID);
                }
                return hrcclanguage;
            }
            return null;
        }
        /// <summary>
        /// Returning 1 lets the message loop keep running.
        /// </summary>
        public int FContinueMessageLoop(uint uReason, IntPtr pvLoopData, MSG[] pMsgPeeked)
        {
            return 1 /* true */;
        }

        // This method is called during Visual Studio idle time.
        public int FDoIdle(uint grfidlef)
        {
            // Fetching the service here can trigger CreateService through the registered callback.
            // The periodic idle flag is passed to OnIdle as a bool, and returning 0 tells the
            // component manager that no further idle time is needed.
            var src = GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
            if (src != null)
            {
                src.OnIdle((grfidlef & (uint)_OLEIDLEF.oleidlefPeriodic) != 0);
            }

            return 0;
        }

        public int FPreTranslateMessage(MSG[] pMsg)
        {
            // Returning 0 means the message is not handled here and goes on to normal translation.
            return 0;
        }

        public int FQueryTerminate(int fPromptUser)
        {
            // Allows the shell to terminate without prompting.
            return 1 /* true */;
        }

        public int FReserved1(uint dwReserved, uint message, IntPtr wParam, IntPtr lParam)
        {
            return 1 /* true */;
        }

        public IntPtr HwndGetWindow(uint dwWhich, uint dwReserved)
        {
            // No window is associated with this component.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Activation and state notifications require no action in this component.
        /// </summary>
        public void OnActivationChange(IOleComponent pic, int fSameComponent, OLECRINFO[] pcrinfo, int fHostIsActivating, OLECHOSTINFO[] pchostinfo, uint dwReserved)
        {

        }

        public void OnAppActivate(int fActive, uint dwOtherThreadID)
        {
        }

        public void OnEnterState(uint uStateID, int fEnter)
        {
        }

        public void OnLoseActivation()
        {
        }

        public void Terminate()
        {
        }
        #endregion
    }
}
