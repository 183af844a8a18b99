/*
 * Registers or removes the program for the current user only. Register(true) writes an "Open with"
 * application entry, a ProgId, per-extension OpenWithProgids and right-click verbs, an uninstall
 * entry, and .url shortcuts on the desktop and in the Start menu Programs folder. Register(false)
 * deletes the same keys, values and shortcuts. Each value is written through Set, which creates
 * any missing key path first.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TordeLio {
    // 安装到系统 / 卸载：只写当前用户（HKCU），不需要管理员权限
    internal static class Install {
        /// <summary>
        /// The same ProgId is the value name added under each extension's OpenWithProgids and the
        /// key that holds its own open command, so uninstall has to remove it in both places.
        /// </summary>
        private const string ProgId = "garvera.archive";
        private const string AppKey = @"Software\Classes\Applications\garvera.exe";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\garvera";
        private static readonly string[] Exts = { ".7z", ".zip", ".rar", ".tar", ".gz", ".xz", ".bz2", ".001" };

        /// <summary>
        /// Any exception from any step is caught and dropped, so a failure part-way stops the
        /// remaining steps without any report to the caller.
        /// </summary>
        public static void Register(bool on) {
            string exe = Application.ExecutablePath;
            // The executable path and the %1 placeholder are quoted so that paths with spaces stay
            // one argument, e.g. "C:\Apps\garvera.exe" "%1".
            string cmd = "\"" + exe + "\" \"%1\"";
            RegistryKey cu = Registry.CurrentUser;
            try {
                if (on) {
                    Set(AppKey, "FriendlyAppName", "garvera");                                 // 打开方式
                    Set(AppKey + @"\shell\open\command", "", cmd);
                    Set(@"Software\Classes\" + ProgId + @"\shell\open\command", "", cmd);      // 文件关联
                    foreach (string e in Exts) {
                        Set(@"Software\Classes\" + e + @"\OpenWithProgids", ProgId, "");
                        Set(@"Software\Classes\SystemFileAssociations\" + e + @"\shell\garvera", "", "用 garvera 查看");   // 右键菜单
                        Set(@"Software\Classes\SystemFileAssociations\" + e + @"\shell\garvera\command", "", cmd);
                    }
                    Set(UninstallKey, "DisplayName", "garvera");                               // 卸载项
                    Set(UninstallKey, "DisplayVersion", "1.3");
                    Set(UninstallKey, "DisplayIcon", exe);
                    // This command line is what Program.Main recognises as the uninstall request.
                    Set(UninstallKey, "UninstallString", "\"" + exe + "\" /uninstall");
                }
                else {
                    // With throwOnMissingSubKey set to false, keys that are already gone are
                    // skipped, so uninstalling twice does no harm.
                    cu.DeleteSubKeyTree(AppKey, false);
                    cu.DeleteSubKeyTree(@"Software\Classes\" + ProgId, false);
                    foreach (string e in Exts) {
                        // Only this program's value is removed; the extension key and any other
                        // programs' OpenWithProgids values stay.
                        using (RegistryKey k = cu.OpenSubKey(@"Software\Classes\" + e + @"\OpenWithProgids", true))
                            if (k != null) k.DeleteValue(ProgId, false);
                        cu.DeleteSubKeyTree(@"Software\Classes\SystemFileAssociations\" + e + @"\shell\garvera", false);
                    }
                    cu.DeleteSubKeyTree(UninstallKey, false);
                }
                // 桌面快捷方式、开始菜单：纯文本 .url，不用 COM；系统没有的文件夹跳过
                foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }) {
                    string dir = Environment.GetFolderPath(f);
                    // GetFolderPath returns an empty string when the special folder does not exist
                    // on this system.
                    if (dir == "") continue;
                    string link = Path.Combine(dir, "garvera.url");
                    // File.Delete does not throw when the shortcut is already absent.
                    if (!on) { File.Delete(link); continue; }
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(link, "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
                }
            }
            catch { }
        }

        private static void Set(string key, string name, string value) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue(name, value);
        }
    }
}
