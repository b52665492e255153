/*
 * A hidden form that hosts a WCF named-pipe service, keyed by its own process id, for preview and
 * plot requests from a client process. Preview calls are marshalled onto the UI thread. There they
 * load a file into the caller's window through a lazily created DwfPreviewer, which the plot calls
 * share. A one-minute timer closes the form once the process id last sent through Ping no longer
 * exists, and either Unload closes it at once.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Windows.Forms;
using System.Diagnostics;

using Connectivity.Explorer.Document;
using Connectivity.PreviewHandler.COMInterop;

namespace Connectivity.PreviewHandler
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	public partial class PreviewForm : Form, IDwfPreviewService, IDesignReviewPlotService
	{
		
		/// <summary>
		/// Milliseconds between client checks: 60000 is one minute.
		/// </summary>
		private const int WAIT_INTERVAL = 60000;

		/// <summary>
		/// Set by LoadPreview; while it is null, resize requests are ignored and unload skips
		/// straight to closing.
		/// </summary>
		private IPreviewHandler previewHandler;

		private DwfPreviewer dwfPreviewer;

		/// <summary>
		/// Set by either Ping. While it is still null, the client check fails, so a host that gets
		/// no Ping within the first 60 seconds closes on the first tick.
		/// </summary>
		private int? ownerId = null;
		
		public PreviewForm()
		{
			InitializeComponent();

			// Moved to int.MinValue on both axes so the minimized, borderless form stays
			// off-screen.
			this.Location = new System.Drawing.Point(int.MinValue, int.MinValue);

			// The service is open before the timer starts, giving the client the first full
			// interval to Ping.
			this.StartService();

			this.timerClientCheck.Interval = WAIT_INTERVAL;
			this.timerClientCheck.Enabled = true;
		}
		
		#region IDwfPreviewService Members

		void IDwfPreviewService.Preview(string fileName, IntPtr parentHwnd, int width, int height)
		{
			if (this.InvokeRequired)
			{
				// Invoke is synchronous, so the remote call returns only after the preview has
				// been loaded on the UI thread.
				this.Invoke(new Action<string, IntPtr, int, int>(this.LoadPreview), fileName, parentHwnd, width, height);
			}
			else
			{
				this.LoadPreview(fileName, parentHwnd, width, height);
			}
		}

		/// <summary>
		/// Starts resizing the preview, hands the callback an already completed result and returns it.
		/// </summary>
		/// <returns>An IAsyncResult that is always completed and carries the caller's state.</returns>
		IAsyncResult IDwfPreviewService.BeginResize(int width, int height, AsyncCallback callback, object asyncState)
		{
			if (this.InvokeRequired)
			{
				// BeginInvoke only queues the resize, so the callback below can fire before
				// ResizePreview has run.
				this.BeginInvoke(new Action<int, int>(this.ResizePreview), width, height);
			}
			else
			{
				this.ResizePreview(width, height);
			}

			IAsyncResult result = new EmptyAsyncResult(asyncState);
			if (callback != null)
				callback(result);
			return result;
		}

		void IDwfPreviewService.EndResize(IAsyncResult ar)
		{
			// Do nothing
		}

		void IDwfPreviewService.Unload()
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new Action(this.UnloadPreview));
			}
			else
			{
				this.UnloadPreview();
			}
		}

		bool IDwfPreviewService.Ping(int ownerId)
		{
			// Both Ping methods write this same field, so the most recent ownerId from either
			// contract is the one watched.
			this.ownerId = ownerId;

			return true;
		}
		#endregion
		#region IDesignReviewPlotService Members

		void IDesignReviewPlotService.Unload()
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new Action(this.UnloadPreview));
			}
			else
			{
				this.UnloadPreview();
			}
		}
    
		// check whether JALRANIXDwfPreviewHost.exe is running or not
		//
		bool IDesignReviewPlotService.Ping(int ownerId)
		{
			this.ownerId = ownerId;

			return true;
		}

		#endregion
		#region IDesignReviewPlotService Members
		void IDesignReviewPlotService.SetDwfWrapperControlsExpressViewerControlSourcePath(string sourcePath)
		{
			// The property creates the previewer on first use, so a plot call made before any
			// preview still reaches a previewer.
			this.DwfPreviewer?.SetDwfWrapperControlsExpressViewerControlSourcePath(sourcePath);
		}

		void IDesignReviewPlotService.WaitForPageLoaded()
		{
			this.DwfPreviewer?.WaitForPageLoaded();
		}
    
		void IDesignReviewPlotService.SetCurrentSection(string sectionTitle)
		{
			this.DwfPreviewer?.SetCurrentSection(sectionTitle);
		}

		void IDesignReviewPlotService.SetCurrentPage(string pageTitle)
		{
			this.DwfPreviewer?.SetCurrentPage(pageTitle);
		}

		string IDesignReviewPlotService.GetCurrentSectionTypeName()
		{
			return this.DwfPreviewer?.GetCurrentSectionTypeName();
		}
    
		void IDesignReviewPlotService.GetViewRect(out double left, out double bottom, out double right, out double top)
		{
			
			// The out values must be assigned before the conditional call, because the call is
			// skipped if the previewer is null; the zeros are then the result.
			left = 0;
			bottom = 0;
			right = 0;
			top = 0;
			this.DwfPreviewer?.GetViewRect(out left, out bottom, out right, out top);
		}
		void IDesignReviewPlotService.SetViewRect(double left, double bottom, double right, double top)
		{
			this.DwfPreviewer?.SetViewRect(left, bottom, right, top);
		}

		void IDesignReviewPlotService.ApplyColorSetting_RestoreColors()
		{
			this.DwfPreviewer?.ApplyColorSetting_RestoreColors();
		}

		void IDesignReviewPlotService.ApplyColorSetting_BlackAndWhite()
		{
			this.DwfPreviewer?.ApplyColorSetting_BlackAndWhite();
		}

		void IDesignReviewPlotService.ApplyColorSetting_ClearScale()
		{
			this.DwfPreviewer?.ApplyColorSetting_ClearScale();
		}

		void IDesignReviewPlotService.SetPaperColorToWhite()
		{
			this.DwfPreviewer?.SetPaperColorToWhite();
		}

		void IDesignReviewPlotService.Print(string fullFilename, double left, double right, double bottom, double top, double width, double height, bool is3dFile, string printPaperName, string device, int orientation, short numCopies, bool blackAndWhite)
		{
			this.DwfPreviewer?.Print(fullFilename, left, right, bottom, top, width, height, is3dFile, printPaperName, device, orientation, numCopies, blackAndWhite);
		}

		void IDesignReviewPlotService.SaveToBitmap(string bitmapFullPath, int width, int height)
		{
			this.DwfPreviewer?.SaveToBitmap(bitmapFullPath, width, height);
		}
		#endregion
		/// <summary>
		/// Creates the shared previewer on the UI thread, using Invoke when a WCF thread asks
		/// first, so preview and plot calls always use the same instance.
		/// </summary>
		private DwfPreviewer DwfPreviewer
		{
			get
			{
				if(this.dwfPreviewer == null)
				{
					if(this.InvokeRequired)
					{
						this.Invoke(new Action(() => { this.dwfPreviewer = new DwfPreviewer();}));
					}
					else
					{
						this.dwfPreviewer = new DwfPreviewer();
					}
				}
				return this.dwfPreviewer;
			}
		}
		
		/// <summary>
		/// Start the wcf service to process the request from add-in.
		/// </summary>
		private void StartService()
		{
			// {0} becomes this process's id, for example ...Host4312 for process 4312, so a client
			// must know the host's id to connect.
			string baseAddress = @"net.pipe://localhost/JALRANIXDwfPreviewHost{0}";

			string id = Convert.ToString(Process.GetCurrentProcess().Id);
			Uri namedPipeUri = new Uri(string.Format(baseAddress, id));

			// The form itself is the service instance, which works only because the class declares
			// single-instance mode; both contracts share one address and binding.
			ServiceHost wcfHost = new ServiceHost(this, namedPipeUri);
			NetNamedPipeBinding wcfBind = new NetNamedPipeBinding();

			wcfHost.AddServiceEndpoint(typeof(IDwfPreviewService), wcfBind, namedPipeUri);
			wcfHost.AddServiceEndpoint(typeof(IDesignReviewPlotService), wcfBind, namedPipeUri);

			wcfHost.Open();
		}

		/// <summary>
		/// Load the preview by using DwfPreviewer.
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="parentHwnd"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		private void LoadPreview(string fileName, IntPtr parentHwnd, int width, int height)
		{
			// Reading the property creates dwfPreviewer, so the field read below is not null.
			this.previewHandler = this.DwfPreviewer;

			// The rectangle spans from 0,0 to width,height in the parent window's client area.
			RECT rect = new RECT();
			rect.left = 0;
			rect.top = 0;
			rect.right = width;
			rect.bottom = height;

			// The window and file are set before DoPreview. Initialize is given mode 0, which is
			// read access.
			this.previewHandler.SetWindow(parentHwnd, ref rect);

			((IInitializeWithFile)this.dwfPreviewer).Initialize(fileName, 0);

			this.previewHandler.DoPreview();
		}

		/// <summary>
		/// Process IDwfPreviewService.Resize.
		/// </summary>
		/// <param name="width"></param>
		/// <param name="height"></param>
		private void ResizePreview(int width, int height)
		{
			// Resizes that arrive before any preview is loaded are dropped.
			if (this.previewHandler == null) return;

			RECT rect = new RECT();
			rect.left = 0;
			rect.top = 0;
			rect.right = width;
			rect.bottom = height;

			this.previewHandler.SetRect(ref rect);
		}

		/// <summary>
		/// Release the preview handler
		/// </summary>
		private void UnloadPreview()
		{
			if (this.previewHandler != null)
			{
				this.previewHandler.Unload();
			}

			// Closing the form that Application.Run started ends the message loop and with it the
			// host process.
			this.Close();
		}

		/// <summary>
		/// Closes the form when the timer ticks and the client has been terminated.
		/// </summary>
		private void timerCheckRunClient_Tick(object sender, EventArgs e)
		{
			// A false result, meaning no Ping yet or the owner has exited, shuts the host down.
			if (!this.CheckClientProcess())
			{
				this.Close();
			}
		}

		/// <summary>
		/// Checks whether the client application is terminated or not.
		/// </summary>
		private bool CheckClientProcess()
		{
			// Stays null when ownerId was never set or when GetProcessById throws because no
			// process has that id.
			Process p = null;

			if (this.ownerId != null)
			{
				try { p = Process.GetProcessById(ownerId.Value); }
				catch { }
			}

			return p != null;
		}

		#region EmptyAsyncResult Imp
		/// <summary>
		/// A finished result that carries only the caller's state; BeginResize returns it because
		/// the resize is only queued and has no value to collect.
		/// </summary>
		private class EmptyAsyncResult : IAsyncResult
		{
			private readonly object asyncState;

			public EmptyAsyncResult(object asyncState)
			{
				this.asyncState = asyncState;
			}

			public object AsyncState
			{
				get { return this.asyncState; }
			}

			public System.Threading.WaitHandle AsyncWaitHandle
			{
				get { throw new Exception("The method or operation is not implemented."); }
			}

			public bool CompletedSynchronously
			{
				get { return true; }
			}

			public bool IsCompleted
			{
				get { return true; }
			}
		}
		#endregion
	}
}
