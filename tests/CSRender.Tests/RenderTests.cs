/*
 * Starts CSRender.exe as a process on PDFs made by TestPdf. It checks output names, pixel size and
 * colour, page range parsing, rejection of bad options, and Enc.SaveImage's format choice.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace CSRender.Tests
{
	/// <summary>
	/// レンダリング (CSRender.exe をプロセスとして起動)
	/// </summary>
	public class RenderTests
	{
		[Fact]
		public void RenderOnePdf_WritesAskedPagesAtDpiInOutputDir()
		{
			var dir = TestPdf.NewDir();
			TestPdf.Write(Path.Combine(dir, "a.pdf"), "1 0 0", "0 1 0", "0 0 1");
			var outDir = Path.Combine(dir, "out");

			// Writes PNG at 100 dpi, pages 2 to 3 only, into outDir.
			var r = TestPdf.Run(dir, "a.pdf", "/PNG", "/D", "100", "/P", "2-3", "/O", outDir);

			// The code is 3 even though two pages are written.
			Assert.Equal(3, r.Code);
			Assert.Equal(new[] { "a.pdf.2.png", "a.pdf.3.png" }, Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(x => x));
			using (var bmp = new Bitmap(Path.Combine(outDir, "a.pdf.2.png")))
			{
				// A 144x72 pt page at 100 dpi is 144*100/72 = 200 by 72*100/72 = 100 pixels.
				Assert.Equal(new Size(200, 100), bmp.Size);
			}
			var c = TestPdf.Center(Path.Combine(outDir, "a.pdf.2.png"));
			// Page 2 was filled green ("0 1 0"), and the centre lies inside the filled rectangle.
			Assert.True(c.G > 200 && c.R < 50 && c.B < 50, c.ToString());
		}

		[Fact]
		public void RenderFolder_NoExeSepa_WritesEveryPdfIntoFolderImg()
		{
			var dir = TestPdf.NewDir();
			var src = Directory.CreateDirectory(Path.Combine(dir, "pdfs")).FullName;
			TestPdf.Write(Path.Combine(src, "a.pdf"), "1 0 0", "0 1 0");
			TestPdf.Write(Path.Combine(src, "b.pdf"), "0 0 1");

			var r = TestPdf.Run(dir, "pdfs", "/NoExeSepa");

			Assert.Contains("tgt=2/2", r.Output);
			// With /NoExeSepa and no /O, JPGs for every PDF go to a sibling folder named
			// "pdfs.IMG".
			Assert.Equal(new[] { "a.pdf.1.jpg", "a.pdf.2.jpg", "b.pdf.1.jpg" },
				Directory.GetFiles(src + ".IMG").Select(Path.GetFileName).OrderBy(x => x));
		}

		[Theory]
		[InlineData("2-", "2,3")]     // 終了側省略は最終ページまで
		[InlineData("3-1", "1,2,3")]  // 逆順は入れ替え
		[InlineData("1,3", "1,3")]    // カンマ区切り
		[InlineData("2-9,7", "2,3")]  // 最終ページを超える番号
		public void PageRange_SelectsPages(string range, string pages)
		{
			var dir = TestPdf.NewDir();
			TestPdf.Write(Path.Combine(dir, "a.pdf"), "1 0 0", "0 1 0", "0 0 1");

			// Without /O the images go to an IMG folder in the working directory.
			TestPdf.Run(dir, "a.pdf", "/P", range);

			Assert.Equal(pages.Split(',').Select(p => "a.pdf." + p + ".jpg"),
				Directory.GetFiles(Path.Combine(dir, "IMG")).Select(Path.GetFileName).OrderBy(x => x));
		}

		[Theory]
		[InlineData("/D", "abc", "解像度が不正です")]
		[InlineData("/JPEGQ", "0", "JPEG Qualityが不正です")]
		[InlineData("/H", null, "[Basic Rendering]")]
		public void BadOptionsAndHelp_PrintMessageAndExitMinusOne(string opt, string value, string message)
		{
			var dir = TestPdf.NewDir();
			TestPdf.Write(Path.Combine(dir, "a.pdf"), "1 0 0");

			var r = value == null ? TestPdf.Run(dir, opt, "a.pdf") : TestPdf.Run(dir, opt, value, "a.pdf");

			Assert.Equal(-1, r.Code);
			Assert.Contains(message, r.Output);
			// A rejected option must stop before any IMG folder is created.
			Assert.False(Directory.Exists(Path.Combine(dir, "IMG")));
		}

		[Fact]
		public void SaveImage_ShortTypeName_SavesInThatFormat()
		{
			var path = Path.Combine(TestPdf.NewDir(), "a.tif");
			using (var bmp = new Bitmap(10, 10))
			{
				// "tif" is a short type name, not a full format name.
				new UtImage.Enc().SaveImage(bmp, path, "tif");
			}
			using (var saved = new Bitmap(path))
			{
				Assert.Equal(System.Drawing.Imaging.ImageFormat.Tiff, saved.RawFormat);
			}
		}

		[Fact]
		public void MissingPdf_ExitsMinusOne()
		{
			var r = TestPdf.Run(TestPdf.NewDir(), "none.pdf");

			Assert.Equal(-1, r.Code);
			Assert.Contains("ファイルが存在しません", r.Output);
		}
	}
}
