/*
 * Runs the 7-Zip command line and reports its output. Run starts the process with all three
 * streams redirected and closes stdin at once. It then drains stderr on a second thread and stdout
 * on the calling thread through Pump. Pump splits the text on newline, carriage return and
 * backspace, and sends "NN%" pieces to the progress callback and the rest to the log callback. Pw
 * builds the password switch that callers append to the argument string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace TordeLio {
    // 调用 7-Zip 命令行：程序旁有 7z.exe 就用它，否则用 PATH 里的 7z
    internal static class SevenZip {
        public static string Pw(string pass) {
            // An empty password adds no switch at all, e.g. "pw1" gives  -p"pw1"  and "" gives "".
            return pass == "" ? "" : " -p\"" + pass + "\"";
        }

        public static int Run(string args, Action<int> progress, Action<string> log) {
            string exe = Path.Combine(Application.StartupPath, "7z.exe");
            // A bare "7z" is looked up on PATH. If it is not found, Process.Start throws and the
            // exception reaches the caller.
            ProcessStartInfo si = new ProcessStartInfo(File.Exists(exe) ? exe : "7z", args);
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            si.RedirectStandardInput = true;      // 关掉输入：加密包没给密码时直接失败，不卡在输入密码
            si.RedirectStandardOutput = true;
            si.RedirectStandardError = true;
            si.StandardOutputEncoding = Encoding.UTF8;
            si.StandardErrorEncoding = Encoding.UTF8;
            object gate = new object();
            using (Process p = Process.Start(si)) {
                p.StandardInput.Close();
                // Both pipes are read at the same time so that neither fills its buffer and stalls
                // the child. The callbacks can therefore run on this extra thread as well as on
                // the caller's, and gate makes them run one at a time.
                Thread err = new Thread(delegate() { Pump(p.StandardError, gate, progress, log); });
                err.Start();
                Pump(p.StandardOutput, gate, progress, log);
                // The stderr thread is joined before the exit code is read, so all output has been
                // delivered when Run returns.
                err.Join();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        // 按字符读：-bsp1 的 "NN%" 进度用退格或 \r 分隔，不带换行
        private static void Pump(StreamReader r, object gate, Action<int> progress, Action<string> log) {
            StringBuilder sb = new StringBuilder();
            while (true) {
                int c = r.Read();
                // EOF also goes through the flush below, so the last unterminated piece is still
                // reported before the loop returns.
                if (c != -1 && c != '\n' && c != '\r' && c != '\b') { sb.Append((char)c); continue; }
                string s = sb.ToString().Trim();
                sb.Length = 0;
                // Only a leading number counts as progress, e.g. " 45% 3 + a.txt" is trimmed,
                // matches, and gives progress(45). An empty piece, such as one between "\r\n", is
                // dropped.
                Match m = Regex.Match(s, @"^(\d+)%");
                lock (gate) {
                    if (m.Success) { if (progress != null) progress(int.Parse(m.Groups[1].Value)); }
                    else if (s != "" && log != null) log(s);
                }
                if (c == -1) return;
            }
        }
    }
}
