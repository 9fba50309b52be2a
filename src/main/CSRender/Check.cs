/*
 * Holds the process-wide dump flags read by the render methods, and reads the screen's horizontal
 * DPI through Win32 calls.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

namespace CSRender
{
	public static class Check
	{
		#region "Operation"

		[DllImport("user32.dll")]
		private static extern bool SetProcessDPIAware();

		[DllImport("user32.dll")]
		private static extern IntPtr GetWindowDC(IntPtr hwnd);

		[DllImport("gdi32.dll")]
		private static extern int GetDeviceCaps(IntPtr hdc, int index);

		[DllImport("user32.dll")]
		private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
		
		#endregion

		#region "Var"
		/// <summary>ダンプ表示用フラグ</summary>
		public static bool	bDump = false;
		/// <summary>
		/// Turns on per-thread page progress lines, shown only while echo is on.
		/// </summary>
		public static bool	bThDump = false;
		#endregion

		/// <summary>
		/// 画面のDPIを取得する
		/// </summary>
		public static int GetDPI()
		{
			const int horizontalDPI = 88;

			// Without DPI awareness Windows may report a scaled default instead of the real screen
			// DPI.
			SetProcessDPIAware();
			IntPtr desktopWindow = IntPtr.Zero;
			// A null window handle gets the device context of the whole screen.
			IntPtr desktopDC = GetWindowDC(desktopWindow);
			int dpi = GetDeviceCaps(desktopDC, horizontalDPI);
			ReleaseDC(desktopWindow, desktopDC);

			return dpi;
		}

	}
}
