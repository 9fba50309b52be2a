// スタブ: 外部の検版プログラム PureVerify の代わり (本物はここでは手に入らない)。
// CSRender の検版(CompareTIFF)が呼ぶ形だけを持つ: 2つの TIFF フォルダをページ順に比較し、
// ログ(Shift_JIS)とレポートPDFを書いて、最後の行にジョブフォルダを出力する。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PureVerify
{
	public static class Program
	{
		const int RuleWidth = 70;	// 14,19,36-39行目は66文字以上 (CSRender が66文字で切る)

		static int Main(string[] args)
		{
			int shift, margin, removePoints;
			if ((args.Length != 7 && args.Length != 8)
				|| !Directory.Exists(args[0]) || !Directory.Exists(args[1]) || !Directory.Exists(args[2])
				|| !int.TryParse(args[3], out shift) || !int.TryParse(args[4], out margin) || !int.TryParse(args[5], out removePoints))
			{
				Console.WriteLine("usage: PureVerify.exe <target TIFF folder> <reference TIFF folder> <output folder> <shift pixels> <colour margin> <remove points> <shading off> [<report pdf>]");
				return 1;
			}
			string targetDir = args[0], referenceDir = args[1], outputDir = args[2], shadingOff = args[6];
			var sjis = Encoding.GetEncoding("Shift_JIS");

			// 作業ルートは setup/PureVerifyDlg.env の WorkDirRoot (exe からの相対も可)
			string exeDir = AppDomain.CurrentDomain.BaseDirectory;
			string envPath = Path.Combine(exeDir, "PureVerify.Data", "RipVerify", "setup", "PureVerifyDlg.env");
			var env = File.ReadAllLines(envPath, sjis)
				.Select(l => Regex.Match(l, "^\\*\\*(\\w+):\\s*\"(.*)\"")).Where(m => m.Success)
				.ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
			string workDirRoot = Path.Combine(exeDir, env["WorkDirRoot"]);

			DateTime now = DateTime.Now;
			string reportPath = args.Length == 8 ? args[7] : null;
			string job = reportPath != null ? Path.GetFileNameWithoutExtension(reportPath) : "Verify_" + now.ToString("yyyyMMdd_HHmmss");
			if (reportPath == null)
			{
				reportPath = Path.Combine(outputDir, "report", job + ".pdf");
			}
			string jobDir = Path.Combine(workDirRoot, job);
			if (Directory.Exists(jobDir))
			{
				Directory.Delete(jobDir, true);
			}
			Directory.CreateDirectory(Path.Combine(jobDir, "report"));

			// ファイル名順に対にして比較
			var targets = TiffFiles(targetDir);
			var references = TiffFiles(referenceDir);
			int pairs = Math.Min(targets.Length, references.Length);
			var pairLines = new List<string>();
			int ng = 0;
			for (int i = 0; i < pairs; i++)
			{
				int diff = CountDiff(targets[i], references[i], shift, margin);
				bool isNg = diff < 0 || diff > removePoints;
				if (isNg) { ng++; }
				pairLines.Add(string.Format("{0:000} {1} <-> {2} : {3} ({4})", i + 1, Path.GetFileName(targets[i]), Path.GetFileName(references[i]),
					isNg ? "NG" : "OK", diff < 0 ? "サイズ不一致" : "差分画素 " + diff));
			}

			string rule = new string('=', RuleWidth);
			var lines = new List<string>
			{
				"PureVerify 検版ログ (stand-in)",
				"日時: " + now.ToString("yyyy/MM/dd HH:mm:ss"),
				"ジョブ: " + job,
				"対象: " + Path.GetFullPath(targetDir),
				"リファレンス: " + Path.GetFullPath(referenceDir),
				"出力: " + Path.GetFullPath(outputDir),
				"位置ずれ: " + shift,
				"階調差: " + margin,
				"微小差分: " + removePoints,
				"目視: " + shadingOff,
				"レポート: " + Path.GetFullPath(reportPath),
				"ジョブフォルダ: " + jobDir,
				"",
				rule,
				"ページ組数: " + pairs,
				"OK: " + (pairs - ng),
				"NG: " + ng,
				"対応なしファイル: " + (targets.Length + references.Length - 2 * pairs),
				rule,
			};
			for (int i = 0; i < 16; i++)
			{
				lines.Add(i < pairLines.Count ? pairLines[i] : "");
			}
			lines.Add(rule);
			lines.Add(("判定: " + (ng == 0 && targets.Length == references.Length ? "OK" : "NG")).PadRight(RuleWidth));
			lines.Add(("NGページ: " + ng + " / " + pairs).PadRight(RuleWidth));
			lines.Add(rule);

			string logText = string.Join("\r\n", lines) + "\r\n";
			File.WriteAllText(Path.Combine(jobDir, "report", job + ".log"), logText, sjis);
			File.WriteAllText(Path.Combine(outputDir, job + ".log"), logText, sjis);
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath)));
			WriteReportPdf(reportPath, lines);

			Console.WriteLine(string.Format("pairs={0},NG={1},report={2}", pairs, ng, reportPath));
			Console.WriteLine(jobDir);
			return 0;
		}

		static string[] TiffFiles(string dir)
		{
			return Directory.GetFiles(dir)
				.Where(f => new[] { ".tif", ".tiff" }.Contains(Path.GetExtension(f).ToLower()))
				.OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToArray();
		}

		/// <summary>
		/// 差分画素数。位置ずれ±shift の範囲に階調差 margin 以内の画素がなければ差分。サイズが違えば -1
		/// </summary>
		static int CountDiff(string targetPath, string referencePath, int shift, int margin)
		{
			int w, h;
			int[] a = ReadPixels(targetPath, out w, out h);
			int rw, rh;
			int[] b = ReadPixels(referencePath, out rw, out rh);
			if (w != rw || h != rh) { return -1; }

			int n = 0;
			for (int y = 0; y < h; y++)
			{
				for (int x = 0; x < w; x++)
				{
					if (!HasNear(a[y * w + x], b, w, h, x, y, shift, margin) || !HasNear(b[y * w + x], a, w, h, x, y, shift, margin))
					{
						n++;
					}
				}
			}
			return n;
		}

		static bool HasNear(int px, int[] other, int w, int h, int x, int y, int shift, int margin)
		{
			for (int yy = Math.Max(0, y - shift); yy <= Math.Min(h - 1, y + shift); yy++)
			{
				for (int xx = Math.Max(0, x - shift); xx <= Math.Min(w - 1, x + shift); xx++)
				{
					int q = other[yy * w + xx];
					if (Math.Abs(((px >> 16) & 0xFF) - ((q >> 16) & 0xFF)) <= margin
						&& Math.Abs(((px >> 8) & 0xFF) - ((q >> 8) & 0xFF)) <= margin
						&& Math.Abs((px & 0xFF) - (q & 0xFF)) <= margin)
					{
						return true;
					}
				}
			}
			return false;
		}

		static int[] ReadPixels(string path, out int w, out int h)
		{
			using (var bmp = new Bitmap(path))
			{
				w = bmp.Width;
				h = bmp.Height;
				var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				var pixels = new int[w * h];
				for (int y = 0; y < h; y++)
				{
					System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * w, w);
				}
				bmp.UnlockBits(data);
				return pixels;
			}
		}

		/// <summary>
		/// ログと同じ行を並べた1ページのPDF。文字列は UTF-16 で UniJIS-UCS2-H の日本語フォント(埋め込みなし)で示す
		/// </summary>
		static void WriteReportPdf(string path, List<string> lines)
		{
			var content = new StringBuilder("BT /F1 9 Tf 11 TL 36 806 Td\n");
			foreach (var line in lines)
			{
				content.Append("<" + BitConverter.ToString(Encoding.BigEndianUnicode.GetBytes(line)).Replace("-", "") + "> Tj T*\n");
			}
			content.Append("ET");
			var objs = new[]
			{
				"<< /Type /Catalog /Pages 2 0 R >>",
				"<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
				"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
				"<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
				"<< /Type /Font /Subtype /Type0 /BaseFont /HeiseiKakuGo-W5-UniJIS-UCS2-H /Encoding /UniJIS-UCS2-H /DescendantFonts [6 0 R] >>",
				"<< /Type /Font /Subtype /CIDFontType0 /BaseFont /HeiseiKakuGo-W5 /CIDSystemInfo << /Registry (Adobe) /Ordering (Japan1) /Supplement 2 >> /FontDescriptor 7 0 R /DW 1000 /W [1 95 500] >>",
				"<< /Type /FontDescriptor /FontName /HeiseiKakuGo-W5 /Flags 4 /FontBBox [-92 -250 1010 922] /ItalicAngle 0 /Ascent 752 /Descent -221 /CapHeight 737 /StemV 114 >>",
			};
			var pdf = new StringBuilder("%PDF-1.4\n");
			var offsets = new List<int>();
			for (int i = 0; i < objs.Length; i++)
			{
				offsets.Add(pdf.Length);
				pdf.Append((i + 1) + " 0 obj\n" + objs[i] + "\nendobj\n");
			}
			int xref = pdf.Length;
			pdf.Append("xref\n0 " + (objs.Length + 1) + "\n0000000000 65535 f \n");
			foreach (var o in offsets) { pdf.Append(o.ToString("D10") + " 00000 n \n"); }
			pdf.Append("trailer\n<< /Size " + (objs.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
			File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
		}
	}
}
