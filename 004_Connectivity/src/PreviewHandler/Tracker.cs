using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Connectivity.PreviewHandler
{
	// memory tracker implemented as a singleton pattern.
	public class Tracker
	{
		/// <summary>
		/// Limit on the GDI object count of this process, read with GetGuiResources flag 0.
		/// </summary>
		private const int MAX_GDI_QUOTA = 9000;
		private static Tracker m_tracker; // singleton holder
		private readonly Timer m_invokeTimer;
		private const int TIMER_INTERVAL_MS = 30000; // every 30 sec
		private static readonly object m_trackerLock = new object();
		private static readonly object m_resourceLock = new object();

		/// <summary>
		/// Maps each caller window handle to the process id that owned it when it was added.
		/// </summary>
		private ConcurrentDictionary<IntPtr, int> m_callerHandleToProcessId;
		/// <summary>
		/// Static and guarded by m_resourceLock. Shutdown is blocked while it is above zero.
		/// </summary>
		private static int m_plotCount;

		#region DLL imports
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern int GetWindowThreadProcessId(IntPtr handle, out int processId);

		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]  // implementation of the GetGuiResources API call
		static extern int GetGuiResources(IntPtr hProcess, int uiFlags);
		#endregion

		private Tracker()
		{
			this.m_callerHandleToProcessId = new ConcurrentDictionary<IntPtr, int>();
			m_plotCount = 0;
			// The first tick fires after 30 s, then every 30 s.
			this.m_invokeTimer = new Timer(this.m_invokeTimer_Up, null, TIMER_INTERVAL_MS, TIMER_INTERVAL_MS);
		}

		public static Tracker Instance
		{
			get
			{
				lock (m_trackerLock)
				{
					if (m_tracker == null)
						m_tracker = new Tracker();

					return m_tracker;
				}
			}
		}

		private void m_invokeTimer_Up(object state)
		{
			// Stops the timer so ticks cannot overlap. The catch-all below makes sure the restart
			// at the end always runs.
			this.m_invokeTimer.Change(Timeout.Infinite, Timeout.Infinite);

			var keysToRemove = new List<IntPtr>();
			try
			{
				// Iterates over a copy so callers can be added or removed while it runs.
				foreach (var kvp in new Dictionary<IntPtr, int>(this.m_callerHandleToProcessId))
				{
					int pid = 0;
					// A handle is dropped when its window is gone or now belongs to another
					// process, because window handles can be reused.
					if (GetWindowThreadProcessId(kvp.Key, out pid) == 0 || pid != kvp.Value)
						keysToRemove.Add(kvp.Key);
				}

				foreach (var key in keysToRemove)
				{
					int val;
					this.m_callerHandleToProcessId.TryRemove(key, out val);
				}

				KillAppIfApplicable();
			}
			catch { }


			this.m_invokeTimer.Change(TIMER_INTERVAL_MS, TIMER_INTERVAL_MS);
		}

		/// <summary>
		/// Kill this process if no plot is running and either:
		/// 1. The GDI resource count has exceeded 9000 or
		/// 2. No caller is being tracked any more.
		/// Resetting the state with a new process is the simplest way to protect against a crash caused by the
		/// Express Viewer Control.
		/// </summary>
		/// <remarks>
		/// Other ways of storing the DWF data as a resource that can't dissapear out
		/// from underneath the vwrctl2.dll component have been covered off.  Apparently the control will use the payload file expecting
		/// to find it in-tact.  If it's been GCed by mistake the control can crash because it will be expecting
		/// to find the payload on the file system.
		/// </remarks>
		private void KillAppIfApplicable()
		{
			Process host = Process.GetCurrentProcess();

			// The process exits when GDI objects exceed 9000 or no caller is left, but never while
			// a plot is counted.
			if (GetGuiResources(host.Handle, 0) > MAX_GDI_QUOTA || 0 == this.m_callerHandleToProcessId.Count)
			{
				lock (m_resourceLock)
				{
					if( 0 == m_plotCount)
					{
						int processId = host.Id;
						foreach (Process p in Process.GetProcesses())
						{
							if (p.Id == processId)
							{
								p.Kill(); // completely blow away the whole process.  This is the ONLY way to ensure no memory leaks.
								break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Add a caller window handle to be tracked.
		/// </summary>
		/// <param name="callIntPtr">The window handle of the caller to be tracked.</param>
		public void AddCaller(IntPtr callIntPtr)
		{
			int pid;
			// Handles whose window does not exist are not added. A handle already tracked keeps
			// its first process id.
			if (GetWindowThreadProcessId(callIntPtr, out pid) != 0)
			{
				this.m_callerHandleToProcessId.TryAdd(callIntPtr, pid);
			}
		}

		/// <summary>
		/// Remove a caller window handle from being watched by the tracker.
		/// </summary>
		/// <param name="callIntPtr">The window handle of the caller to stop watching.</param>
		public void RemoveCaller(IntPtr callIntPtr)
		{
			int val;
			this.m_callerHandleToProcessId.TryRemove(callIntPtr, out val);
		}

		/// <summary>
		/// Increment plot counter by one.
		/// </summary>
		public void AddDwfPlotter()
		{
			lock (m_resourceLock)
			{
				m_plotCount++;
			}
		}

		/// <summary>
		/// Decrement plot counter by one.
		/// </summary>
		public void RemoveDwfPlotter()
		{
			lock (m_resourceLock)
			{
				// The count never goes below zero. A negative count would keep the shutdown check
				// from ever passing.
				if(m_plotCount > 0)
					m_plotCount--;
			}
		}

	}
}
