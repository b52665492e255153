/*
 * A COM-visible shell preview handler for DWF and DWFX files. The outer class forwards every
 * plot-helper call to a DesignReviewPlotHelper that it creates lazily on the preview thread. The
 * nested control hosts a DwfWrapperControl for the file. When the registry allows editing, it also
 * opens two named-pipe channels, both keyed by the parent window handle. One is a client to a save
 * service, which the control's save events report to. The other is a hosted dirty service, through
 * which another process can read or set the control's dirty flag and start a save. Unload releases
 * these in turn.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ServiceModel;

using Connectivity.Explorer.Document;
using Connectivity.PreviewHandler.Core;
using Connectivity.PreviewHandler.Utils;
using Connectivity.EDMDwfWrapper;

namespace Connectivity.PreviewHandler
{
	[PreviewHandler("Autodesk Vault dwf/dwfx Previewer", ".dwf;.dwfx", "{AF6BF7B1-6567-4D3F-A0FA-D938C7D85A8A}")]
	[ProgId("Connectivity.PreviewHandler.DwfPreviewer")]
	[Guid("C8BAF476-BC90-46ED-AB88-C1C066784DF2")]
	[ClassInterface(ClassInterfaceType.AutoDispatch)]
	[ComVisible(true)]
    public sealed class DwfPreviewer : FileBasedPreviewHandler, IDesignReviewPlotHelper, IDisposable
    {
		/// <summary>
		/// Null until the first plot call and reset by Dispose, so the next call after Dispose
		/// builds a fresh helper.
		/// </summary>
		private DesignReviewPlotHelper m_instance;
        /// <summary>
        /// Every forwarding method below goes through this property, so whichever is called first
        /// creates the helper.
        /// </summary>
        private IDesignReviewPlotHelper m_designReviewPlotHelper
        {
            get
            {
				if(this.m_instance == null)
				{
					// The helper is built through InvokeOnPreviewThread, so it always belongs to
					// the preview thread even when the getter runs on another thread.
					this.InvokeOnPreviewThread(new MethodInvoker(() => { this.m_instance = new DesignReviewPlotHelper(); }));
                }
				return this.m_instance;
            }
        }
		/// <summary>
		/// The base class calls this to get the control that loads and unloads the file.
		/// </summary>
		protected override PreviewHandlerControl CreatePreviewHandlerControl()
		{
			return new DwfPreviewHandlerControl();
		}

        public void SetDwfWrapperControlsExpressViewerControlSourcePath(string sourcePath)
        {
            this.m_designReviewPlotHelper.SetDwfWrapperControlsExpressViewerControlSourcePath(sourcePath);
        }

        public void WaitForPageLoaded()
        {
            this.m_designReviewPlotHelper.WaitForPageLoaded();
        }
        public void SetCurrentSection(string sectionTitle)
        {
            this.m_designReviewPlotHelper.SetCurrentSection(sectionTitle);
        }

        public void SetCurrentPage(string pageTitle)
        {
            this.m_designReviewPlotHelper.SetCurrentPage(pageTitle);
        }

        public string GetCurrentSectionTypeName()
        {
            return this.m_designReviewPlotHelper.GetCurrentSectionTypeName();
        }
        public void GetViewRect(out double left, out double bottom, out double right, out double top)
        {
            this.m_designReviewPlotHelper.GetViewRect(out left, out bottom,out right, out top);
        }
        public void SetViewRect(double left, double bottom, double right, double top)
        {
            this.m_designReviewPlotHelper.SetViewRect(left, bottom, right, top);
        }

        public void ApplyColorSetting_RestoreColors()
        {
            this.m_designReviewPlotHelper.ApplyColorSetting_RestoreColors();
        }

        public void ApplyColorSetting_BlackAndWhite()
        {
            this.m_designReviewPlotHelper.ApplyColorSetting_BlackAndWhite();
        }

        public void ApplyColorSetting_ClearScale()
        {
            this.m_designReviewPlotHelper.ApplyColorSetting_ClearScale();
        }

        public void SetPaperColorToWhite()
        {
            this.m_designReviewPlotHelper.SetPaperColorToWhite();
        }

        /// <summary>
        /// The bounds are passed as left, right, bottom, top, which is a different order from
        /// GetViewRect and SetViewRect; they are handed on unchanged.
        /// </summary>
        public void Print(string fullFilename, double left, double right, double bottom, double top, double width, double height, bool is3dFile, string printPaperName, string device, int orientation, System.Int16 numCopies, bool blackAndWhite)
        {
            this.m_designReviewPlotHelper.Print(fullFilename, left, right, bottom, top, width, height, is3dFile, printPaperName, device, orientation, numCopies, blackAndWhite);
        }

        public void SaveToBitmap(string bitmapFullPath, int width, int height)
        {
            this.m_designReviewPlotHelper.SaveToBitmap(bitmapFullPath, width, height);
        }

		/// <summary>
		/// Reading the property here creates a helper if none exists yet, so Dispose on an unused
		/// previewer builds one and then disposes it; clearing the field lets later calls start
		/// over.
		/// </summary>
		public void Dispose()
		{
			this.m_designReviewPlotHelper.Dispose();
			m_instance = null;
		}
		#region PreviewHandlerControl Imp
		/// <summary>
		/// Shows the file in a DwfWrapperControl; in edit mode it also links the control's saving
		/// and dirty state to other processes over named pipes.
		/// </summary>
		private sealed class DwfPreviewHandlerControl : FileBasedPreviewHandlerControl
		{
			private DwfWrapperControl m_dwfWrapperControl = null;
			/// <summary>
			/// Save-service proxy and its factory; both stay null unless editing is allowed and the
			/// channel could be built.
			/// </summary>
			private IDwfWrapperSaveService m_dwfWrapperSaveService = null;
			private ChannelFactory<IDwfWrapperSaveService> m_dwfWrapperSaveChannelFactory = null;
			/// <summary>
			/// Hosted dirty service; Unload aborts and disposes it when it is not null.
			/// </summary>
			private ServiceHost m_dwfWrapperDirtyServiceHost = null;
						
			/// <summary>
			/// The edit check runs once, and the same result decides the save client, the viewer
			/// mode and the event wiring. The save client is built before the control exists, but
			/// its handlers are attached only after the control has its source file.
			/// </summary>
			public override void Load(FileInfo file)
			{
				bool isAllowEdit = IsAllowEdit();
				if(isAllowEdit)
				{
					// The window handle as a decimal string keys both pipes, so each host window
					// gets its own pair; a handle of 0x1A2B gives the suffix 6699. The result may
					// be null, and every save handler checks for that.
					this.m_dwfWrapperSaveService = GetDwfWrapperSaveService(this.ParentHwnd.ToString());
				}

				this.m_dwfWrapperControl = new DwfWrapperControl();
				// The edit flag is handed to the viewer at creation, before the control is added
				// and docked.
				this.m_dwfWrapperControl.CreateViewer(isAllowEdit);
				this.Controls.Add(this.m_dwfWrapperControl);
				this.m_dwfWrapperControl.Dock = System.Windows.Forms.DockStyle.Fill;
				this.m_dwfWrapperControl.SourceFile = file.FullName;
				this.m_dwfWrapperControl.Visible = true;

				if(isAllowEdit)
				{
					this.m_dwfWrapperControl.BeginSaveFile += new System.EventHandler<BeginSaveFileEventArgs>(this.DwfWrapperControl_BeginSaveFile);
					this.m_dwfWrapperControl.SaveFileComplete += new System.EventHandler<SaveFileCompleteEventArgs>(this.DwfWrapperControl_SaveFileComplete);
					this.m_dwfWrapperControl.SaveFileFailed += new System.EventHandler<SaveFileFailedEventArgs>(this.DwfWrapperControl_SaveFileFailed);
					
					// Opened last, after the control exists, because the dirty-service callbacks
					// reach straight into m_dwfWrapperControl.
					this.OpenDwfWrapperDirtyServiceHost();
				}
			}
			
			/// <summary>
			/// Each step runs inside one try whose exceptions are swallowed, so a failure part-way
			/// skips the later steps in the block. The finally still disposes the dirty host and
			/// clears its field.
			/// </summary>
			public override void Unload()
			{
				try
				{
					if(this.m_dwfWrapperSaveChannelFactory != null)
					{
						// Abort drops the save channel at once rather than waiting for a graceful
						// close; the field is cleared so a second Unload skips it.
						this.m_dwfWrapperSaveChannelFactory.Abort();
						this.m_dwfWrapperSaveChannelFactory = null;
					}

					if(this.m_dwfWrapperDirtyServiceHost != null)
					{
						this.m_dwfWrapperDirtyServiceHost.Abort();
						this.m_dwfWrapperDirtyServiceHost.Close();
					}

					if(this.m_dwfWrapperControl != null)
					{
						this.m_dwfWrapperControl.Visible = false;
						// The source is cleared to an empty string before Dispose, so the control
						// releases the file path first.
						this.m_dwfWrapperControl.SourceFile = String.Empty;
						this.m_dwfWrapperControl.Dispose();
					}
				}
				catch(Exception)
				{
				}
				finally
				{
					if(this.m_dwfWrapperDirtyServiceHost != null)
					{
						((IDisposable)this.m_dwfWrapperDirtyServiceHost).Dispose();
						this.m_dwfWrapperDirtyServiceHost = null;
					}
				}
			}

			/// <summary>
			/// Returns true only on an NT-family system at major version 6 or later, and only when
			/// the AllowEdit value is a nonzero integer. That value sits under the 32-bit registry
			/// view's CLSID key named by this class's Guid attribute. For example, "1" gives true,
			/// while "0" or "yes" gives false.
			/// </summary>
			private bool IsAllowEdit()
			{
				try
				{
					
					OperatingSystem os = Environment.OSVersion;
					// Version 6 is Windows Vista; older systems never get edit mode.
					if (os.Platform != PlatformID.Win32NT || os.Version.Major < 6) {
						return false;
					}

					int v = 0;
					// The key is opened read-only. A missing key, missing value or non-numeric value
					// throws, and the method returns false.
					using (RegistryKey keyCLSID = Registry.ClassesRoot.OpenSubKey(@"Wow6432Node\CLSID")) {
						using (RegistryKey keyType = keyCLSID.OpenSubKey( "{C8BAF476-BC90-46ED-AB88-C1C066784DF2}")) {
							v = int.Parse(keyType.GetValue("AllowEdit").ToString());
						}
					}
					return v != 0;
				}
				catch
				{
				}
				return false;
			}

			/// <summary>
			/// Reports the failed file, its reason code and the control's current dirty flag.
			/// Remote errors are swallowed so they never reach the viewer's event.
			/// </summary>
			private void DwfWrapperControl_SaveFileFailed(object sender, SaveFileFailedEventArgs e)
			{
				try
				{
					if (this.m_dwfWrapperSaveService != null)
					{
						this.m_dwfWrapperSaveService.SaveDwfFileFailed(e.FileName, e.ReasonCode, this.m_dwfWrapperControl.Dirty);
					}
				}
				catch
				{
				}
			}

			/// <summary>
			/// Tells the save service which file finished saving; with no service, or if the call
			/// fails, nothing happens.
			/// </summary>
			private void DwfWrapperControl_SaveFileComplete(object sender, SaveFileCompleteEventArgs e)
			{
				try
				{
					if (this.m_dwfWrapperSaveService != null)
					{
						this.m_dwfWrapperSaveService.SaveDwfFileComplete(e.FileName);
					}
				}
				catch
				{
				}
			}

			/// <summary>
			/// The service may replace the target file name and may veto the save. Copying data
			/// into e lets the control use both. If the service is null or the call throws, e keeps
			/// the values the control supplied.
			/// </summary>
			private void DwfWrapperControl_BeginSaveFile(object sender, BeginSaveFileEventArgs e)
			{
				try
				{
					if (this.m_dwfWrapperSaveService != null)
					{
						bool isDirty = this.m_dwfWrapperControl.Dirty;
						Connectivity.Explorer.Document.DwfWrapperData data = this.m_dwfWrapperSaveService.BeginSaveDwfFile(e.FileName, isDirty);
						
						e.FileName = data.FileName;
						e.Continue = data.Continue;
					}
				}
				catch
				{
				}
			}

			/// <summary>
			/// Builds the save-service address from the given suffix and keeps the factory so
			/// Unload can abort it. A null or empty suffix, or any construction error, yields null.
			/// </summary>
			private IDwfWrapperSaveService GetDwfWrapperSaveService(string port)
			{
				try
				{
					if(string.IsNullOrEmpty(port))
					{
						return null;
					}

					string baseAddress = @"net.pipe://localhost/JALRANIXDwfWrapperSave{0}";
					// {0} is replaced by the suffix, for example 6699 for the handle above.
					string endpointAddress = string.Format(baseAddress, port);
					
					NetNamedPipeBinding wcfBinding = new NetNamedPipeBinding();
					EndpointAddress wcfEndpointAddress = new EndpointAddress(endpointAddress);
					ChannelFactory<IDwfWrapperSaveService> wcfChannelFactory = new ChannelFactory<IDwfWrapperSaveService>(wcfBinding);
					this.m_dwfWrapperSaveChannelFactory = wcfChannelFactory;
					
					IDwfWrapperSaveService dwfWrapperSaveService = wcfChannelFactory.CreateChannel(wcfEndpointAddress);

					return dwfWrapperSaveService;
				}
				catch
				{
				}
				return null;
			}

			/// <summary>
			/// Hosts this window's dirty service on a named pipe that shares its suffix with the
			/// save pipe. The peer that owns the save service can therefore find it from the same
			/// window handle. On an older system, or on any error, the method leaves quietly and
			/// remote dirty and save requests are not served.
			/// </summary>
			private void OpenDwfWrapperDirtyServiceHost()
			{
				try
				{
					OperatingSystem os = Environment.OSVersion;
					if (os.Platform != PlatformID.Win32NT || os.Version.Major < 6)
					{
						return;
					}

					DwfWrapperDirtyServiceHost serviceInstance = new DwfWrapperDirtyServiceHost();

					string baseAddress = @"net.pipe://localhost/JALRANIXDwfWrapperDirty{0}";
					string port = this.ParentHwnd.ToString();
					Uri namedPipeUri = new Uri(string.Format(baseAddress, port));

					
					// Passing a ready instance to ServiceHost needs single-instance mode, which
					// DwfWrapperDirtyServiceHost declares.
					this.m_dwfWrapperDirtyServiceHost = new ServiceHost(serviceInstance, namedPipeUri);
					NetNamedPipeBinding wcfBind = new NetNamedPipeBinding();

					this.m_dwfWrapperDirtyServiceHost.AddServiceEndpoint(typeof(IDwfWrapperDirtyService), wcfBind, namedPipeUri);

					this.m_dwfWrapperDirtyServiceHost.Open();

					// SingletonInstance is the object handed to the host above; handlers are
					// attached only after Open succeeds.
					DwfWrapperDirtyServiceHost WrapperDirtyServiceHostInstance = 
						this.m_dwfWrapperDirtyServiceHost.SingletonInstance as DwfWrapperDirtyServiceHost;
					if (WrapperDirtyServiceHostInstance != null)
					{
						WrapperDirtyServiceHostInstance.OnGetDirty += this.DwfWrapperDirtyServiceHostInstance_OnGetDirty;
						WrapperDirtyServiceHostInstance.OnSetDirty += this.DwfWrapperDirtyServiceHostInstance_OnSetDirty;
						WrapperDirtyServiceHostInstance.OnSave += this.DwfWrapperDirtyServiceHostInstance_OnSave;
					}

				}
				catch
				{
				}
			}

			private void DwfWrapperDirtyServiceHostInstance_OnSave(string obj)
			{
				// A remote save request saves the control to the given file name, with true as the
				// first argument.
				this.m_dwfWrapperControl.Save(true, obj);
			}

			/// <summary>
			/// Lets a remote caller set the control's dirty flag, for example clearing it after the
			/// caller has stored the file.
			/// </summary>
			private void DwfWrapperDirtyServiceHostInstance_OnSetDirty(bool obj)
			{
				this.m_dwfWrapperControl.Dirty = obj;
			}

			private bool DwfWrapperDirtyServiceHostInstance_OnGetDirty()
			{
				return this.m_dwfWrapperControl.Dirty;
			}
		}
		#endregion
		
	}
}
