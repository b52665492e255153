using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Connectivity.PreviewHandler.COMInterop;

namespace Connectivity.PreviewHandler.Core
{
	/// <summary>
	/// Registration data of a preview handler: its display name, the extensions it previews
	/// (separated by ';') and the AppID of the surrogate process that hosts it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public sealed class PreviewHandlerAttribute : Attribute
	{
		public PreviewHandlerAttribute(string name, string extension, string appId)
		{
			this.Name = name;
			this.Extension = extension;
			this.AppId = appId;
		}

		public string Name { get; private set; }
		public string Extension { get; private set; }
		public string AppId { get; private set; }
	}

	/// <summary>
	/// The control that shows the preview inside the parent window.
	/// </summary>
	public abstract class PreviewHandlerControl : UserControl
	{
		public IntPtr ParentHwnd { get; set; }
	}

	public abstract class FileBasedPreviewHandlerControl : PreviewHandlerControl
	{
		public abstract void Load(FileInfo file);

		public abstract void Unload();
	}

	/// <summary>
	/// A preview handler for files: the shell (or a host) gives it the parent window and bounds, then
	/// the file, then asks for the preview. All work on the control runs on the thread that created it.
	/// </summary>
	public abstract class FileBasedPreviewHandler : IPreviewHandler, IInitializeWithFile
	{
		private readonly PreviewHandlerControl m_previewControl;
		private IntPtr m_parentHwnd;
		private RECT m_windowBounds;
		private string m_filePath;

		protected FileBasedPreviewHandler()
		{
			this.m_previewControl = this.CreatePreviewHandlerControl();
			// Creating the handle binds the control to this thread, which Invoke then targets.
			IntPtr forceHandle = this.m_previewControl.Handle;
		}

		protected abstract PreviewHandlerControl CreatePreviewHandlerControl();

		protected void InvokeOnPreviewThread(MethodInvoker d)
		{
			this.m_previewControl.Invoke(d);
		}

		[DllImport("user32.dll")]
		private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

		private void UpdateWindowBounds()
		{
			this.InvokeOnPreviewThread(() =>
			{
				this.m_previewControl.ParentHwnd = this.m_parentHwnd;
				// A parent window of this process is joined through WinForms, any other through user32.
				Control parent = Control.FromHandle(this.m_parentHwnd);
				if (parent != null)
				{
					parent.Controls.Add(this.m_previewControl);
				}
				else
				{
					SetParent(this.m_previewControl.Handle, this.m_parentHwnd);
				}
				this.m_previewControl.Bounds = System.Drawing.Rectangle.FromLTRB(
					this.m_windowBounds.left, this.m_windowBounds.top, this.m_windowBounds.right, this.m_windowBounds.bottom);
			});
		}

		void IPreviewHandler.SetWindow(IntPtr hwnd, ref RECT rect)
		{
			this.m_parentHwnd = hwnd;
			this.m_windowBounds = rect;
			this.UpdateWindowBounds();
		}

		void IPreviewHandler.SetRect(ref RECT rect)
		{
			this.m_windowBounds = rect;
			this.UpdateWindowBounds();
		}

		void IPreviewHandler.DoPreview()
		{
			this.InvokeOnPreviewThread(() =>
			{
				((FileBasedPreviewHandlerControl)this.m_previewControl).Load(new FileInfo(this.m_filePath));
				this.m_previewControl.Visible = true;
			});
		}

		void IPreviewHandler.Unload()
		{
			this.InvokeOnPreviewThread(() => ((FileBasedPreviewHandlerControl)this.m_previewControl).Unload());
		}

		void IInitializeWithFile.Initialize(string pszFilePath, uint grfMode)
		{
			this.m_filePath = pszFilePath;
		}
	}
}
