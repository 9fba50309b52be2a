/*
 * Provides two process helpers. One installs a single hook that kills the current process about
 * ten seconds after its parent exits; the parent is found by a WMI query on Win32_Process. The
 * other joins an argument list into one escaped command line and starts a child process, with an
 * optional wait.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;
using CSRender;
using System.Text.RegularExpressions;
using Ut;
using System.Linq;
using System.Management;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;

namespace Ut {
public class Ut {
   ///<summary>メインプロセスが終了したら自己終了させる
   /// <br />(C#でなければParrentProcessを正確に取れないらしい)</summary>
   private static Process _SingletonProc = null;
   public static void SetAutoSelfKillByMainProcEnd(bool bEnable=true) {
      // The hook is installed once only: the field is set after the first enabled call, and later
      // calls return early.
      if(_SingletonProc!=null) { return; }
      if(!bEnable) { return; }
      Process proc = Process.GetProcessById(GetParentProcessId());
      // Exited is raised only when EnableRaisingEvents is true.
      proc.EnableRaisingEvents = true;
      proc.Exited += new EventHandler((s, a) => {
         Console.WriteLine("SetAutoSelfKillByMainProcEnd:Exited Event!!!!");
         Process mainP = s as Process;
         Console.WriteLine(string.Format("Sure ProcName is {0}({1}) {2}", mainP.ProcessName, mainP.Id, mainP.StartInfo.Arguments));
         //!プロセスを終了しても,応答なしのやつが残るので、再実行ボタンでダメになる
         //!すぐに終了させると,まだ動的に読んでいるdll(icu.dll)などがつかんでいるのか起動に時間がかかる(しかも読み込み待ち状態なので重い)
         System.Threading.Thread.Sleep(10000); //10sec
         mainP.Close();
         mainP.Dispose();
         Console.WriteLine("SetAutoSelfKillByMainProcEnd:Exited Event!!!!(afer10sec)");
         Process.GetCurrentProcess().Kill(); //自己終了
      });
      // Keeping the parent Process in a static field keeps it reachable and marks the hook as
      // installed.
      _SingletonProc = proc;
   }
   /// <summary>
   /// Matches a double quote together with any backslashes right before it.
   /// </summary>
   private static Regex ReCommandLineEscapePattern = new Regex(@"(\\*)""");
   private static Regex ReLastBackSlashPattern = new Regex(@"(\\+)$");
   public static string makeCmdLine(IEnumerable<string> args) {
      if (args == null) { throw new ArgumentNullException("args"); }
      //まず、「"」をエスケープする。「\"」は「\\\"」に、「"」は「\"」となる。
      //Abc \" abcde" => Abc \\\" abcde\"
      return string.Join(" ", args.Select(v =>EscapeCommandLine(v)));
   }
   internal static string EscapeCommandLine(string v) {
      // A null or empty argument adds nothing to the joined line, not a quoted empty string.
      if (string.IsNullOrEmpty(v)) { return ""; }
      var hasSpace = (v.IndexOfAny(new char[] { ' ', '\t' }) != -1);
      // The backslashes before a quote are doubled and the quote is escaped. For example, a\"b
      // becomes a\\\"b, and a"b becomes a\"b.
      v = ReCommandLineEscapePattern.Replace(v, @"$1\$&");
      if (hasSpace) {
         // Trailing backslashes are doubled so they do not escape the closing quote. For example,
         // C:\my dir\ becomes "C:\my dir\\".
         v = @"""" + ReLastBackSlashPattern.Replace(v, "$1$1") + @"""";
      }
      return v;
   }
   public static Process DoCmd(IEnumerable<string> cmdAndArgs, bool bSameConsole = true, bool bEcho = true, bool bWait = false, int nWaitLimitMSec = -1) {
      // The first element is the executable. An empty sequence makes First throw.
      string subExeExtended = cmdAndArgs.First();
      string args = makeCmdLine(cmdAndArgs.Skip(1));
      Process subProc = new Process();
      subProc.StartInfo.FileName = subExeExtended;
      subProc.StartInfo.Arguments = args;
      if (bSameConsole) {
         subProc.StartInfo.UseShellExecute = false;
         subProc.StartInfo.CreateNoWindow = false;
      } else {
         subProc.StartInfo.UseShellExecute = true;// GUIアプリと共有コンソールを使用しない
         subProc.StartInfo.CreateNoWindow = true; // コマンドプロンプト(黒いの)を表示しない
         subProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden; // UseShellExecuteではCreateNoWindowが効かないため
      }
      subProc.Start();
      //外部プロセス終了待ち
      if (bWait) {
         // A limit of -1 waits with no limit. Any other value kills the child if it has not exited
         // in time.
         if (nWaitLimitMSec==-1) {
            subProc.WaitForExit();
         } else {
            bool bExited = subProc.WaitForExit(nWaitLimitMSec);
            if (!bExited) {
               Console.WriteLine("処理が終了しないので強制終了");
               subProc.Kill();
            }
         }
      }
      // The returned Process is not disposed here, so the caller owns it.
      return subProc;
   }
   private static int GetParentProcessId() {
      int id = GetCurrentProcessId();
      var query = string.Format(string.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}",id));
      using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", query)) {
         using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = searcher.Get().GetEnumerator()) {
            if (enumerator.MoveNext()) {
               // WMI gives ParentProcessId as a boxed uint, so it must be unboxed as uint before
               // the cast to int.
               return (int)(uint)enumerator.Current["ParentProcessId"];
            } else {
               throw new ApplicationException("Couldn't Get ParrentProcessId.");
            }
         }
      }
   }
   private static int GetCurrentProcessId() {
      return Process.GetCurrentProcess().Id;
   }

}
}
