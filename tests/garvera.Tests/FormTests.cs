/*
 * Drives MainForm and ArchiveForm headlessly by reaching their private fields and methods through
 * reflection. Renaming any of those members breaks these tests. Answer starts a UI timer that
 * answers modal dialogs while a called method is blocked in one. Tests then check list contents,
 * the default output name, overwrite with a password, numbered names, and viewing an encrypted
 * archive with and without 7-Zip on PATH.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TordeLio.Tests {
    // 需要显示器：在 Xvfb 下运行（见 README）
    public class FormTests {
        private static T Get<T>(object o, string name) {
            // Only non-public instance fields are searched, and a missing name makes GetField
            // return null, which fails at GetValue.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }
        private static void Call(object o, string name, params object[] args) {
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }
        // 替用户回答弹出的对话框（MessageBox）
        private static Timer Answer(DialogResult r) {
            Timer t = new Timer { Interval = 100 };
            // OpenForms is copied first, because setting DialogResult closes the form and changes
            // the collection while it is being walked.
            t.Tick += delegate { foreach (Form m in new ArrayList(Application.OpenForms)) if (m.Modal) m.DialogResult = r; };
            t.Start();
            // Callers dispose the returned timer with using, which stops it once the
            // dialog-raising call has returned.
            return t;
        }

        [Fact]
        public void MainFormStartsAndListsItems() {
            string root = TestDir.Make();
            string a = Path.Combine(root, "a.txt"), docs = Path.Combine(root, "docs");
            using (MainForm f = new MainForm()) {
                f.Show();
                Application.DoEvents();
                Assert.Contains("garvera V1.3 已启动", Get<TextBox>(f, "log").Text);

                ListView lv = Get<ListView>(f, "lvFiles");
                // The duplicate a.txt must be ignored, and the output name comes from the first
                // added path with .zip in the same folder.
                Call(f, "AddPaths", (object)new[] { a, docs, a });   // 同一路径只加一次
                Assert.Equal(new[] { "a.txt", "docs" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.Equal(Path.Combine(root, "a.zip"), Get<TextBox>(f, "txtOut").Text);

                lv.Items[1].Selected = true;
                Call(f, "ToggleSelected");   // 展开 docs 的直接子项
                // Expanded children are indented four spaces and listed right after their folder.
                Assert.Equal(new[] { "a.txt", "docs", "    empty", "    sub" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text));
                lv.SelectedItems.Clear();
                lv.Items[2].Selected = true;
                Call(f, "ToggleSelected");   // 空文件夹
                // Expanding an empty folder adds a placeholder row one level deeper.
                Assert.Equal("        （空文件夹）", lv.Items[3].Text);

                lv.SelectedItems.Clear();
                lv.Items[1].Selected = true;
                Call(f, "RemoveSelected");   // 连带移除展开的子项
                Assert.Equal(new[] { "a.txt" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text));
            }
        }

        [Fact]
        public void PasswordZipReplacesOldArchiveAndKeepsCustomName() {
            string root = TestDir.Make();
            string outFile = Path.Combine(root, "out.zip"), dir = Path.Combine(root, "x");
            // A pre-existing archive with other contents makes StartCompress ask to overwrite, and
            // the timer answers Yes.
            SevenZip.Run("a -tzip \"" + outFile + "\" \"" + Path.Combine(root, "docs") + "\"", null, null);   // 已有的旧包
            using (MainForm f = new MainForm()) {
                f.Show();
                Call(f, "AddPaths", (object)new[] { Path.Combine(root, "a.txt") });
                object en = Get<ListView>(f, "lvFiles").Items[0].Tag;
                en.GetType().GetField("Pack").SetValue(en, "b.txt");   // 同「重命名」
                Get<TextBox>(f, "txtPw").Text = "pw1";
                Get<TextBox>(f, "txtOut").Text = outFile;
                using (Answer(DialogResult.Yes)) {   // 覆盖：是
                    Call(f, "StartCompress");
                    while (Get<bool>(f, "busy")) Application.DoEvents();
                }
            }
            Assert.Equal(0, SevenZip.Run("x \"" + outFile + "\" -o\"" + dir + "\" -y" + SevenZip.Pw("pw1"), null, null));
            // Only the renamed file is present, which shows the old archive was replaced and not
            // added to.
            Assert.Equal(new[] { "b.txt" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName));
        }

        [Fact]
        public void ArchiveNameIsNumberedWhenTaken() {
            string root = TestDir.Make();
            Assert.Equal(Path.Combine(root, "docs.7z"), MainForm.BuildArchiveName(Path.Combine(root, "docs"), "7z"));
            File.WriteAllText(Path.Combine(root, "a.zip"), "");
            // The extension of a.txt is replaced, and since a.zip already exists the next free
            // name gets " (2)".
            Assert.Equal(Path.Combine(root, "a (2).zip"), MainForm.BuildArchiveName(Path.Combine(root, "a.txt"), "zip"));
        }

        [Fact]
        public void ViewerAsksForPasswordThenLists() {
            string root = TestDir.Make();
            string arc = Path.Combine(root, "s.7z");
            // -mhe=on also encrypts the headers, so even listing needs the password.
            SevenZip.Run("a -t7z \"" + arc + "\" \"" + Path.Combine(root, "a.txt") + "\" \"" + Path.Combine(root, "docs") + "\" -scsUTF-8" + SevenZip.Pw("pw1") + " -mhe=on", null, null);
            using (ArchiveForm f = new ArchiveForm(arc)) {
                Call(f, "LoadList");
                Assert.StartsWith("压缩包已加密", Get<Label>(f, "lblInfo").Text);

                Get<TextBox>(f, "txtPass").Text = "pw1";
                f.GetType().GetField("pass", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, "pw1");   // 同「重新读取」
                Call(f, "LoadList");
                var rows = Get<ListView>(f, "lv").Items.Cast<ListViewItem>().ToDictionary(i => i.Text, i => i.SubItems[3].Text);
                Assert.Equal("文件夹", rows["docs/sub"]);
                Assert.Equal("文件", rows["docs/sub/中文名.txt"]);
                // 17 bytes is "hello" (5) plus the four CJK characters of 中文内容 at 3 UTF-8 bytes
                // each (12). The three folders are docs, docs/sub and docs/empty.
                Assert.StartsWith("共 2 个文件、3 个文件夹，原始大小 17 B", Get<Label>(f, "lblInfo").Text);
                Assert.EndsWith("已用密码打开", Get<Label>(f, "lblInfo").Text);

                string path = Environment.GetEnvironmentVariable("PATH");
                // With PATH empty, the bare "7z" cannot be found, so Extract must report the
                // failure in a dialog and put the cursor back.
                Environment.SetEnvironmentVariable("PATH", "");   // 找不到 7-Zip：提示失败，不抛出
                try { using (Answer(DialogResult.OK)) Call(f, "Extract", "", true); }
                finally { Environment.SetEnvironmentVariable("PATH", path); }
                Assert.Equal(Cursors.Default, f.Cursor);
            }
        }
    }
}
