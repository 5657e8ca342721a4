/*
 * Declares COM interop types for launching debug targets: an interface whose one method takes a
 * target count, an input array of target descriptions and an output array of per-target process
 * results, with both arrays sized by that count. The structs use sequential layout with 8-byte
 * packing so their fields line up with the native layout, and their strings are marshalled as
 * BSTRs.
 */
using Microsoft.VisualStudio.OLE.Interop;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.Shell.Interop
{
	/// <summary>
	/// The interface is matched to its COM counterpart by the GUID below, and TypeIdentifier lets
	/// it stand in for the equivalent interop type.
	/// </summary>
	[ComImport]
	[Guid("F6A3B3E7-5A0E-420B-98D0-AE6963CAD9F3")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[TypeIdentifier]
	public interface IVsDebugger3
	{
		/// <summary>
		/// PreserveSig makes the method return the HRESULT as an int instead of throwing on
		/// failure, so callers must check it themselves.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		int LaunchDebugTargets3([In] uint DebugTargetCount, [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] VsDebugTargetInfo3[] pDebugTargets, [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] VsDebugTargetProcessInfo[] pLaunchResults);
	}

	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	[TypeIdentifier("2D19180A-E07A-4AB3-8E9A-D71A217CEC78", "Microsoft.VisualStudio.Shell.Interop.VsDebugTargetInfo3")]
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
		/// <summary>
		/// Treated as a Win32 BOOL, so any nonzero value means true.
		/// </summary>
		public int fSendToOutputWindow;
		[MarshalAs(UnmanagedType.IUnknown)]
		public object pUnknown;
		public Guid guidProcessLanguage;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	[TypeIdentifier("2D19180A-E07A-4AB3-8E9A-D71A217CEC78", "Microsoft.VisualStudio.Shell.Interop.VsDebugTargetProcessInfo")]
	public struct VsDebugTargetProcessInfo
	{
		public uint dwProcessId;
		public FILETIME creationTime;
	}
}
