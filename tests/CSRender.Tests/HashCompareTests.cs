/*
 * Runs CSRender.exe through TestPdf in a fresh temporary folder holding small one-colour-per-page
 * PDFs. It checks /MkHash hash files and /FC page comparisons of two PDFs or two folders, and also
 * exercises HashData directly. Results pulls the "[tag]:file.page" items out of the "@CMP@" lines,
 * whether they come from the console output or from the /Result file. In the comparisons the
 * asserted exit code follows the number of differing pages: 0, 1 and 2.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CSRender.UtHash;
using Xunit;

namespace CSRender.Tests
{
	/// <summary>
	/// ページハッシュ(/MkHash)と比較(/FC)
	/// </summary>
	public class HashCompareTests
	{
		/// <summary>
		/// The folder-mode hash file name: "RenderHash_" followed by the same render info
		/// "72.0_Crop_JPG_91" that the single-PDF test reads from the header.
		/// </summary>
		const string HashJson = "RenderHash_72.0_Crop_JPG_91.json";

		[Fact]
		public void MkHash_OnePdfOnFreshFolder_WritesHashFileInImg()
		{
			var dir = TestPdf.NewDir();
			TestPdf.Write(Path.Combine(dir, "a.pdf"), "1 0 0", "0 1 0");

			var r = TestPdf.Run(dir, "/MkHash", "a.pdf");

			// The expected 2 matches the page count of the two-page PDF.
			Assert.Equal(2, r.Code);
			var h = HashData.load(Path.Combine(dir, "IMG", "a.pdf.hash"));
			Assert.Equal("72.0_Crop_JPG_91", h.Head.GetRenderInfoStr());
			var codes = h.Files["a.pdf"].PageHashCode;
			Assert.Equal(2, codes.Count);
			// Each page hash must be exactly 64 uppercase hex digits.
			Assert.All(codes, c => Assert.Matches("^[0-9A-F]{64}$", c));
			// The two pages differ only in colour, so equal hashes would mean the colour is not
			// hashed.
			Assert.NotEqual(codes[0], codes[1]);
			// Making hashes must not leave rendered JPG images behind.
			Assert.Empty(Directory.GetFiles(Path.Combine(dir, "IMG"), "*.jpg"));
		}

		[Fact]
		public void MkHash_Folder_WritesOneJsonWithEveryPdf()
		{
			var dir = TestPdf.NewDir();
			var src = Directory.CreateDirectory(Path.Combine(dir, "pdfs")).FullName;
			TestPdf.Write(Path.Combine(src, "a.pdf"), "1 0 0");
			TestPdf.Write(Path.Combine(src, "b.pdf"), "0 1 0", "0 0 1");

			TestPdf.Run(dir, "/MkHash", "pdfs", "/NoExeSepa");

			var h = HashData.load(Path.Combine(src, HashJson));
			// Assert.Equal on sequences also checks order, so the keys must come out as a.pdf then
			// b.pdf.
			Assert.Equal(new[] { "a.pdf", "b.pdf" }, h.Files.Keys);
			Assert.Equal(2, h.Files["b.pdf"].PageHashCode.Count(c => c.Length == 64));
		}

		[Fact]
		public void Compare_TwoPdfs_ReportsDifferingPageWithImages()
		{
			var dir = TestPdf.NewDir();
			TestPdf.Write(Path.Combine(dir, "a.pdf"), "1 0 0", "0 1 0", "0 0 1");
			TestPdf.Write(Path.Combine(dir, "b.pdf"), "1 0 0", "0 0 0", "0 0 1");

			var r = TestPdf.Run(dir, "/FC", "a.pdf", "b.pdf", "/Result", "r.txt", "/O", "diff");

			// Only page 2 differs (green against black), so one difference is expected.
			Assert.Equal(1, r.Code);
			var expected = new[] { "[OK]:a.pdf.1", "[@Difference]:a.pdf.2", "[OK]:a.pdf.3" };
			Assert.Equal(expected, Results(r.Output));
			// The /Result file must hold the same result lines as the console.
			Assert.Equal(expected, Results(File.ReadAllText(Path.Combine(dir, "r.txt"))));
			// A differing page writes both a reference and a target image into the /O folder.
			Assert.Equal(new[] { "a.pdf.2.ref.jpg", "a.pdf.2.tgt.jpg" },
				Directory.GetFiles(Path.Combine(dir, "diff")).Select(Path.GetFileName).OrderBy(x => x));

			Assert.Equal(0, TestPdf.Run(dir, "/FC", "a.pdf", "a.pdf").Code);

			// 比較相手にないページは不一致、画像はTgtのみ
			TestPdf.Write(Path.Combine(dir, "short.pdf"), "1 0 0");
			// short.pdf has one page, so pages 2 and 3 of a.pdf have no counterpart.
			r = TestPdf.Run(dir, "/FC", "a.pdf", "short.pdf", "/O", "diff2");
			Assert.Equal(2, r.Code);
			Assert.Equal(new[] { "[OK]:a.pdf.1", "[@Difference]:a.pdf.2", "[@Difference]:a.pdf.3" }, Results(r.Output));
			// With no reference page there is only a target image for pages 2 and 3.
			Assert.Equal(new[] { "a.pdf.2.tgt.jpg", "a.pdf.3.tgt.jpg" },
				Directory.GetFiles(Path.Combine(dir, "diff2")).Select(Path.GetFileName).OrderBy(x => x));
		}

		[Fact]
		public void Compare_TwoFolders_WarnsUnmatchedAndUsesHashFiles()
		{
			var dir = TestPdf.NewDir();
			Directory.CreateDirectory(Path.Combine(dir, "tgt"));
			Directory.CreateDirectory(Path.Combine(dir, "ref"));
			TestPdf.Write(Path.Combine(dir, "tgt", "x.pdf"), "1 0 0", "0 1 0");
			TestPdf.Write(Path.Combine(dir, "ref", "x.pdf"), "1 0 0", "0 0 0");
			TestPdf.Write(Path.Combine(dir, "tgt", "only.pdf"), "1 0 0");

			var r = TestPdf.Run(dir, "/FC", "tgt", "ref", "/NoExeSepa", "/Result", "r.txt");

			Assert.Equal(1, r.Code);
			// only.pdf exists only in tgt, so it is warned about and not compared.
			Assert.Contains("warning [no match]=tgt:only.pdf", r.Output);
			// No hash files exist yet, so both counts are 0.
			Assert.Contains("UsingHashFile:tgt(0),ref(0)", r.Output);
			Assert.Equal(new[] { "[OK]:x.pdf.1", "[@Difference]:x.pdf.2" }, Results(r.Output));
			// Without /O the diff images go to a "tgt.DiffImage" folder beside the target folder.
			Assert.True(File.Exists(Path.Combine(dir, "tgt.DiffImage", "x.pdf.2.tgt.jpg")));

			TestPdf.Run(dir, "/MkHash", "tgt", "/NoExeSepa");
			TestPdf.Run(dir, "/MkHash", "ref", "/NoExeSepa");
			r = TestPdf.Run(dir, "/FC", "tgt", "ref", "/NoExeSepa");
			// After /MkHash on both folders, each side reports one hash file and the results are
			// unchanged.
			Assert.Contains("UsingHashFile:tgt(1),ref(1)", r.Output);
			Assert.Equal(new[] { "[OK]:x.pdf.1", "[@Difference]:x.pdf.2" }, Results(r.Output));
		}

		[Fact]
		public void Compare_ByHashFiles_PageWithOtherHashDiffersWithoutRendering()
		{
			var dir = TestPdf.NewDir();
			foreach (var d in new[] { "tgt", "ref" })
			{
				Directory.CreateDirectory(Path.Combine(dir, d));
				TestPdf.Write(Path.Combine(dir, d, "x.pdf"), "1 0 0", "0 1 0");
				TestPdf.Run(dir, "/MkHash", d, "/NoExeSepa");
			}
			var refJson = Path.Combine(dir, "ref", HashJson);
			var h = HashData.load(refJson);
			// Both PDFs render identically, so the page 1 difference can only come from this
			// altered hash of 64 zeros.
			h.Files["x.pdf"].PageHashCode[0] = new string('0', 64);
			h.save(refJson);

			var r = TestPdf.Run(dir, "/FC", "tgt", "ref", "/NoExeSepa");

			Assert.Equal(new[] { "[@Difference]:x.pdf.1", "[OK]:x.pdf.2" }, Results(r.Output));
		}

		/// <summary>
		/// TestPdf.Run reads the exit code as sbyte, which is how -1 can be asserted.
		/// </summary>
		[Theory]
		[InlineData(null, "比較モードで2つ目のpdfファイルが指定されてません")]
		[InlineData("none.pdf", "比較ファイルが存在しません")]
		public void Compare_WithoutReference_ExitsMinusOne(string reference, string message)
		{
			var dir = TestPdf.NewDir();
			TestPdf.Write(Path.Combine(dir, "a.pdf"), "1 0 0");

			var r = reference == null ? TestPdf.Run(dir, "/FC", "a.pdf") : TestPdf.Run(dir, "/FC", "a.pdf", reference);

			Assert.Equal(-1, r.Code);
			Assert.Contains(message, r.Output);
		}

		[Fact]
		public void HashData_SetFileAddGet_MarkDirtyOnChange()
		{
			var pdf = TestPdf.Write(Path.Combine(TestPdf.NewDir(), "a.pdf"), "1 0 0", "0 1 0");
			var h = new HashData();

			// Before SetFile registers the file, there is no slot for the hash to go into.
			Assert.False(h.AddHashCode(pdf, 1, "AA"));   // 枠がなければ登録できない
			Assert.True(h.SetFile(pdf, 2));
			Assert.True(h.Head.Dirty);
			Assert.True(h.AddHashCode(pdf, 2, "BB"));
			Assert.Equal("BB", h.GetHashCode(pdf, 2));
			// A page past the last one gives an empty string.
			Assert.Equal("", h.GetHashCode(pdf, 3));

			h.Head.Dirty = false;
			// Adding an identical value must not set Dirty.
			h.AddHashCode(pdf, 2, "BB");                  // 同じ値は変更なし
			Assert.True(h.SetFile(pdf, 2));
			Assert.False(h.Head.Dirty);
			Assert.Equal("BB", h.GetHashCode(pdf, 2));

			// A different page count makes SetFile return false and marks the data dirty.
			Assert.False(h.SetFile(pdf, 3));              // ページ数変化
			Assert.True(h.Head.Dirty);

			h.Head.Dirty = false;
			// Only the file's modification time changes; SetFile still returns true but drops the
			// stored hashes.
			File.SetLastWriteTimeUtc(pdf, DateTime.UtcNow.AddHours(-1));
			Assert.True(h.SetFile(pdf, 2));               // 更新日時の変化でハッシュをクリア
			Assert.True(h.Head.Dirty);
			Assert.Equal("", h.GetHashCode(pdf, 2));
		}

		[Fact]
		public void HashData_SaveThenLoad_KeepsHashes()
		{
			var dir = TestPdf.NewDir();
			var pdf = TestPdf.Write(Path.Combine(dir, "a.pdf"), "1 0 0", "0 1 0");
			var h = new HashData();
			h.Head.SetRenderInfo("100", "Crop", "PNG", "91");
			h.SetFile(pdf, 2);
			h.AddHashCode(pdf, 1, "AA");
			h.AddHashCode(pdf, 2, "BB");

			// GetHashFileName joins the base path and the render info into
			// "h_100_Crop_PNG_91.json", as the loaded path below confirms.
			Assert.True(h.save(HashData.GetHashFileName(Path.Combine(dir, "h"), "100", "Crop", "PNG", "91")));
			string path = "";
			// Loading by PDF path and base name "h" finds the json in the PDF's folder and hands
			// its full path back through path.
			var loaded = HashData.load(pdf, "h", "100", "Crop", "PNG", "91", ref path);

			Assert.Equal(Path.Combine(dir, "h_100_Crop_PNG_91.json"), path);
			// Freshly loaded data must start clean.
			Assert.False(loaded.Head.Dirty);
			Assert.Equal("100_Crop_PNG_91", loaded.Head.HashBaseName);
			Assert.Equal(new[] { "AA", "BB" }, loaded.Files["a.pdf"].PageHashCode);
		}

		static string[] Results(string text)
		{
			// Multiline makes ^ match at each line, and the greedy ".*:" backtracks to the last
			// bracketed tag, so "@CMP@...:[OK]:a.pdf.1" yields "[OK]:a.pdf.1".
			return Regex.Matches(text, @"^@CMP@.*:(\[[^\]]+\]:\S+)", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
		}
	}
}
