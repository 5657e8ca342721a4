/*
 * Registers the assembly language service with the Visual Studio shell and hosts it. The
 * registration attributes tie the service to .S and .s files, the constructor adds a deferred
 * creator for it, and CreateService builds and sites the instance on first request. When the
 * service is created, the package also registers itself once with the OLE component manager so
 * that it receives idle time, and FDoIdle forwards each idle call to the service's OnIdle.
 * Initialize records the folder holding this assembly in Configuration.WorkDirectory.
 */
namespace IXBEREX.HSManager
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.InteropServices;
	using System.ComponentModel.Design;

	using EnvDTE;

	using Microsoft.Win32;
	using Microsoft.VisualStudio;
	using Microsoft.VisualStudio.Shell;
	using Microsoft.VisualStudio.Shell.Interop;
	using Microsoft.VisualStudio.Package;
    using Microsoft.VisualStudio.OLE.Interop;

    using IVsPackage = Microsoft.VisualStudio.Shell.Interop.IVsPackage;
    using MSG = Microsoft.VisualStudio.OLE.Interop.MSG;

	/// <summary>
	/// The registration turns on completion, commenting and stock colors for the language, with no
	/// delay before code sense starts.
	/// </summary>
	[PackageRegistration(UseManagedResourcesOnly = true)]
	[DefaultRegistryRoot("Software\\Microsoft\\VisualStudio\\9.0")]
	[InstalledProductRegistration(false, "#110","#112", "1.0", IconResourceID = 400)]
	[ProvideLanguageService(typeof(HSLanguageService), "HR32Bit ASM Language",0, 
		CodeSense=true,EnableCommenting=true,ShowCompletion=true,EnableAsyncCompletion=true,RequestStockColors=true, CodeSenseDelay = 0)]
    [ProvideLoadKeyAttribute("Standard", "1.0", "HSManager", "IxbeRex", 104)]
	[ProvideLanguageExtensionAttribute(typeof(HSLanguageService), ".S")]
	[ProvideLanguageExtensionAttribute(typeof(HSLanguageService), ".s")]
	[ProvideService(typeof(HSLanguageService))]
	[ProvideService(typeof(HSLanguageService), ServiceName = "HARM S Language Service")]
	[ProvideService(typeof(HSLanguageService))]
	[Guid("B58B5634-1305-41E0-8378-B0894B859D78")]
	public sealed class HSManagerPackage : Package, IOleComponent
	{
        private uint componentID;

		public HSManagerPackage()
		{
			// Creation waits until the service is first requested; passing true promotes the
			// service so it is also visible outside this package's own container.
			ServiceCreatorCallback callback = new ServiceCreatorCallback(CreateService);
			((IServiceContainer)this).AddService(typeof(HSLanguageService), callback, true);
		}

		protected override void Initialize()
		{
			base.Initialize();

			Configuration.WorkDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		}

		private object CreateService(IServiceContainer container, Type serviceType)
		{
			// Only requests made through this package's own container are served; any other
			// container gets null.
			if (container != this)
				return null;

			if (serviceType == typeof(HSLanguageService))
			{
                // create the service instance 
                HSLanguageService service = new HSLanguageService();
                // Siting gives the service access to the shell's services through this package.
                service.SetSite(this);
                IOleComponentManager mgr = GetService(typeof(SOleComponentManager)) as IOleComponentManager;
                // componentID stays 0 until registration has run, so later creations do not
                // register again; with no component manager the registration is skipped.
                if (componentID == 0 && mgr != null)
                {
                    OLECRINFO[] crinfo = new OLECRINFO[1];
                    crinfo[0].cbSize = (uint)Marshal.SizeOf(typeof(OLECRINFO));
                    // Asks for both ordinary and periodic idle time; the periodic kind is what
                    // FDoIdle later reports to OnIdle as true.
                    crinfo[0].grfcrf = (uint)_OLECRF.olecrfNeedIdleTime | (uint)_OLECRF.olecrfNeedPeriodicIdleTime;
                    crinfo[0].grfcadvf = (uint)_OLECADVF.olecadvfModal | (uint)_OLECADVF.olecadvfRedrawOff | (uint)_OLECADVF.olecadvfWarningsOff;
                    // Periodic idle calls are requested every 1000 milliseconds.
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
            // Returning 1 lets a modal message loop keep running.
            return 1;
        }

        public int FDoIdle(uint grfidlef)
        {
            // The periodic bit of the idle flags decides which kind of idle pass the language
            // service performs.
            bool periodic = (grfidlef & (uint)_OLEIDLEF.oleidlefPeriodic) != 0;
            HSLanguageService service = GetService(typeof(HSLanguageService)) as HSLanguageService;
            if (service != null)
            {
                service.OnIdle(periodic);
            }
            // Returning 0 tells the component manager that no further idle time is needed for now.
            return 0;
        }

        public int FPreTranslateMessage(MSG[] pMsg)
        {
            // Returning 0 means the message was not handled here, so normal translation goes on.
            return 0;
        }

        public int FQueryTerminate(int fPromptUser)
        {
            // Returning 1 never blocks the host from shutting down.
            return 1;
        }

        public int FReserved1(uint dwReserved, uint message, IntPtr wParam, IntPtr lParam)
        {
            return 1;
        }

        public IntPtr HwndGetWindow(uint dwWhich, uint dwReserved)
        {
            return IntPtr.Zero;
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
}
