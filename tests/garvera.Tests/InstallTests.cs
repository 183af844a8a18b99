/*
 * Checks that registration writes the open command, the uninstall entry and the desktop shortcut.
 * The uninstall entry's own command line, passed into Main, must remove all three, and a second
 * removal must be harmless. It works on the real current-user registry and desktop.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TordeLio.Tests {
    public class InstallTests {
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\garvera";

        [Fact]
        public void RegisterThenUninstallString() {
            string link = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "garvera.url");
            Install.Register(true);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Applications\garvera.exe\shell\open\command"))
                Assert.Equal("\"" + Application.ExecutablePath + "\" \"%1\"", k.GetValue(""));
            string un;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Uninstall)) un = (string)k.GetValue("UninstallString");
            Assert.True(File.Exists(link));

            // 卸载项的命令：garvera.exe /uninstall，走 Program.Main
            string arg = un.Substring(un.LastIndexOf(' ') + 1);
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { arg } });
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\Applications\garvera.exe"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Uninstall));
            Assert.False(File.Exists(link));
            Install.Register(false);   // 已经没了也不出错
        }
    }
}
