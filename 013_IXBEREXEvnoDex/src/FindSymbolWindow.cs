namespace IXBEREX.EvnoDex
{
    using System;
    using System.Runtime.InteropServices;
    using Microsoft.VisualStudio.Shell;
    using IXBEREX.EvnoDex;
    using System.Collections.Generic;

    /// <summary>
    /// Holds one found reference. The double-click handler treats line and col as 1-based and uses
    /// length as the width of the highlighted span.
    /// </summary>
    public class symbol
    {
        public string filename;
        public string source;
        public int line;
        public int col;
        public int length;
    }

    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    ///
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
    /// implementation of the IVsWindowPane interface. 
    /// </summary>
    [Guid("D46B2EE8-E8BF-4cee-84F3-6F4F9767F661")]
    public class FindSymbolWindow : ToolWindowPane
    {
        // This is the user control hosted by the tool window; it is exposed to the base class 
        // using the Window property. Note that, even if this class implements IDispose, we are
        // not calling Dispose on this object. This is because ToolWindowPane calls Dispose on 
        // the object returned by the Window property.
        private RefrenceControl referenceResults;

        /// <summary>
        /// Forwards the results to the hosted control, which replaces anything shown before.
        /// </summary>
        public void Initilize(IServiceProvider site, string identifier, List<symbol> records)
        {
            referenceResults.Initialize(site, identifier, records);
        }

        /// <summary>
        /// Standard constructor for the tool window.
        /// </summary>
        public FindSymbolWindow() :
            base(null)
        {
            // Set the window title reading it from the resources.
            this.Caption = Resources.FindSymbolResult;
            // The control must exist before the shell first reads the Window property, so it is
            // created here rather than on demand.
            this.referenceResults = new RefrenceControl();
        }

        /// <summary>
        /// This property returns the handle to the user control that should
        /// be hosted in the Tool Window.
        /// </summary>
        override public System.Windows.Forms.IWin32Window Window
        {
            get
            {
                // The shell hosts this control and ToolWindowPane disposes it, so the pane never
                // disposes it itself.
                return this.referenceResults;
            }
        }
    }
}
