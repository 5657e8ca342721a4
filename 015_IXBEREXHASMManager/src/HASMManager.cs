/*
 * Hosts the HASM language service inside Visual Studio. HASMManagerPackage registers the service
 * for .asm files and creates it on first request through CreateService. It also registers itself
 * as an idle-time component whose FDoIdle forwards to the service's OnIdle. HASMSource supplies
 * the ';' line-comment format and its own uncommenting, and Resources loads the package's resource
 * strings on first use. The package's Initialize sets Configuration.WorkDirectory, which the
 * keyword loader uses to find LanguageConfig.ini.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Collections.Generic;
using System.Reflection;

namespace IXBEREX.HASMManager
{
    /// <summary>
    /// Editor source for one buffer, created by HASMLanguageService.CreateSource. It changes only
    /// how lines are commented and uncommented.
    /// </summary>
    internal class HASMSource : Source
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="service">HASMLanguageService</param>
        /// <param name="textLines">The IVsTextLines buffer that will contain the HASMSource</param>
        /// <param name="colorizer">The colorizer used to do the parsing.</param>
        public HASMSource(HASMLanguageService service, IVsTextLines textLines, Colorizer colorizer)
            : base(service, textLines, colorizer)
        {
            localService = service;
        }

        private HASMLanguageService localService = null;

        /// <summary>
        /// For uncommenting lines.
        /// </summary>
        /// <returns>The line information if known; otherwise null</returns>
        public override CommentInfo GetCommentFormat()
        {
            // Line comments only: commenting a line puts ';' in front of it.
            return new CommentInfo() { LineStart = ";", UseLineComments = true };
        }

        /// <summary>
        /// An optional method to override for language specific uncommenting lines.
        /// </summary>
        /// <param name="span">The span to uncomment</param>
        /// <param name="lineComment">The uncommenting characters</param>
        /// <returns>The modified TextSpan.</returns>
        public override TextSpan UncommentLines(TextSpan span, string lineComment)
        {
            try
            {
                // For each line in the span, finds the first non-whitespace character. If it is
                // ';', exactly that one character is removed and the line is rewritten; otherwise
                // the line is left alone. For example, "  ;note" becomes "  note", and ";;x"
                // becomes ";x".
                for (int i = span.iStartLine; i <= span.iEndLine; ++i)
                {
                    int j = 0;
                    string line = GetLine(i);
                    for (; j < line.Length; ++j)
                    {
                        if (!char.IsWhiteSpace(line[j]))
                        {
                            if (line[j] != ';')
                            {
                                break;
                            }

                            line = line.Remove(j, 1);
                            // The new line is one character shorter than the original, so
                            // line.Length + 1 is the old end column and SetText replaces the whole
                            // old line.
                            this.SetText(i, 0, i, line.Length + 1, line);
                            // On the last line of a non-empty selection, the end column is set to
                            // the new line length so the span stays within the shortened line. The
                            // test compares start and end columns, not lines.
                            if (i == span.iEndLine && span.iEndIndex != span.iStartIndex)
                            {
                                span.iEndIndex = line.Length;
                            }
                            break;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // An exception stops the loop. Lines already processed stay uncommented, and the
                // span is returned as adjusted so far.
                return span;
            }

            return span;
        }
    }

    /// <summary>
    /// Registration attributes: the load key, the service, the .asm extension, language options
    /// such as completion, commenting and a zero CodeSense delay, and the 9.0 registry root.
    /// </summary>
    [ProvideLoadKey("Standard", "1.0", "HASMManager", "IxbeRex", 104)]
    [ProvideService(typeof(HASMLanguageService), ServiceName = "HASM Language Service")]
    [ProvideService(typeof(HASMLanguageService))]
    [ProvideLanguageExtension(typeof(HASMLanguageService), ".asm")]
    [ProvideLanguageService(typeof(HASMLanguageService), "HASM Language", 0, CodeSense = true, EnableCommenting = true, ShowCompletion = true, EnableAsyncCompletion = true,  RequestStockColors = true, CodeSenseDelay = 0)]
    [Guid("d11c60b3-5cb2-40b4-bd6d-146612ebe7d7")]
    [ProvideService(typeof(HASMLanguageService))]
    [DefaultRegistryRoot("Software\\Microsoft\\VisualStudio\\9.0")]
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [InstalledProductRegistration(false,"#110","#112","1.0", IconResourceID=400)]
    public sealed class HASMManagerPackage : Package, IOleComponent
    {
        /// <summary>
        /// Cookie from FRegisterComponent. While it is zero the idle component is not yet
        /// registered, which keeps registration to a single time.
        /// </summary>
        private uint componentID;

        /// <summary>
        /// Registers HASMLanguageService as a promoted service built by CreateService, so the whole
        /// shell can see it and it is created only when first requested.
        /// </summary>
        public HASMManagerPackage()
        {
            ServiceCreatorCallback hasmSourceWrapperCallback = new ServiceCreatorCallback(CreateService);
            ((IServiceContainer)this).AddService(typeof(HASMLanguageService), hasmSourceWrapperCallback, true);
        }

        /// <summary>
        /// After base initialisation, records the directory of this assembly as
        /// Configuration.WorkDirectory, where InitialKeywords looks for LanguageConfig.ini.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            //Application Working Direcory
            Configuration.WorkDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Service factory. It answers only requests made to this package's own container and only
        /// for HASMLanguageService, returning null otherwise. Each call to it builds a new service
        /// and sites it on the package.
        /// </summary>
        private object CreateService(IServiceContainer container, Type serviceType)
        {
            if (container != this)
            {
                return null;
            }
            else if (serviceType == typeof(HASMLanguageService))
            {
#pragma warning disable 618
                HASMLanguageService service = new HASMLanguageService();
#pragma warning restore 618
                service.SetSite(this);

                // Register a timer to call our language service during
                // idle periods.
                IOleComponentManager mgr = GetService(typeof(SOleComponentManager)) as IOleComponentManager;
                // Registers for idle time once, asking for both plain and periodic idle callbacks
                // with a 1000 ms interval.
                if (componentID == 0 && mgr != null)
                {
                    OLECRINFO[] crinfo = new OLECRINFO[1];
                    crinfo[0].cbSize = (uint)Marshal.SizeOf(typeof(OLECRINFO));
                    crinfo[0].grfcrf = (uint)_OLECRF.olecrfNeedIdleTime | (uint)_OLECRF.olecrfNeedPeriodicIdleTime;
                    crinfo[0].grfcadvf = (uint)_OLECADVF.olecadvfModal | (uint)_OLECADVF.olecadvfRedrawOff | (uint)_OLECADVF.olecadvfWarningsOff;
                    crinfo[0].uIdleTimeInterval = 1000;
                    int hr = mgr.FRegisterComponent(this, crinfo, out componentID);
                }
                return service;
            }
            return null;
        }

        #region IOleComponent Members

        public int FContinueMessageLoop(uint uReason, IntPtr pvLoopData, MSG[] pMsgPeeked)
        {
            // Returning 1 lets the message loop continue.
            return 1;
        }

        public int FDoIdle(uint grfidlef)
        {
            // Tests the periodic bit of the idle flags and passes the result to the service's
            // OnIdle. Returns 0 whether or not the service was found.
            bool periodic = (grfidlef & (uint)_OLEIDLEF.oleidlefPeriodic) == (uint)_OLEIDLEF.oleidlefPeriodic;
            HASMLanguageService service = GetService(typeof(HASMLanguageService)) as HASMLanguageService;
            if (service != null)
                service.OnIdle(periodic);
            return 0;
        }

        public int FPreTranslateMessage(MSG[] pMsg)
        {
            return 0;
        }

        public int FQueryTerminate(int fPromptUser)
        {
            // Returning 1 never blocks the shell from terminating.
            return 1;
        }

        public int FReserved1(uint dwReserved, uint message, IntPtr wParam, IntPtr lParam)
        {
            return 1;
        }

        public IntPtr HwndGetWindow(uint dwWhich, uint dwReserved)
        {
            return System.IntPtr.Zero;
        }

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

	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	class Resources
	{
		/// <summary>
		/// Created on the first access to ResourceManager and reused after that.
		/// </summary>
		private static global::System.Resources.ResourceManager resourceMan;
		private static global::System.Globalization.CultureInfo resourceCulture;

		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal Resources()
		{
		}

		/// <summary>
		/// Returns the cached ResourceManager instance used by this class.
		/// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // Builds the manager for the IXBEREX.HASMManager.Resources resources in this
                // assembly the first time it is needed.
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("IXBEREX.HASMManager.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

		/// <summary>
		/// Overrides the current thread's CurrentUICulture property for all
		/// resource lookups using this strongly typed resource class.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}
	}
}
