// スタブ: PdfiumViewer の代わり (本物は NuGet で配布されていない)。
// CSRender が呼ぶメンバーだけを持ち、ネイティブ PDFium (bblanchon.PDFium.Linux) に P/Invoke して実際に描画する。
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfiumViewer
{
	/// <summary>
	/// 描画フラグ
	/// </summary>
	[Flags]
	public enum PdfRenderFlags
	{
		/// <summary>dpiからページサイズ x dpi/72 の画素数を求める</summary>
		CorrectFromDpi = 0x1000000,
		/// <summary>PDFiumの印刷モード (FPDF_PRINTING)</summary>
		ForPrinting = 0x800,
	}

	/// <summary>
	/// PDFドキュメント
	/// </summary>
	public class PdfDocument : IDisposable
	{
		// PDFiumはスレッドセーフでないので、ネイティブ呼び出しはすべてこのロックの内側で行う
		private static readonly object NativeLock = new object();
		private static bool _initialized = false;

		private IntPtr _doc;

		private PdfDocument(IntPtr doc)
		{
			_doc = doc;
		}

		/// <summary>
		/// PDFファイルを開く。開けなければ例外
		/// </summary>
		public static PdfDocument Load(string path)
		{
			lock (NativeLock)
			{
				if (!_initialized)
				{
					Native.FPDF_InitLibrary();
					_initialized = true;
				}
				var doc = Native.FPDF_LoadDocument(Encoding.UTF8.GetBytes(path + "\0"), null);
				if (doc == IntPtr.Zero)
				{
					throw new System.IO.IOException(string.Format("PDFを読み込めません(error={0}):{1}", Native.FPDF_GetLastError(), path));
				}
				return new PdfDocument(doc);
			}
		}

		/// <summary>
		/// ページ数
		/// </summary>
		public int PageCount
		{
			get
			{
				lock (NativeLock)
				{
					return Native.FPDF_GetPageCount(_doc);
				}
			}
		}

		/// <summary>
		/// ページ(0始まり)を白地に描画する。画素数はページサイズ x dpi/72
		/// </summary>
		public Image Render(int page, float dpiX, float dpiY, PdfRenderFlags flags)
		{
			lock (NativeLock)
			{
				var pg = Native.FPDF_LoadPage(_doc, page);
				if (pg == IntPtr.Zero)
				{
					throw new ArgumentOutOfRangeException("page", string.Format("ページを読み込めません:{0}", page));
				}
				try
				{
					int width = (int)Math.Round(Native.FPDF_GetPageWidthF(pg) * dpiX / 72.0);
					int height = (int)Math.Round(Native.FPDF_GetPageHeightF(pg) * dpiY / 72.0);
					var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
					var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
					try
					{
						var fbmp = Native.FPDFBitmap_CreateEx(width, height, Native.FPDFBitmap_BGRA, data.Scan0, data.Stride);
						Native.FPDFBitmap_FillRect(fbmp, 0, 0, width, height, 0xFFFFFFFF);
						int renderFlags = flags.HasFlag(PdfRenderFlags.ForPrinting) ? Native.FPDF_PRINTING : 0;
						Native.FPDF_RenderPageBitmap(fbmp, pg, 0, 0, width, height, 0, renderFlags);
						Native.FPDFBitmap_Destroy(fbmp);
					}
					finally
					{
						bmp.UnlockBits(data);
					}
					bmp.SetResolution(dpiX, dpiY);
					return bmp;
				}
				finally
				{
					Native.FPDF_ClosePage(pg);
				}
			}
		}

		public void Dispose()
		{
			lock (NativeLock)
			{
				if (_doc != IntPtr.Zero)
				{
					Native.FPDF_CloseDocument(_doc);
					_doc = IntPtr.Zero;
				}
			}
		}

		private static class Native
		{
			private const string Lib = "pdfium";
			public const int FPDFBitmap_BGRA = 4;
			public const int FPDF_PRINTING = 0x800;

			[DllImport(Lib)] public static extern void FPDF_InitLibrary();
			[DllImport(Lib)] public static extern IntPtr FPDF_LoadDocument(byte[] filePath, string password);
			[DllImport(Lib)] public static extern uint FPDF_GetLastError();
			[DllImport(Lib)] public static extern int FPDF_GetPageCount(IntPtr document);
			[DllImport(Lib)] public static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);
			[DllImport(Lib)] public static extern float FPDF_GetPageWidthF(IntPtr page);
			[DllImport(Lib)] public static extern float FPDF_GetPageHeightF(IntPtr page);
			[DllImport(Lib)] public static extern void FPDF_ClosePage(IntPtr page);
			[DllImport(Lib)] public static extern void FPDF_CloseDocument(IntPtr document);
			[DllImport(Lib)] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
			[DllImport(Lib)] public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
			[DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
			[DllImport(Lib)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
		}
	}
}
