/*
 * Builds a fixed-layout window that lists an archive's entries, opens single entries and extracts
 * one entry or the whole archive. LoadList runs when the window is first shown and again on each
 * retry click. It reads plain ZIPs without a password through ZipEngine, and otherwise parses the
 * `l -slt` listing that SevenZip.Run produces. Both paths fill a list of ArcEntry objects, which
 * FillList shows and totals. The field pass is shared by listing, opening and extracting, and it
 * changes only when the retry button copies the password box into it.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TordeLio
{
    /// <summary>
    /// One listed entry. Size holds display text. RawSize holds bytes and is only summed for files.
    /// Path has no trailing slash and also becomes the row's Tag.
    /// </summary>
    internal class ArcEntry
    {
        public string Path = "";
        public string Size = "";
        public string Modified = "";
        public bool IsDir;
        public long RawSize;
    }

    /// <summary>
    /// "查看压缩包"窗口：列出压缩包里的所有文件和文件夹（含大小、修改时间）。
    /// 双击某项可以打开/预览；支持带密码的压缩包、全部解压、只解压一项。
    /// 列表由 ZipEngine 直接读取，或由 7-Zip 的机器可读输出（l -slt）解析得到。
    /// </summary>
    internal class ArchiveForm : Form
    {
        private static readonly Color Ink = Color.FromArgb(31, 43, 61);
        private static readonly Color Muted = Color.FromArgb(96, 113, 136);
        private static readonly Color Primary = Color.FromArgb(9, 124, 146);
        private static readonly Color Line = Color.FromArgb(214, 225, 236);

        private readonly string archive;
        /// <summary>
        /// Password in use. Typing in txtPass does nothing until the retry button copies it here,
        /// so opening and extracting use the last password that was applied.
        /// </summary>
        private string pass = "";
        private ListView lv;
        private Label lblInfo, lblState;
        private TextBox txtPass;
        private Button btnAll, btnSel;

        public ArchiveForm(string arc)
        {
            this.archive = arc;
            this.AutoScaleMode = AutoScaleMode.None;     // 坐标按 96dpi 写死
            Text = "查看压缩包内容 - garvera V1.3";
            ClientSize = new Size(760, 520);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(784, 568);
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.FromArgb(242, 247, 252);

            Panel head = new Panel(); head.SetBounds(0, 0, 760, 58); head.BackColor = Color.FromArgb(16, 60, 92);
            Label fname = new Label();
            fname.Text = Path.GetFileName(arc);
            fname.Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold); fname.ForeColor = Color.White;
            fname.SetBounds(18, 8, 720, 24);
            lblInfo = new Label(); lblInfo.ForeColor = Color.FromArgb(198, 226, 236);
            lblInfo.SetBounds(18, 32, 720, 18); lblInfo.Text = "正在读取…";
            head.Controls.Add(fname); head.Controls.Add(lblInfo);
            Controls.Add(head);

            lv = new ListView();
            lv.SetBounds(18, 68, 724, 356);
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = true;
            lv.HideSelection = false;
            lv.Columns.Add("文件 / 文件夹", 380);
            lv.Columns.Add("大小", 100);
            lv.Columns.Add("修改时间", 150);
            lv.Columns.Add("类型", 80);
            lv.DoubleClick += delegate { OpenSelected(); };
            Controls.Add(lv);

            Label l1 = new Label(); l1.Text = "压缩包密码"; l1.SetBounds(18, 436, 80, 20); l1.ForeColor = Ink;
            Controls.Add(l1);
            txtPass = new TextBox();
            // The box height is derived from the form font's line height plus 9 pixels, so the
            // text fits inside the single-line border.
            txtPass.SetBounds(100, 430, 160, (int)Math.Ceiling(Font.GetHeight()) + 9);
            txtPass.BorderStyle = BorderStyle.FixedSingle;
            txtPass.UseSystemPasswordChar = true;
            Controls.Add(txtPass);

            Button retry = Flat("重新读取", 270, 431, 90, 26, false);
            retry.Click += delegate { pass = txtPass.Text; LoadList(); };
            Controls.Add(retry);

            btnAll = Flat("解压全部到同名文件夹", 18, 470, 190, 34, true);
            btnAll.Click += delegate { Extract("", true); };
            btnSel = Flat("解压选中项", 216, 470, 130, 34, false);
            // With nothing selected, Selected returns an empty string, and Extract then takes the
            // whole archive into the chosen folder.
            btnSel.Click += delegate { Extract(Selected(), false); };
            Button btnOpenDir = Flat("打开所在位置", 354, 470, 130, 34, false);
            btnOpenDir.Click += delegate
            {
                try { Process.Start("explorer.exe", "/select,\"" + archive + "\""); } catch { }
            };
            Button btnClose = Flat("关闭", 622, 470, 120, 34, false);
            btnClose.Click += delegate { Close(); };
            Controls.Add(btnAll); Controls.Add(btnSel); Controls.Add(btnOpenDir); Controls.Add(btnClose);

            lblState = new Label(); lblState.SetBounds(492, 476, 124, 20); lblState.ForeColor = Muted;
            lblState.Text = "双击文件可直接打开";
            Controls.Add(lblState);

            // The list is loaded on Shown rather than in the constructor, so the window is already
            // visible while reading blocks.
            Shown += delegate { LoadList(); };
        }

        private Button Flat(string text, int x, int y, int w, int h, bool primary)
        {
            Button b = new Button();
            b.Text = text; b.SetBounds(x, y, w, h);
            b.FlatStyle = FlatStyle.Flat; b.Cursor = Cursors.Hand;
            if (primary) { b.BackColor = Primary; b.ForeColor = Color.White; b.FlatAppearance.BorderSize = 0; }
            else { b.BackColor = Color.White; b.ForeColor = Ink; b.FlatAppearance.BorderColor = Line; b.FlatAppearance.BorderSize = 1; }
            return b;
        }

        private string Selected()
        {
            if (lv.SelectedItems.Count == 0) return "";
            // Returns the first selected row's Tag, which is the entry path. Folders have no
            // trailing slash. The result is empty when nothing is selected.
            return lv.SelectedItems[0].Tag as string ?? "";
        }

        private void LoadList()
        {
            lv.Items.Clear();
            lblInfo.Text = "正在读取压缩包目录…";
            // Lets the status text repaint before the synchronous read below blocks the UI thread.
            Application.DoEvents();
            List<string> lines = new List<string>();
            int code = 0;
            // 不带密码的纯 ZIP 直接读目录；有密码时交给 7-Zip。
            if (pass.Length == 0 && ZipEngine.CanHandle(archive) && ZipEngine.IsPlainZip(archive))
            {
                try
                {
                    // Each row is read as path (folders end in "/"), size text, modified text, and
                    // raw byte count at index 4. Index 3 is not used.
                    List<string[]> rows = ZipEngine.List(archive);
                    List<ArcEntry> native = new List<ArcEntry>();
                    foreach (string[] x in rows)
                    {
                        ArcEntry a = new ArcEntry();
                        a.Path = x[0].TrimEnd('/'); a.IsDir = x[0].EndsWith("/"); a.Size = x[1]; a.Modified = x[2];
                        long nn; if (long.TryParse(x[4], out nn)) a.RawSize = nn;
                        native.Add(a);
                    }
                    // If the native list is empty or throws, control falls through to the 7-Zip
                    // listing instead of reporting an error.
                    if (native.Count > 0) { FillList(native); return; }
                }
                catch { }
            }
            string cmd = "l -slt" + SevenZip.Pw(pass) + " \"" + archive + "\" -scsUTF-8";
            // Every output line is collected through the callback. If parsing yields nothing, the
            // same lines are scanned for a password hint.
            try { code = SevenZip.Run(cmd, null, delegate(string s) { lines.Add(s); }); }
            catch (Exception ex) { lblInfo.Text = "读取失败：" + ex.Message; return; }
            List<ArcEntry> items = Parse(lines);
            // No parsed entries can mean an encrypted archive or an unreadable one. Any line
            // containing "password", in any case, chooses the encrypted message. Otherwise the
            // message shows the exit code.
            if (items.Count == 0)
            {
                bool password = false;
                foreach (string s in lines)
                    if (s.IndexOf("Wrong password", StringComparison.OrdinalIgnoreCase) >= 0
                        || s.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0) password = true;
                lblInfo.Text = password ? "压缩包已加密：请在上方填入密码后点「重新读取」。"
                                        : "读不到内容（错误码 " + code + "），文件可能损坏或格式不受支持。";
                return;
            }
            FillList(items);
        }

        private void FillList(List<ArcEntry> items)
        {
            long t = 0; int f = 0, d = 0;
            // The entry-point overload starts the totals at zero. The ref overload adds into
            // whatever counters it is given.
            FillList(items, ref t, ref f, ref d);
        }

        private void FillList(List<ArcEntry> items, ref long total, ref int files, ref int dirs)
        {
            // BeginUpdate and EndUpdate stop the list from repainting for every added row.
            lv.BeginUpdate();
            foreach (ArcEntry it in items)
            {
                ListViewItem row = new ListViewItem(it.Path);
                row.SubItems.Add(it.IsDir ? "-" : it.Size);
                row.SubItems.Add(it.Modified);
                row.SubItems.Add(it.IsDir ? "文件夹" : "文件");
                row.Tag = it.Path;
                if (it.IsDir) { row.ForeColor = Color.FromArgb(30, 64, 175); dirs++; }
                else { files++; total += it.RawSize; }
                lv.Items.Add(row);
            }
            lv.EndUpdate();
            lblInfo.Text = "共 " + files + " 个文件、" + dirs + " 个文件夹，原始大小 " + FormatSize(total)
                         + " · 压缩包 " + FormatSize(SafeLen(archive))
                         + (pass.Length > 0 ? " · 已用密码打开" : "");
        }

        /// <summary>
        /// Archive length for the summary, or 0 if the file cannot be read.
        /// </summary>
        private static long SafeLen(string p) { try { return new FileInfo(p).Length; } catch { return 0; } }

        /// <summary>
        /// Walks the key = value listing one block at a time. A Path line closes the previous entry
        /// and starts a new one. For example, "Path = a/b.txt", "Size = 2048" and "Folder = -" give
        /// a file entry with RawSize 2048 and Size "2 KB". The last entry is added after the loop,
        /// and entries with an empty path are dropped.
        /// </summary>
        private static List<ArcEntry> Parse(List<string> lines)
        {
            List<ArcEntry> list = new List<ArcEntry>();
            ArcEntry cur = null;
            foreach (string raw in lines)
            {
                string ln = raw.Trim();
                int eq = ln.IndexOf(" = ");
                // Skips lines with no " = " separator, and lines that begin with one.
                if (eq <= 0) continue;
                string key = ln.Substring(0, eq).Trim();
                string val = ln.Substring(eq + 3).Trim();
                if (key == "Path")
                {
                    if (cur != null && cur.Path != "") list.Add(cur);
                    cur = new ArcEntry(); cur.Path = val;
                }
                else if (cur == null) { }
                else if (key == "Type") cur = null;          // 带 Type 的那段是压缩包自身的信息，不是条目
                else if (key == "Size") { long n; if (long.TryParse(val, out n)) { cur.RawSize = n; cur.Size = FormatSize(n); } }
                else if (key == "Modified") cur.Modified = val;
                else if (key == "Folder") cur.IsDir = val == "+";
                else if (key == "Attributes" && val.Split(' ')[0].IndexOf('D') >= 0) cur.IsDir = true;   // 7z 格式没有 Folder 行，看属性里的 D
            }
            if (cur != null && cur.Path != "") list.Add(cur);
            return list;
        }

        /// <summary>
        /// Uses binary units. 1023 gives "1023 B", and 5,242,880 gives "5.0 MB". GB shows two
        /// decimals, MB one, and KB none.
        /// </summary>
        private static string FormatSize(long n)
        {
            if (n >= 1024L * 1024 * 1024) return (n / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
            if (n >= 1024L * 1024) return (n / 1024.0 / 1024).ToString("0.0") + " MB";
            if (n >= 1024L) return (n / 1024.0).ToString("0") + " KB";
            return n + " B";
        }

        private void OpenSelected()
        {
            string inner = Selected();
            // The entry name is embedded in quotes on the command line, so a name that contains a
            // quote is not opened at all.
            if (inner == "" || inner.IndexOf('"') >= 0) return;
            // Each open gets its own folder under TordeLioView, named with 8 hex characters of a
            // GUID, so repeated opens of the same name do not overwrite each other.
            string stage = Path.Combine(Path.GetTempPath(), "TordeLioView", Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(stage);
            // Extracts only the selected entry, with -y to overwrite without prompting, into the
            // fresh staging folder.
            string cmd = "x \"" + archive + "\" -o\"" + stage + "\" -y" + SevenZip.Pw(pass) + " \"" + inner + "\" -scsUTF-8";
            try
            {
                int code = SevenZip.Run(cmd, null, null);
                // Entry paths use "/" and are converted to the local separator to find the
                // extracted item. A file opens through the shell, and a folder opens in Explorer.
                string target = Path.Combine(stage, inner.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(target))
                    Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                else if (Directory.Exists(target))
                    Process.Start("explorer.exe", "\"" + target + "\"");
                else
                    MessageBox.Show("没能取出这个文件（错误码 " + code + "）。", "garvera");
            }
            catch (Exception ex) { MessageBox.Show("打开失败：" + ex.Message, "garvera"); }
        }

        private void Extract(string single, bool sameFolder)
        {
            // The same quote rule as OpenSelected applies. An empty single means the whole
            // archive.
            if (single.IndexOf('"') >= 0) return;
            string to = null;
            if (sameFolder)
                to = Path.Combine(Path.GetDirectoryName(archive), Path.GetFileNameWithoutExtension(archive));
            else
            {
                using (FolderBrowserDialog fb = new FolderBrowserDialog())
                {
                    fb.Description = "解压到哪个文件夹";
                    if (fb.ShowDialog(this) != DialogResult.OK) return;
                    to = fb.SelectedPath;
                }
            }
            try { Directory.CreateDirectory(to); }
            catch (Exception ex) { MessageBox.Show("目标目录不可用：" + ex.Message, "garvera"); return; }
            string cmd = "x \"" + archive + "\" -o\"" + to + "\" -y" + SevenZip.Pw(pass) + " -scsUTF-8"
                         + (single == "" ? "" : " \"" + single + "\"");
            // The wait cursor is reset on both the exception path and the normal path.
            Cursor = Cursors.WaitCursor;
            int code;
            try { code = SevenZip.Run(cmd, null, null); }
            catch (Exception ex) { Cursor = Cursors.Default; MessageBox.Show("解压失败：" + ex.Message, "garvera"); return; }
            Cursor = Cursors.Default;
            // Exit codes 0 and 1 are both treated as a completed extraction. Any other code shows
            // the failure hint about applying the password first.
            if (code == 0 || code == 1)
            {
                if (MessageBox.Show("解压完成：\r\n" + to + "\r\n\r\n是否打开文件夹？", "garvera",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    try { Process.Start("explorer.exe", "\"" + to + "\""); } catch { }
            }
            else
                MessageBox.Show("解压失败（错误码 " + code + "）。\r\n如果压缩包有密码，请先在上方填入密码点「重新读取」，再解压。",
                                "garvera", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
