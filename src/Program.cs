/*
 * Entry point and machine identity. Main picks the mode from the first argument: uninstall with no
 * window, the archive viewer for an existing file, or the main window. The machine code hashes WMI
 * hardware values together with the computer name, and it stays stable even where WMI fails.
 */
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace TordeLio {
    internal static class Program {
        [STAThread]
        static void Main(string[] args) {
            // This is handled before any window setup, so the uninstall entry runs silently and
            // exits.
            if (args.Length > 0 && args[0] == "/uninstall") { Install.Register(false); return; }   // 卸载项调用
            Application.EnableVisualStyles();
            // 双击压缩包 / 右键菜单传入 "%1"：直接打开查看窗口
            if (args.Length > 0 && File.Exists(args[0])) Application.Run(new ArchiveForm(args[0]));
            else Application.Run(new MainForm());
        }

        internal static string GetBoardSn() {
            return Wmi("Win32_BaseBoard", "SerialNumber");
        }

        // 机器码：CPU 编号 + 主板SN + 计算机名，取哈希；WMI 读不到时仍有计算机名
        internal static string GetMachineCode() {
            // The "|" separators keep the fields apart; if both WMI reads fail, the input is "||"
            // followed by the machine name.
            string raw = Wmi("Win32_Processor", "ProcessorId") + "|" + GetBoardSn() + "|" + Environment.MachineName;
            using (SHA256 sh = SHA256.Create()) {
                string hex = BitConverter.ToString(sh.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "");
                // BitConverter gives uppercase hex such as "1A-2B-..." and the dashes are removed.
                // Only the first 16 hex digits are kept, grouped 4-4-4-4, e.g.
                // "1A2B-3C4D-5E6F-7081".
                return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
            }
        }

        // 读第一条 WMI 记录的属性；Mono 下会抛 NotImplementedException，返回 ""
        private static string Wmi(string cls, string prop) {
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
                    foreach (ManagementBaseObject o in s.Get()) return (o[prop] + "").Trim();
            }
            catch { }
            return "";
        }
    }
}
