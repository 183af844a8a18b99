/*
 * Checks compression through a UTF-8 list file with progress reporting. It then checks that a
 * header-encrypted 7z archive fails to extract with no password or a wrong one, and succeeds with
 * the right one.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace TordeLio.Tests {
    public class SevenZipTests {
        // 命令行与 MainForm.StartCompress / Extract 拼出的一致
        [Fact]
        public void EncryptedSevenZipNeedsItsPassword() {
            string root = TestDir.Make();
            string list = Path.Combine(root, "list.txt"), arc = Path.Combine(root, "s.7z");
            // One path per line, written without a byte-order mark to match the -scsUTF-8 switch.
            File.WriteAllText(list, Path.Combine(root, "a.txt") + "\r\n" + Path.Combine(root, "docs"), new UTF8Encoding(false));
            var progress = new List<int>();
            // -bsp1 sends percentages to stdout, where Pump turns them into progress calls.
            Assert.Equal(0, SevenZip.Run("a -t7z \"" + arc + "\" @\"" + list + "\" -mx=5 -bsp1 -y -scsUTF-8" + SevenZip.Pw("pw1") + " -mhe=on", progress.Add, null));
            Assert.NotEmpty(progress);

            string dir = Path.Combine(root, "out");
            // Stdin is closed by Run, so a missing password makes 7-Zip fail instead of waiting
            // for input.
            Assert.NotEqual(0, SevenZip.Run("x \"" + arc + "\" -o\"" + dir + "\" -y -bsp1 -scsUTF-8", null, null));
            Assert.NotEqual(0, SevenZip.Run("x \"" + arc + "\" -o\"" + dir + "\" -y -bsp1 -scsUTF-8" + SevenZip.Pw("wrong"), null, null));
            Assert.Equal(0, SevenZip.Run("x \"" + arc + "\" -o\"" + dir + "\" -y -bsp1 -scsUTF-8" + SevenZip.Pw("pw1"), null, null));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.Equal("中文内容", File.ReadAllText(Path.Combine(dir, "docs", "sub", "中文名.txt")));
        }
    }
}
