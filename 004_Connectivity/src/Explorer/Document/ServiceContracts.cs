using System;
using System.ServiceModel;

namespace Connectivity.Explorer.Document
{
	/// <summary>
	/// Preview of a DWF file inside a window of the calling add-in.
	/// </summary>
	[ServiceContract]
	public interface IDwfPreviewService
	{
		[OperationContract]
		void Preview(string fileName, IntPtr parentHwnd, int width, int height);

		[OperationContract(AsyncPattern = true)]
		IAsyncResult BeginResize(int width, int height, AsyncCallback callback, object asyncState);

		void EndResize(IAsyncResult ar);

		[OperationContract]
		void Unload();

		[OperationContract]
		bool Ping(int ownerId);
	}

	/// <summary>
	/// Plotting of a DWF file: pick the page and view, set the colours, then print or save an image.
	/// </summary>
	[ServiceContract]
	public interface IDesignReviewPlotService
	{
		[OperationContract]
		void Unload();

		[OperationContract]
		bool Ping(int ownerId);

		[OperationContract]
		void SetDwfWrapperControlsExpressViewerControlSourcePath(string sourcePath);

		[OperationContract]
		void WaitForPageLoaded();

		[OperationContract]
		void SetCurrentSection(string sectionTitle);

		[OperationContract]
		void SetCurrentPage(string pageTitle);

		[OperationContract]
		string GetCurrentSectionTypeName();

		[OperationContract]
		void GetViewRect(out double left, out double bottom, out double right, out double top);

		[OperationContract]
		void SetViewRect(double left, double bottom, double right, double top);

		[OperationContract]
		void ApplyColorSetting_RestoreColors();

		[OperationContract]
		void ApplyColorSetting_BlackAndWhite();

		[OperationContract]
		void ApplyColorSetting_ClearScale();

		[OperationContract]
		void SetPaperColorToWhite();

		[OperationContract]
		void Print(string fullFilename, double left, double right, double bottom, double top, double width, double height, bool is3dFile, string printPaperName, string device, int orientation, short numCopies, bool blackAndWhite);

		[OperationContract]
		void SaveToBitmap(string bitmapFullPath, int width, int height);
	}

	/// <summary>
	/// Served by the add-in: asked before a save (it may rename or stop it) and told how it ended.
	/// </summary>
	[ServiceContract]
	public interface IDwfWrapperSaveService
	{
		[OperationContract]
		DwfWrapperData BeginSaveDwfFile(string fileName, bool isDirty);

		[OperationContract]
		void SaveDwfFileComplete(string fileName);

		[OperationContract]
		void SaveDwfFileFailed(string fileName, int reasonCode, bool isDirty);
	}

	/// <summary>
	/// Served by the preview: the add-in saves the shown file and reads or sets its dirty state.
	/// </summary>
	[ServiceContract]
	public interface IDwfWrapperDirtyService
	{
		[OperationContract]
		void Save(string fileName);

		[OperationContract]
		bool GetDirty();

		[OperationContract]
		void SetDirty(bool dirty);
	}
}
