/*
 * Plots a DWF file through a read-only viewer that this helper creates and owns, apart from any
 * viewer a preview shows. Each plot operation forwards to one property or method of that viewer.
 * Callers therefore drive the order the plot service describes: set the source path, wait for the
 * page, pick the section and page, adjust the view rectangle and colours, then print or save a
 * bitmap.
 */
using System;
using System.Drawing;

using Connectivity.EDMDwfWrapper;
using DwfViewer;

namespace Connectivity.PreviewHandler.Utils
{
	/// <summary>
	/// Mirrors IDesignReviewPlotService without its Unload and Ping members, and adds IDisposable
	/// so the owner can release the viewer.
	/// </summary>
	public interface IDesignReviewPlotHelper : IDisposable
	{
		void SetDwfWrapperControlsExpressViewerControlSourcePath(string sourcePath);
		void WaitForPageLoaded();
		void SetCurrentSection(string sectionTitle);
		void SetCurrentPage(string pageTitle);
		string GetCurrentSectionTypeName();
		void GetViewRect(out double left, out double bottom, out double right, out double top);
		void SetViewRect(double left, double bottom, double right, double top);
		void ApplyColorSetting_RestoreColors();
		void ApplyColorSetting_BlackAndWhite();
		void ApplyColorSetting_ClearScale();
		void SetPaperColorToWhite();
		void Print(string fullFilename, double left, double right, double bottom, double top, double width, double height, bool is3dFile, string printPaperName, string device, int orientation, short numCopies, bool blackAndWhite);
		void SaveToBitmap(string bitmapFullPath, int width, int height);
	}

	/// <summary>
	/// Plots through a viewer of its own, apart from the one the preview shows.
	/// </summary>
	public class DesignReviewPlotHelper : IDesignReviewPlotHelper
	{
		private DwfWrapperControl m_dwfWrapperControl;

		public DesignReviewPlotHelper()
		{
			this.m_dwfWrapperControl = new DwfWrapperControl();
			// CreateViewer must run before Viewer is read, since ExpressViewerControl stays null
			// until then; false makes the viewer read-only.
			this.m_dwfWrapperControl.CreateViewer(false);
		}

		private DwfViewerControl Viewer
		{
			get { return this.m_dwfWrapperControl.ExpressViewerControl; }
		}

		public void SetDwfWrapperControlsExpressViewerControlSourcePath(string sourcePath)
		{
			this.Viewer.SourcePath = sourcePath;
		}

		public void WaitForPageLoaded()
		{
			this.Viewer.WaitForPageLoaded();
		}

		public void SetCurrentSection(string sectionTitle)
		{
			this.Viewer.Section = sectionTitle;
		}

		public void SetCurrentPage(string pageTitle)
		{
			this.Viewer.Page = pageTitle;
		}

		public string GetCurrentSectionTypeName()
		{
			return this.Viewer.SectionTypeName;
		}

		public void GetViewRect(out double left, out double bottom, out double right, out double top)
		{
			// The viewer's array holds left, bottom, right and top at indexes 0 to 3; {0, 0, 420,
			// 297} gives left 0, bottom 0, right 420, top 297.
			double[] rect = this.Viewer.ViewRect;
			left = rect[0];
			bottom = rect[1];
			right = rect[2];
			top = rect[3];
		}

		public void SetViewRect(double left, double bottom, double right, double top)
		{
			// Uses the same order that GetViewRect reads, so a rectangle read there can be written
			// back unchanged.
			this.Viewer.ViewRect = new double[] { left, bottom, right, top };
		}

		public void ApplyColorSetting_RestoreColors()
		{
			this.Viewer.ColorSetting = ColorSetting.Original;
		}

		public void ApplyColorSetting_BlackAndWhite()
		{
			this.Viewer.ColorSetting = ColorSetting.BlackAndWhite;
		}

		public void ApplyColorSetting_ClearScale()
		{
			this.Viewer.ColorSetting = ColorSetting.ClearScale;
		}

		public void SetPaperColorToWhite()
		{
			this.Viewer.PaperColor = Color.White;
		}

		/// <summary>
		/// The corner arguments here run left, right, bottom, top, unlike the view-rectangle
		/// methods; they are copied into PrintJob by name.
		/// </summary>
		public void Print(string fullFilename, double left, double right, double bottom, double top, double width, double height, bool is3dFile, string printPaperName, string device, int orientation, short numCopies, bool blackAndWhite)
		{
			this.Viewer.Print(new PrintJob
			{
				Document = fullFilename, Device = device, Paper = printPaperName, Orientation = orientation, Copies = numCopies,
				BlackAndWhite = blackAndWhite, Is3d = is3dFile, Left = left, Right = right, Bottom = bottom, Top = top, Width = width, Height = height
			});
		}

		public void SaveToBitmap(string bitmapFullPath, int width, int height)
		{
			this.Viewer.SaveToBitmap(bitmapFullPath, width, height);
		}

		public void Dispose()
		{
			// Disposing the wrapper control also disposes the viewer, which CreateViewer added to
			// its Controls.
			this.m_dwfWrapperControl.Dispose();
		}
	}
}
