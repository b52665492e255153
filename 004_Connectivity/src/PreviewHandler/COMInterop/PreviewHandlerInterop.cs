/*
 * Declares the shell COM interfaces that a preview host calls: IInitializeWithFile passes the file
 * path, and IPreviewHandler passes the parent window, the bounds, the preview request and the
 * unload.
 */
using System;
using System.Runtime.InteropServices;

namespace Connectivity.PreviewHandler.COMInterop
{
	/// <summary>
	/// The shell's preview handler interface, with the members this host calls.
	/// </summary>
	[Guid("8895b1c6-b41f-4c1c-a562-0d564250836f")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IPreviewHandler
	{
		/// <summary>
		/// Calls on an IUnknown-based interface bind to vtable slots in declaration order, so these
		/// four must stay first and in this order.
		/// </summary>
		void SetWindow(IntPtr hwnd, ref RECT rect);
		void SetRect(ref RECT rect);
		void DoPreview();
		void Unload();
	}

	[Guid("b7d14566-0509-4cce-a71f-0a554233bd9b")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IInitializeWithFile
	{
		void Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint grfMode);
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct RECT
	{
		public int left;
		public int top;
		public int right;
		public int bottom;
	}
}
