/*
 * Reads a named string value under the current user's Software\TordeLio key, giving "" when the
 * key or value is missing.
 */
using Microsoft.Win32;

namespace TordeLio {
    // 授权码只读：HKCU\Software\TordeLio 下按名字取值，没有就是 ""
    internal static class ZipAuth {
        public static string Read(string name) {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\TordeLio"))
                return k == null ? "" : (k.GetValue(name) as string ?? "");
        }
    }
}
