/*
 * Gives each test its own temporary folder and writes minimal PDFs there with hand-computed
 * cross-reference offsets. It runs CSRender.exe from the test's bin folder with that folder as the
 * working directory, and reads back a pixel from a result image.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace CSRender.Tests
{
	/// <summary>
	/// テスト用: 手書きの小さなPDFを作り、CSRender.exe をユーザーと同じくプロセスとして起動する
	/// </summary>
	public static class TestPdf
	{
		public static string NewDir()
		{
			// The "N" format is 32 hex digits with no hyphens, so parallel tests never share a
			// folder; the folders are not deleted afterwards.
			var dir = Path.Combine(Path.GetTempPath(), "csrender-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// 1ページごとに "r g b" の色で塗った矩形を持つ 144x72pt のPDFを書く
		/// </summary>
		public static string Write(string path, params string[] pageColors)
		{
			var objs = new System.Collections.Generic.List<string>();
			// Objects are numbered catalog 1, pages 2, then page i at 3+2i and its content at
			// 4+2i; two pages give kids "3 0 R 5 0 R".
			var kids = string.Join(" ", pageColors.Select((c, i) => (3 + 2 * i) + " 0 R"));
			objs.Add("<< /Type /Catalog /Pages 2 0 R >>");
			objs.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pageColors.Length + " >>");
			for (int i = 0; i < pageColors.Length; i++)
			{
				// "rg" sets the fill colour, then a 124x52 rectangle at (10,10) is filled, leaving
				// a 10 pt white border on the 144x72 page.
				var content = pageColors[i] + " rg 10 10 124 52 re f";
				objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 144 72] /Contents " + (4 + 2 * i) + " 0 R >>");
				objs.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
			}
			var pdf = new StringBuilder("%PDF-1.4\n");
			var offsets = new System.Collections.Generic.List<int>();
			for (int i = 0; i < objs.Count; i++)
			{
				// StringBuilder length serves as a byte offset only because every character is
				// ASCII and the file is written as ASCII.
				offsets.Add(pdf.Length);
				pdf.Append((i + 1) + " 0 obj\n" + objs[i] + "\nendobj\n");
			}
			int xref = pdf.Length;
			// Entry 0 is the required free entry; each following entry gives one object's offset
			// in order.
			pdf.Append("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
			foreach (var o in offsets) { pdf.Append(o.ToString("D10") + " 00000 n \n"); }
			pdf.Append("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
			File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
			return path;
		}

		/// <summary>
		/// 出力フォルダ(テストのbin)の CSRender.exe を dir で起動し、終了コード(-1はsbyteで)と出力を返す。
		/// "/" で始まる引数はオプションとみなされるので、パスは dir からの相対で渡す
		/// </summary>
		public static (int Code, string Output) Run(string dir, params string[] args)
		{
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CSRender.exe");
			var psi = new ProcessStartInfo(exe, Ut.Ut.makeCmdLine(args))
			{
				WorkingDirectory = dir,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				StandardOutputEncoding = Encoding.UTF8,
			};
			using (var p = Process.Start(psi))
			{
				var output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				// The unchecked cast keeps the low 8 bits, so an exit code seen as 255 becomes -1
				// while 0 to 127 stay unchanged.
				return (unchecked((sbyte)p.ExitCode), output);
			}
		}

		public static Color Center(string imagePath)
		{
			using (var bmp = new Bitmap(imagePath))
			{
				// Integer halving picks (100,50) on a 200x100 image, well inside the coloured
				// rectangle.
				return bmp.GetPixel(bmp.Width / 2, bmp.Height / 2);
			}
		}
	}
}
