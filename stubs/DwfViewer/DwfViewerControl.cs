// Stand-in for the DWF viewer engine, an ActiveX renderer that can't be had here. It renders no
// drawing: it shows the loaded file's name with the current section and page, keeps what it is told,
// writes blank page images, hands print jobs to a recording device and saves by copying the document.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace DwfViewer
{
	public enum ColorSetting
	{
		Original,
		BlackAndWhite,
		ClearScale
	}

	public class DwfViewerControl : Control
	{
		private string m_sourcePath = string.Empty;
		private string m_section = string.Empty;
		private string m_page = string.Empty;

		public DwfViewerControl()
		{
			this.ViewRect = new double[4];
			this.PaperColor = Color.Gainsboro;
		}

		/// <summary>Refuses saving when set, as the viewer does when editing is not allowed.</summary>
		public bool ReadOnly { get; set; }

		public bool Dirty { get; set; }

		/// <summary>Loading is synchronous here, so a page is loaded once a source is set.</summary>
		public string SourcePath
		{
			get { return this.m_sourcePath; }
			set { this.m_sourcePath = value ?? string.Empty; this.Invalidate(); }
		}

		public string Section
		{
			get { return this.m_section; }
			set { this.m_section = value; this.Invalidate(); }
		}

		public string Page
		{
			get { return this.m_page; }
			set { this.m_page = value; this.Invalidate(); }
		}

		public string SectionTypeName
		{
			get { return this.m_sourcePath.Length == 0 ? string.Empty : "ePlot"; }
		}

		/// <summary>left, bottom, right, top</summary>
		public double[] ViewRect { get; set; }

		public ColorSetting ColorSetting { get; set; }

		public Color PaperColor { get; set; }

		public void WaitForPageLoaded()
		{
		}

		public void SaveToBitmap(string path, int width, int height)
		{
			using (Bitmap page = new Bitmap(width, height))
			{
				using (Graphics g = Graphics.FromImage(page))
				{
					g.Clear(this.PaperColor);
				}
				page.Save(path, ImageFormat.Bmp);
			}
		}

		public void Print(PrintJob job)
		{
			PrintDevice.Jobs.Add(job);
		}

		public void SaveAs(string fileName)
		{
			if (this.ReadOnly)
				throw new InvalidOperationException("The viewer was created without editing.");
			if (!string.Equals(Path.GetFullPath(fileName), Path.GetFullPath(this.m_sourcePath)))
				File.Copy(this.m_sourcePath, fileName, true);
			this.Dirty = false;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			e.Graphics.Clear(this.PaperColor);
			string text = Path.GetFileName(this.m_sourcePath) + Environment.NewLine
				+ "Section: " + this.m_section + Environment.NewLine + "Page: " + this.m_page;
			e.Graphics.DrawString(text, this.Font, Brushes.Black, 8, 8);
		}
	}

	public class PrintJob
	{
		public string Document;
		public string Device;
		public string Paper;
		public int Orientation;
		public short Copies;
		public bool BlackAndWhite;
		public bool Is3d;
		public double Left, Right, Bottom, Top, Width, Height;
	}

	/// <summary>The stand-in print device: it records every job it is handed.</summary>
	public static class PrintDevice
	{
		public static readonly List<PrintJob> Jobs = new List<PrintJob>();
	}
}
