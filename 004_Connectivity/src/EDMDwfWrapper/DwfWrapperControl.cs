using System;
using System.Windows.Forms;

using DwfViewer;

namespace Connectivity.EDMDwfWrapper
{
	public class BeginSaveFileEventArgs : EventArgs
	{
		public BeginSaveFileEventArgs(string fileName)
		{
			this.FileName = fileName;
			this.Continue = true;
		}

		/// <summary>The target; a handler may change it.</summary>
		public string FileName { get; set; }

		/// <summary>A handler clears it to stop the save.</summary>
		public bool Continue { get; set; }
	}

	public class SaveFileCompleteEventArgs : EventArgs
	{
		public SaveFileCompleteEventArgs(string fileName)
		{
			this.FileName = fileName;
		}

		public string FileName { get; private set; }
	}

	public class SaveFileFailedEventArgs : EventArgs
	{
		public SaveFileFailedEventArgs(string fileName, int reasonCode)
		{
			this.FileName = fileName;
			this.ReasonCode = reasonCode;
		}

		public string FileName { get; private set; }

		public int ReasonCode { get; private set; }
	}

	/// <summary>
	/// Thin wrapper that hosts the DWF viewer engine and reports saves through events.
	/// </summary>
	public class DwfWrapperControl : UserControl
	{
		public event EventHandler<BeginSaveFileEventArgs> BeginSaveFile;
		public event EventHandler<SaveFileCompleteEventArgs> SaveFileComplete;
		public event EventHandler<SaveFileFailedEventArgs> SaveFileFailed;

		public DwfViewerControl ExpressViewerControl { get; private set; }

		public void CreateViewer(bool allowEdit)
		{
			this.ExpressViewerControl = new DwfViewerControl();
			this.ExpressViewerControl.ReadOnly = !allowEdit;
			this.ExpressViewerControl.Dock = DockStyle.Fill;
			this.Controls.Add(this.ExpressViewerControl);
		}

		public string SourceFile
		{
			get { return this.ExpressViewerControl.SourcePath; }
			set { this.ExpressViewerControl.SourcePath = value; }
		}

		public bool Dirty
		{
			get { return this.ExpressViewerControl.Dirty; }
			set { this.ExpressViewerControl.Dirty = value; }
		}

		/// <summary>
		/// Saves the document to fileName after BeginSaveFile has had its say. silent: no file
		/// dialog; the viewer stand-in has none, so every save is silent.
		/// </summary>
		public void Save(bool silent, string fileName)
		{
			BeginSaveFileEventArgs begin = new BeginSaveFileEventArgs(fileName);
			this.BeginSaveFile?.Invoke(this, begin);
			if (!begin.Continue)
				return;
			try
			{
				this.ExpressViewerControl.SaveAs(begin.FileName);
			}
			catch (Exception ex)
			{
				this.SaveFileFailed?.Invoke(this, new SaveFileFailedEventArgs(begin.FileName, ex.HResult));
				return;
			}
			this.SaveFileComplete?.Invoke(this, new SaveFileCompleteEventArgs(begin.FileName));
		}
	}
}
