/*
 * Holds per-thread state: an integer instruction pointer starting at zero and an auto-reset event,
 * unsignaled initially, named for termination.
 */
namespace draleLia.iDebugEngine
{
	using System.Threading;

	public class ThreadInfo
	{
		private int ip;
		public int Ip
		{
			get
			{
				return this.ip;
			}
			set
			{
				this.ip = value;
			}
		}

		private AutoResetEvent iTerminateEvent;
		public AutoResetEvent TerminateEvent
		{
			set
			{
				iTerminateEvent = value;
			}
			get
			{
				return iTerminateEvent;
			}
		}

		public ThreadInfo()
		{
			this.ip = 0;
			this.iTerminateEvent = new AutoResetEvent(false);
		}
	}
}
