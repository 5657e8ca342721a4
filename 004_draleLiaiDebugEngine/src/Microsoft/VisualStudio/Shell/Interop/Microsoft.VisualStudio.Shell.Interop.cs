/*
 * Local COM interop declarations for launching debug targets through Visual Studio.
 * VsDebugTargetInfo3 describes one target, VsDebugTargetProcessInfo receives one launch result,
 * and IVsDebugger3.LaunchDebugTargets3 takes a count plus parallel arrays of both. TypeIdentifier
 * makes each type equivalent to the interop type with the same scope and name.
 */
namespace Microsoft.VisualStudio.Shell.Interop
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.OLE.Interop;
    using Microsoft.Win32;

    /// <summary>
    /// Sequential layout with 8-byte packing means the field order and types must match the native
    /// structure, and reordering breaks marshalling.
    /// </summary>
    [TypeIdentifier("2D19180A-E07A-4AB3-8E9A-D71A217CEC78", "Microsoft.VisualStudio.Shell.Interop.VsDebugTargetInfo3")]
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct VsDebugTargetInfo3
    {
        public uint dlo;
        public uint LaunchFlags;
        [MarshalAs(UnmanagedType.BStr)]
        public string bstrRemoteMachine;
        [MarshalAs(UnmanagedType.BStr)]
        public string bstrExe;
        [MarshalAs(UnmanagedType.BStr)]
        public string bstrArg;
        [MarshalAs(UnmanagedType.BStr)]
        public string bstrCurDir;
        [MarshalAs(UnmanagedType.BStr)]
        public string bstrEnv;
        public uint dwProcessId;
        public IntPtr pStartupInfo;
        public Guid guidLaunchDebugEngine;
        public uint dwDebugEngineCount;
        public IntPtr pDebugEngines;
        public Guid guidPortSupplier;
        [MarshalAs(UnmanagedType.BStr)]
        public string bstrPortName;
        [MarshalAs(UnmanagedType.BStr)]
        public string bstrOptions;
        public int fSendToOutputWindow;
        [MarshalAs(UnmanagedType.IUnknown)]
        public object pUnknown;
        public Guid guidProcessLanguage;
    }

    [StructLayout(LayoutKind.Sequential, Pack=8), TypeIdentifier("2D19180A-E07A-4AB3-8E9A-D71A217CEC78", "Microsoft.VisualStudio.Shell.Interop.VsDebugTargetProcessInfo")]
    public struct VsDebugTargetProcessInfo
    {
        public uint dwProcessId;
        public Microsoft.VisualStudio.OLE.Interop.FILETIME creationTime;
    }

    /// <summary>
    /// InterfaceType 1 is ComInterfaceType.InterfaceIsIUnknown.
    /// </summary>
    [ComImport, Guid("F6A3B3E7-5A0E-420B-98D0-AE6963CAD9F3"), InterfaceType((short) 1), TypeIdentifier]
    public interface IVsDebugger3
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing. SizeParamIndex 0 sizes both arrays
        /// by DebugTargetCount, so the caller must allocate pLaunchResults with that many entries.
        /// </summary>
        [PreserveSig]
        int LaunchDebugTargets3([In] uint DebugTargetCount, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] VsDebugTargetInfo3[] pDebugTargets, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] VsDebugTargetProcessInfo[] pLaunchResults);
    }
}
