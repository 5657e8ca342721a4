/*
 * Keeps two lists for an Engine, one of bound breakpoints and one of error breakpoints, with add
 * and remove methods for each kind. The properties hand out array copies, so callers can enumerate
 * while entries are added or removed.
 */
namespace draleLia.iDebugEngine
{
	using Microsoft.VisualStudio.Debugger.Interop;
	using Microsoft.Win32;
	using System;
	using System.Collections.Generic;

	public class BreakpointManager
	{
		private readonly Engine iEngine;

		private List<BoundBreakpoint> iBoundBreakpoints;

		private List<ErrorBreakpoint> iErrorBreakpoints;

		public BreakpointManager(Engine iEngine)
		{
			this.iBoundBreakpoints = new List<BoundBreakpoint>();
			this.iErrorBreakpoints = new List<ErrorBreakpoint>();
			this.iEngine = iEngine;
		}

		public void push_back(BoundBreakpoint iBoundBreakpoint)
		{
			iBoundBreakpoints.Add(iBoundBreakpoint);
		}

		public void push_back(ErrorBreakpoint iErrorBreakpoint)
		{
			iErrorBreakpoints.Add(iErrorBreakpoint);
		}

		/// <summary>
		/// Removes only the first entry that Equals the argument. Nothing happens if there is no
		/// match. Any duplicates after it stay in the list.
		/// </summary>
		public void pop_back(BoundBreakpoint iBoundBreakpoint)
		{
			for (int i = 0; i < iBoundBreakpoints.Count; ++i)
			{
				if (iBoundBreakpoints[i].Equals(iBoundBreakpoint))
				{
					iBoundBreakpoints.RemoveAt(i);
					break;
				}
			}
		}

		public void pop_back(ErrorBreakpoint iErrorBreakpoint)
		{
			for (int i = 0; i < iErrorBreakpoints.Count; ++i)
			{
				if (iErrorBreakpoints[i].Equals(iErrorBreakpoint))
				{
					iErrorBreakpoints.RemoveAt(i);
					break;
				}
			}
		}

		/// <summary>
		/// ToArray returns a fresh snapshot on each read, so later push_back or pop_back calls do
		/// not change an array already returned.
		/// </summary>
		public BoundBreakpoint[] BoundBreakpoints
		{
			get
			{
				return iBoundBreakpoints.ToArray();
			}
		}

		public ErrorBreakpoint[] ErrorBreakpoints
		{
			get
			{
				return iErrorBreakpoints.ToArray();
			}
		}
	}
}
