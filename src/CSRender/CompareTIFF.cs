/*
 * Runs PureVerify.exe from the application folder through OutputTIFF.run. It takes the last
 * non-empty line of the exe's standard output as the job folder, and a non-zero exit code or blank
 * output throws with the whole output. getReportName turns that folder into a report file name,
 * and moveReport then moves the work folder's logs into its report subfolder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

//名前空間
namespace CSRender
{
	//PureVerify.exe に TIFF フォルダを渡して検版する (WPFの型は使わない)
	public static class CompareTIFF
	{
		//PureVerify.exe を起動して検版し、最後に出力されたジョブフォルダを返す。失敗したら例外
		public static string runPureVerify(string targetDir, string referenceDir, string workDir, string shiftPixel, string colorMargin, string removePoint, string shadingOff, bool useSelReport, string reportPath)
		{
			List<string> args = new List<string> { targetDir, referenceDir, workDir, shiftPixel, colorMargin, removePoint, shadingOff };
			if (useSelReport)
			{
				// The report path goes in only as an eighth argument, so with useSelReport false
				// the exe gets seven.
				args.Add(reportPath);
			}
			int exitCode;
			string output = OutputTIFF.run(Path.Combine(OutputTIFF.ExeDir(), "PureVerify.exe"), args, out exitCode);
			// Splitting on both CR and LF and dropping empty entries keeps a trailing newline from
			// making the last entry empty: "a\r\nb\r\n" gives "b".
			string jobDir = output.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
			if (exitCode != 0 || jobDir == null)
			{
				throw new System.InvalidOperationException("PureVerify.exe が失敗しました(終了コード" + exitCode + ")\r\n" + output);
			}
			return jobDir;
		}

		//レポート名 (ジョブフォルダ名.pdf)
		public static string getReportName(string targetLogDir)
		{
			return Path.GetFileName(targetLogDir) + ".pdf";
		}

		//作業（出力）フォルダ直下にある検版ログ*.logを/reportにある同名ファイルに上書き移動する
		public static void moveReport(string workDir, string targetLogDir)
		{
			string reportDir = Path.Combine(workDir, "report");
			Directory.CreateDirectory(reportDir);
			foreach (string log in Directory.GetFiles(workDir, "*.log", SearchOption.TopDirectoryOnly))
			{
				string dest = Path.Combine(reportDir, Path.GetFileName(log));
				// File.Move throws when the destination exists, so an older log of the same name
				// is deleted first.
				if (File.Exists(dest))
				{
					File.Delete(dest);
				}
				File.Move(log, dest);
			}
		}
	}
}
