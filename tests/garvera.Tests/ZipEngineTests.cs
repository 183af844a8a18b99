/*
 * Round-trips a folder tree and a renamed file through ZipEngine.Create, List and Extract. It also
 * checks that IsPlainZip rejects a password zip made by 7-Zip and a text file with a .zip name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TordeLio.Tests {
    public class ZipEngineTests {
        [Fact]
        public void CreateListExtractRoundTrip() {
            string root = TestDir.Make();
            string a = Path.Combine(root, "a.txt"), docs = Path.Combine(root, "docs"), zip = Path.Combine(root, "out.zip");
            // The case-insensitive comparer lets the lookup in Create match a regardless of letter
            // case.
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { a, "报告.txt" } };
            var progress = new List<int>();
            // Level 1 selects the fastest compression, and the progress list must end at exactly
            // 100.
            Assert.Equal(0, ZipEngine.Create(zip, new List<string> { a, docs }, names, 1, progress.Add, s => { }));
            Assert.Equal(100, progress.Last());
            Assert.True(ZipEngine.IsPlainZip(zip));

            // Sorting by ordinal puts the ASCII "docs/" names before the CJK name, so the renamed
            // file is rows[4].
            List<string[]> rows = ZipEngine.List(zip).OrderBy(r => r[0], StringComparer.Ordinal).ToList();
            Assert.Equal(new[] { "docs/", "docs/empty/", "docs/sub/", "docs/sub/中文名.txt", "报告.txt" }, rows.Select(r => r[0]));
            // Column 1 is the formatted size and column 4 the raw byte count.
            Assert.Equal(new[] { "5 B", "5" }, new[] { rows[4][1], rows[4][4] });

            string dir = Path.Combine(root, "out");
            for (int i = 0; i < 2; i++)   // 第二次覆盖已有文件
                Assert.Equal(0, ZipEngine.Extract(zip, dir, "", p => { }, s => { }));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(dir, "报告.txt")));
            Assert.Equal("中文内容", File.ReadAllText(Path.Combine(dir, "docs", "sub", "中文名.txt")));
            Assert.True(Directory.Exists(Path.Combine(dir, "docs", "empty")));
        }

        [Fact]
        public void EncryptedZipAndNonZipAreNotPlain() {
            string root = TestDir.Make();
            string pw = Path.Combine(root, "pw.zip"), fake = Path.Combine(root, "fake.zip");
            Assert.Equal(0, SevenZip.Run("a -tzip \"" + pw + "\" \"" + Path.Combine(root, "a.txt") + "\"" + SevenZip.Pw("abc"), null, null));
            File.WriteAllText(fake, "not a zip");
            // 7-Zip sets the encryption bit in the general purpose flag, so the central directory
            // walk returns false.
            Assert.False(ZipEngine.IsPlainZip(pw));
            // The text file cannot be opened as an archive, so the exception path gives false.
            Assert.False(ZipEngine.IsPlainZip(fake));
        }
    }
}
