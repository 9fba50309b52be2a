/*
 * Builds CSRender.exe option lists from the window's settings and starts that exe, or
 * PureVerify.exe for CompareTIFF, as a hidden child process. It returns what the child wrote to
 * standard output once it has exited.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

//名前空間
namespace CSRender
{
	//CSRender.exe を起動してPDFを画像に変換する (WPFの型は使わない)
	public static class OutputTIFF
	{
		//ウィンドウのexeと同じフォルダ
		internal static string ExeDir()
		{
			return System.AppDomain.CurrentDomain.BaseDirectory;
		}

		//CSRender.exe を起動して変換し、出力された文字列を返す
		public static string runCSRender(string dpi, string format, bool splitMode, string pages, string input, string outputDir)
		{
			// The format name is used as an option, so "TIFF" becomes "/TIFF".
			List<string> args = new List<string> { "/D", dpi, "/" + format };
			if (splitMode)
			{
				args.Add("/P");
				args.Add(pages);
			}
			// An empty outputDir leaves /O out entirely.
			if (outputDir != "")
			{
				args.Add("/O");
				args.Add(outputDir);
			}
			//入力は /F で渡す ("/"や"-"で始まるパスもオプションと見なされない)
			args.Add("/F");
			args.Add(input);
			// The exit code is discarded here; only the output text is returned.
			return run(Path.Combine(ExeDir(), "CSRender.exe"), args, out _);
		}

		//exeを起動して終了を待ち、標準出力と終了コードを返す
		internal static string run(string exePath, IEnumerable<string> args, out int exitCode)
		{
			ProcessStartInfo psi = new ProcessStartInfo(exePath, Ut.Ut.makeCmdLine(args));
			psi.UseShellExecute = false;
			psi.CreateNoWindow = true;   //コマンドプロンプト(黒いの)を表示しない
			psi.RedirectStandardOutput = true;
			using (Process p = Process.Start(psi))
			{
				// Standard output is read to the end before waiting, so a child that fills the
				// pipe is not left blocked while this side waits for it to exit.
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				exitCode = p.ExitCode;
				return output;
			}
		}
	}
}
