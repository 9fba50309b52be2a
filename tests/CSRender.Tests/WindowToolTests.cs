/*
 * Calls OutputTIFF and CompareTIFF directly, as the window would. PDFs are rendered to TIFF
 * folders, PureVerify.exe is run on them, and the log and report it produces are checked, along
 * with the move of the log into work/report.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CSRender.Tests
{
	/// <summary>
	/// ウィンドウの出力(OutputTIFF)と検版(CompareTIFF)。WPFの型を使わないので Mono で動く
	/// </summary>
	public class WindowToolTests
	{
		[Fact]
		public void RunCSRender_ConvertsPdfToTiffPagesInFolder()
		{
			var dir = TestPdf.NewDir();
			var pdf = TestPdf.Write(Path.Combine(dir, "a.pdf"), "1 0 0", "0 1 0", "0 0 1");
			var all = Directory.CreateDirectory(Path.Combine(dir, "all")).FullName;
			var some = Directory.CreateDirectory(Path.Combine(dir, "some")).FullName;

			// First the whole PDF goes into all, then only pages 1 and 3 go into some through the
			// page option.
			var res = OutputTIFF.runCSRender("72", "TIFF", false, "", pdf, all);
			OutputTIFF.runCSRender("72", "TIFF", true, "1,3", pdf, some);

			// "result=3" is expected in the output of the three-page conversion.
			Assert.Contains("result=3", res);
			Assert.Equal(new[] { "a.pdf.1.tiff", "a.pdf.2.tiff", "a.pdf.3.tiff" }, Directory.GetFiles(all).Select(Path.GetFileName).OrderBy(x => x));
			Assert.Equal(new[] { "a.pdf.1.tiff", "a.pdf.3.tiff" }, Directory.GetFiles(some).Select(Path.GetFileName).OrderBy(x => x));
		}

		[Fact]
		public void CompareTiff_PureVerifyFindsTheDifferingPage_ReportAndLogInWorkReport()
		{
			var work = TestPdf.NewDir();
			var tgt = Directory.CreateDirectory(Path.Combine(work, "work", "targetTIFF")).FullName;
			var rf = Directory.CreateDirectory(Path.Combine(work, "work", "referenceTIFF")).FullName;
			// Target pages are red and green and reference pages red and black, so only the second
			// pair should differ.
			OutputTIFF.runCSRender("72", "TIFF", false, "", TestPdf.Write(Path.Combine(work, "t.pdf"), "1 0 0", "0 1 0"), tgt);
			OutputTIFF.runCSRender("72", "TIFF", false, "", TestPdf.Write(Path.Combine(work, "r.pdf"), "1 0 0", "0 0 0"), rf);

			// Shift, colour margin and remove points are all 0, so any differing pixel makes a
			// page NG.
			var jobDir = CompareTIFF.runPureVerify(tgt, rf, work, "0", "0", "0", "0", false, "");

			var log = File.ReadAllLines(Directory.GetFiles(Path.Combine(jobDir, "report"), "*.log").Single(), Encoding.GetEncoding("Shift_JIS"));
			// log[16] is the 17th line of the log.
			Assert.Equal("NG: 1", log[16]);
			// Line numbers are 1-based, hence n - 1.
			Assert.All(new[] { 14, 19, 36, 37, 38, 39 }, n => Assert.True(log[n - 1].Length >= 66, "line " + n));
			var reportName = CompareTIFF.getReportName(jobDir);
			// The report PDF is expected in work/report under the job folder's name plus ".pdf".
			Assert.True(File.Exists(Path.Combine(work, "report", reportName)), reportName);

			CompareTIFF.moveReport(work, jobDir);
			Assert.Empty(Directory.GetFiles(work, "*.log"));
			Assert.True(File.Exists(Path.Combine(work, "report", Path.GetFileName(jobDir) + ".log")));

			// レポートを指定した場合はその名前のジョブ
			var chosen = Path.Combine(work, "report", "mine.pdf");
			// With a chosen report path, the job folder takes the file name without extension, so
			// "mine".
			jobDir = CompareTIFF.runPureVerify(tgt, rf, work, "0", "0", "0", "0", true, chosen);
			Assert.Equal("mine", Path.GetFileName(jobDir));
			Assert.True(File.Exists(chosen));
		}
	}
}
