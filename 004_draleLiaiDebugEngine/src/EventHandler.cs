/*
 * Declares the debug engine's shared state enums and callback signatures, including a message
 * callback receiving an ID and integer parameters.
 */
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;

namespace draleLia.iDebugEngine
{
	public enum VsDebugState { Design, Break, Run };
	public delegate void OnDebugCallback(int iMsgID, int[] iParam);
	public delegate void OnCreateThread();
	public enum VirtualStepType { None, Reset, RefreshMemory};
}
