/*
 * Builds the archiver's main window in code: a compress panel, an extract panel, a log, and
 * install and update buttons, all laid out at fixed coordinates and then rescaled once for large
 * fonts. Each file-list row carries an Entry tag. Top-level rows are what gets compressed, while
 * indented child rows only preview a folder's contents. Compression and extraction each run on a
 * background thread guarded by the busy flag, choosing between ZipEngine and SevenZip.Run, and
 * report back through SetProgress, LogLine and the Finish methods, which marshal onto the UI
 * thread with Invoke. The update check reads a key=value text, compares its build number with the
 * one compiled in, and may download, hash-check and hand off to a batch script before exiting.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Management;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TordeLio {
    /// <summary>
    /// Every control is placed in unscaled pixel coordinates with automatic scaling off, and
    /// ApplyUiScale multiplies them at the end of the constructor. New controls must use the same
    /// unscaled coordinates and be added before that final call.
    /// </summary>
    internal class MainForm : Form {
        private ListView lvFiles;
        private ComboBox cmbFmt, cmbLvl;
        private TextBox txtOut;
        private TextBox txtArc, txtPw, txtPwX;
        private CheckBox chkHide;
        private TextBox log;
        private ProgressBar bar;
        private Label lblStatus, lblAuth;
        private Button btnGo;
        /// <summary>
        /// Set on the UI thread before a compress or extract thread starts, and cleared only in
        /// FinishCompress or FinishExtract. A second compress or extract is refused until the first
        /// reports back. The update check does not look at it.
        /// </summary>
        private bool busy;

        private static readonly Color Ink = Color.FromArgb(31, 43, 61);
        private static readonly Color Muted = Color.FromArgb(96, 113, 136);
        private static readonly Color Primary = Color.FromArgb(9, 124, 146);
        private static readonly Color Line = Color.FromArgb(214, 225, 236);
        /// <summary>
        /// Shared by the whole form, and also the font whose height UiScale turns into the scale
        /// factor.
        /// </summary>
        private static readonly Font NormalFont = new Font("Microsoft YaHei UI", 9);

        /// <summary>
        /// Tag object for every list row. Path is the disk path. Pack is the replacement name
        /// inside the archive, or null when unchanged. Child marks rows inserted by folder
        /// expansion, which dedupe, rename and compression all skip.
        /// </summary>
        private class Entry {
            public string Path;
            public string Pack;
            public bool Child;
        }

        public MainForm() {
            // Built-in scaling is off so that only ApplyUiScale resizes controls; having both
            // active would scale everything twice.
            AutoScaleMode = AutoScaleMode.None;
            AutoScroll = true;
            Text = "garvera V1.3（20261211.9）";
            ClientSize = new Size(720, 736);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(736, 775);
            Font = NormalFont;
            BackColor = Color.FromArgb(242, 247, 252);

            Panel head = new Panel();
            head.SetBounds(0, 0, 720, 66);
            head.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            head.BackColor = Color.FromArgb(16, 60, 92);
            Label title = new Label();
            title.Text = "garvera";
            title.Font = new Font("Microsoft YaHei UI", 16, FontStyle.Bold);
            title.ForeColor = Color.White;
            title.SetBounds(22, 12, 300, 32);
            lblAuth = new Label();
            lblAuth.ForeColor = Color.FromArgb(198, 226, 236);
            lblAuth.SetBounds(22, 44, 660, 18);
            lblAuth.Text = "双击文件夹行可展开看里面的内容；选中后右键可改压缩包内的名字；压缩默认 zip";
            head.Controls.Add(title);
            head.Controls.Add(lblAuth);
            lblAuth.Click += delegate { ShowAuth(); };
            Controls.Add(head);

            // Input height is the font's line height rounded up plus 9 px padding. For example, a
            // 15.24 px line gives 16 + 9 = 25 px for text boxes and combo boxes.
            int ih = (int)Math.Ceiling(NormalFont.GetHeight()) + 9;

            GroupBox gb1 = new GroupBox();
            gb1.Text = "压缩";
            gb1.SetBounds(18, 78, 684, 320);
            gb1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            gb1.BackColor = Color.White;
            gb1.ForeColor = Color.FromArgb(15, 47, 78);

            lvFiles = new ListView();
            lvFiles.SetBounds(12, 24, 660, 138);
            lvFiles.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lvFiles.View = View.Details;
            lvFiles.FullRowSelect = true;
            lvFiles.AllowDrop = true;
            lvFiles.Columns.Add("名称", 230);
            lvFiles.Columns.Add("大小", 90);
            lvFiles.Columns.Add("所在位置", 330);
            // Only file drops get the Copy effect; any other data keeps the default no-drop
            // effect, so DragDrop does not fire for it.
            lvFiles.DragEnter += delegate(object s, DragEventArgs e) {
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            };
            lvFiles.DragDrop += delegate(object s, DragEventArgs e) {
                string[] dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (dropped != null) AddPaths(dropped);
            };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("重命名（改压缩包里的名字）", null, delegate { RenameSelected(); });
            menu.Items.Add("展开 / 折叠文件夹内容", null, delegate { ToggleSelected(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("从列表移除", null, delegate { RemoveSelected(); });
            lvFiles.ContextMenuStrip = menu;
            lvFiles.DoubleClick += delegate { ToggleSelected(); };
            // A right click selects only the row under the cursor before the menu opens, so
            // Rename, Toggle and Remove act on that row. A right click on empty space clears the
            // selection, and those commands then do nothing.
            lvFiles.MouseDown += delegate(object s, MouseEventArgs e) {
                if (e.Button != MouseButtons.Right) return;
                var it = lvFiles.GetItemAt(e.X, e.Y);
                lvFiles.SelectedItems.Clear();
                if (it != null) { it.Selected = true; it.Focused = true; }
            };

            Button btnFile = FlatButton("添加文件", 12, 170, 104, 30, false);
            Button btnFolder = FlatButton("添加文件夹", 124, 170, 112, 30, false);
            Button btnClear = FlatButton("清空", 244, 170, 72, 30, false);
            btnFile.Click += delegate { PickFiles(); };
            btnFolder.Click += delegate { PickFolder(); };
            // After Clear, UpdateOutput returns early on the empty list, so the output box keeps
            // its last path.
            btnClear.Click += delegate { lvFiles.Items.Clear(); UpdateOutput(); };

            Label l2 = SmallLabel("格式", 12, 210);
            l2.Width = 36;
            cmbFmt = new ComboBox();
            cmbFmt.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFmt.SetBounds(52, 206, 84, ih);
            cmbFmt.Items.Add("zip");
            cmbFmt.Items.Add("7z");
            cmbFmt.SelectedIndex = 0;
            // SetupCombo switches the box to owner drawing; BringToFront keeps it above the labels
            // created earlier in the same group.
            SetupCombo(cmbFmt); cmbFmt.BringToFront();
            cmbFmt.SelectedIndexChanged += delegate { UpdateOutput(); };
            Label l3 = SmallLabel("压缩级别", 154, 210);
            cmbLvl = new ComboBox();
            cmbLvl.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbLvl.SetBounds(224, 206, 106, ih);
            cmbLvl.Items.Add("最小（快）");
            cmbLvl.Items.Add("标准");
            cmbLvl.Items.Add("最大（慢）");
            // Index 1 maps to level 5 in StartCompress; index 0 maps to 1 and index 2 to 9.
            cmbLvl.SelectedIndex = 1;
            SetupCombo(cmbLvl); cmbLvl.BringToFront();
            Label l4 = SmallLabel("输出到", 348, 210);
            txtOut = new TextBox();
            txtOut.SetBounds(400, 206, 196, ih);
            txtOut.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtOut.BorderStyle = BorderStyle.FixedSingle;
            Button btnPickOut = FlatButton("浏览", 602, 204, 70, 26, false);
            btnPickOut.Click += delegate { PickOutput(); };

            Label l5 = SmallLabel("密码", 12, 244);
            txtPw = new TextBox();
            txtPw.SetBounds(52, 240, 168, ih);
            txtPw.BorderStyle = BorderStyle.FixedSingle;
            txtPw.UseSystemPasswordChar = true;
            var toolPw = new ToolTip();
            toolPw.SetToolTip(txtPw, "留空＝不加密。填入密码后压缩包打开需要密码。");
            chkHide = new CheckBox();
            chkHide.Text = "同时加密文件名（7z）";
            chkHide.SetBounds(232, 240, 190, 22);
            chkHide.ForeColor = Ink;
            // Read only when compressing to 7z with a non-empty password; every other combination
            // ignores it.
            chkHide.Checked = true;
            Label l5b = SmallLabel("留空不加密；zip 用传统加密，兼容老系统", 428, 244);
            l5b.ForeColor = Muted;
            l5b.Width = 240;

            btnGo = new Button();
            btnGo.Text = "开始压缩";
            btnGo.SetBounds(12, 276, 150, 34);
            btnGo.BackColor = Primary;
            btnGo.ForeColor = Color.White;
            btnGo.FlatStyle = FlatStyle.Flat;
            btnGo.FlatAppearance.BorderSize = 0;
            btnGo.Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold);
            btnGo.Cursor = Cursors.Hand;
            btnGo.Click += delegate { StartCompress(); };
            bar = new ProgressBar();
            bar.SetBounds(176, 284, 496, 18);
            bar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            bar.Minimum = 0;
            bar.Maximum = 100;

            gb1.Controls.Add(lvFiles);
            gb1.Controls.Add(btnFile);
            gb1.Controls.Add(btnFolder);
            gb1.Controls.Add(btnClear);
            gb1.Controls.Add(l2);
            gb1.Controls.Add(cmbFmt);
            gb1.Controls.Add(l3);
            gb1.Controls.Add(cmbLvl);
            gb1.Controls.Add(l4);
            gb1.Controls.Add(txtOut);
            gb1.Controls.Add(btnPickOut);
            gb1.Controls.Add(l5);
            gb1.Controls.Add(txtPw);
            gb1.Controls.Add(chkHide);
            gb1.Controls.Add(l5b);
            gb1.Controls.Add(btnGo);
            gb1.Controls.Add(bar);
            Controls.Add(gb1);

            GroupBox gb2 = new GroupBox();
            gb2.Text = "解压";
            gb2.SetBounds(18, 406, 684, 196);
            gb2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            gb2.BackColor = Color.White;
            gb2.ForeColor = Color.FromArgb(15, 47, 78);

            Label l6 = SmallLabel("压缩包", 12, 32);
            txtArc = new TextBox();
            txtArc.SetBounds(70, 28, 464, ih);
            txtArc.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtArc.BorderStyle = BorderStyle.FixedSingle;
            Button btnPickArc = FlatButton("选择", 542, 26, 70, 26, false);
            btnPickArc.Click += delegate { PickArchive(); };
            Label l7 = SmallLabel("密码", 12, 66);
            txtPwX = new TextBox();
            txtPwX.SetBounds(70, 62, 180, ih);
            txtPwX.BorderStyle = BorderStyle.FixedSingle;
            txtPwX.UseSystemPasswordChar = true;
            var toolPwx = new ToolTip();
            toolPwx.SetToolTip(txtPwX, "压缩包有密码就填这里，没有就留空。");
            Label l7b = SmallLabel("有密码才填，留空自动尝试空密码", 262, 66);
            l7b.ForeColor = Muted;
            l7b.Width = 300;

            Button btnEx1 = FlatButton("解压到当前文件夹", 12, 100, 176, 34, false);
            Button btnEx2 = FlatButton("解压到同名文件夹", 198, 100, 176, 34, false);
            Button btnView = FlatButton("查看压缩包内容", 384, 100, 150, 34, false);
            Button btnOpenDir = FlatButton("打开所在位置", 544, 100, 128, 34, false);
            btnEx1.Click += delegate { Extract(false); };
            btnEx2.Click += delegate { Extract(true); };
            btnView.Click += delegate {
                string a = txtArc.Text.Trim();
                // The view dialog opens modally and is disposed when closed; nothing runs until
                // the archive box holds an existing file.
                if (a == "" || !File.Exists(a)) { MessageBox.Show("请先选择压缩包。", "garvera"); return; }
                using (ArchiveForm af = new ArchiveForm(a)) { af.ShowDialog(); }
            };
            btnOpenDir.Click += delegate {
                try {
                    if (txtArc.Text.Trim() == "" || !File.Exists(txtArc.Text.Trim())) {
                        MessageBox.Show("请先选择压缩包。", "garvera"); return;
                    }
                    // The /select switch opens the containing folder with the archive highlighted.
                    // The path is quoted because the whole switch is a single argument string.
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + txtArc.Text.Trim() + "\"");
                }
                catch { }
            };
            Label l8 = SmallLabel("支持 7z / zip / rar / tar / gz / xz / bz2 等；RAR 只能解压，不能压缩。双击压缩包也可直接查看内容。", 12, 148);
            l8.ForeColor = Muted;
            l8.Width = 660;

            gb2.Controls.Add(l6);
            gb2.Controls.Add(txtArc);
            gb2.Controls.Add(btnPickArc);
            gb2.Controls.Add(l7);
            gb2.Controls.Add(txtPwX);
            gb2.Controls.Add(l7b);
            gb2.Controls.Add(btnEx1);
            gb2.Controls.Add(btnEx2);
            gb2.Controls.Add(btnView);
            gb2.Controls.Add(btnOpenDir);
            gb2.Controls.Add(l8);
            Controls.Add(gb2);

            GroupBox gb3 = new GroupBox();
            gb3.Text = "日志";
            gb3.SetBounds(18, 612, 684, 84);
            gb3.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            gb3.BackColor = Color.White;
            gb3.ForeColor = Color.FromArgb(15, 47, 78);
            log = new TextBox();
            log.SetBounds(12, 22, 660, 52);
            log.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            log.Multiline = true;
            log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Vertical;
            log.BorderStyle = BorderStyle.FixedSingle;
            log.BackColor = Color.FromArgb(250, 252, 254);
            log.Font = new Font("Microsoft YaHei UI", 8.5f);
            gb3.Controls.Add(log);
            Controls.Add(gb3);

            Button btnReg = FlatButton("安装到系统", 18, 702, 110, 30, true);
            Button btnUnreg = FlatButton("卸载", 136, 702, 90, 30, false);
            Button btnUpd = FlatButton("检查更新", 234, 702, 100, 30, false);
            btnReg.Click += delegate {
                Install.Register(true);
                log.AppendText("已安装：注册表（打开方式/文件关联/卸载项）、右键菜单、桌面快捷方式、开始菜单\r\n");
                MessageBox.Show("安装完成。\r\n\r\n在 .zip/.7z/.rar 文件上点右键 → 打开方式 → 选择「garvera」，勾选“始终使用”就设成默认了。", "garvera");
            };
            btnUnreg.Click += delegate {
                Install.Register(false);
                log.AppendText("已卸载注册表项、快捷方式和右键菜单\r\n");
            };
            btnUpd.Click += delegate { CheckUpdate(false); };
            Controls.Add(btnReg);
            Controls.Add(btnUnreg);
            Controls.Add(btnUpd);

            lblStatus = new Label();
            lblStatus.SetBounds(352, 708, 250, 20);
            lblStatus.ForeColor = Muted;
            lblStatus.Text = "V1.3 · 20261211.9";
            Controls.Add(lblStatus);

            // The silent update check starts only once the window is shown, so its thread's Invoke
            // has a created window handle to post to.
            Shown += delegate {
                log.AppendText("garvera V1.3 已启动\r\n");
                CheckUpdate(true);
            };
            // Inputs are raised before scaling, so the z-order is already fixed when bounds
            // change.
            RaiseInputs(this);
            ApplyUiScale(this, UiScale());
        }

        // 控制创建顺序不同：文本框可能被后面添加的面板遮住，提到最前
        private static void RaiseInputs(Control parent) {
            // Recurses into every container, so text boxes and combo boxes inside group boxes are
            // raised within their own parent rather than the form.
            foreach (Control c in parent.Controls) {
                if (c is TextBox || c is ComboBox) c.BringToFront();
                if (c.Controls.Count > 0) RaiseInputs(c);
            }
        }

        // 字体大时按比例放大整个窗口；逻辑仍按旧坐标布局，避免文字被挡住
        internal static float UiScale() {
            // The scale is the font height divided by 15.24, clamped to 0.9–2.0, then capped so
            // the scaled 736×775 minimum window fits the primary working area with margins. For
            // example, a 22.86 px font gives 1.5. On a 1920×1040 working area the cap is
            // min(1880/736, 970/775) ≈ 1.25, so 1.25 is returned.
            float fh = NormalFont.GetHeight();
            float s = fh / 15.24f;                   // 96dpi 基准
            if (s < 0.9f) s = 0.9f;
            if (s > 2.0f) s = 2.0f;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            float cap = Math.Min((wa.Width - 40) / 736f, (wa.Height - 70) / 775f);
            // A cap of 0.9 or less is ignored, which leaves the font-based scale in place even if
            // the window ends up larger than the working area.
            if (s > cap && cap > 0.9f) s = cap;       // 别超出屏幕
            return s;
        }

        internal static void ApplyUiScale(Form f, float sc) {
            // A factor within 1% of 1.0 is treated as unscaled, so rounding never nudges bounds by
            // a pixel for no reason.
            if (sc > 0.99f && sc < 1.01f) return;
            var all = new List<Control>();
            Collect(f, all);
            var anchors = new List<AnchorStyles>();
            // Anchors are saved and set to Top|Left before the form is resized. Otherwise
            // right-anchored controls would stretch with the form and then be multiplied again by
            // ScaleNode. Restoring relies on Collect producing the same order as this list.
            foreach (Control c in all) { anchors.Add(c.Anchor); c.Anchor = AnchorStyles.Top | AnchorStyles.Left; }
            // Minimum size is scaled along with client size. Otherwise the form could clamp itself
            // back below the scaled layout.
            f.ClientSize = new Size((int)Math.Round(f.ClientSize.Width * sc), (int)Math.Round(f.ClientSize.Height * sc));
            f.MinimumSize = new Size((int)Math.Round(f.MinimumSize.Width * sc), (int)Math.Round(f.MinimumSize.Height * sc));
            // Only the form's direct children are passed in; ScaleNode recurses, so nested
            // controls are scaled exactly once.
            foreach (Control top in f.Controls) ScaleNode(top, sc);
            for (int i = 0; i < all.Count; i++) all[i].Anchor = anchors[i];
        }
        private static void Collect(Control parent, List<Control> into) {
            foreach (Control c in parent.Controls) {
                into.Add(c);
                if (c.Controls.Count > 0) Collect(c, into);
            }
        }
        private static void ScaleNode(Control c, float sc) {
            // Every edge is multiplied and rounded separately. For example, list bounds
            // 12,24,660,138 at 1.5 become 18,36,990,207; child positions are relative to their
            // parent, so the parent's scaled origin carries them along.
            c.Bounds = new Rectangle((int)Math.Round(c.Left * sc), (int)Math.Round(c.Top * sc),
                                     (int)Math.Round(c.Width * sc), (int)Math.Round(c.Height * sc));
            // Column headers are not controls, so their widths would otherwise stay at the 96 dpi
            // values.
            if (c is ListView lv) foreach (ColumnHeader ch in lv.Columns) ch.Width = (int)Math.Round(ch.Width * sc);
            // Owner-drawn combo boxes got a fixed ItemHeight in SetupCombo, which is also scaled
            // so the drawn text keeps its room.
            if (c is ComboBox cb && cb.DrawMode == DrawMode.OwnerDrawFixed) cb.ItemHeight = (int)Math.Round(cb.ItemHeight * sc);
            foreach (Control child in c.Controls) ScaleNode(child, sc);
        }

        // 文字按控件真实字体重画（不依赖系统绘制，保证字体大时不变白）
        private void SetupCombo(ComboBox c) {
            // Fixed owner drawing is needed for the DrawItem handler below to run. The item height
            // is taken from the form font plus 2 px.
            c.DrawMode = DrawMode.OwnerDrawFixed;
            c.ItemHeight = (int)Math.Ceiling(Font.GetHeight()) + 2;
            c.DrawItem += delegate(object s, DrawItemEventArgs e) {
                e.DrawBackground();
                try {
                    // Index -1 is the closed box's edit area, which draws the selected item's text
                    // instead. An empty string results when nothing is selected.
                    string text = e.Index >= 0 && e.Index < c.Items.Count ? c.Items[e.Index] + "" : (c.SelectedItem + "");
                    bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                    Color fg = sel ? SystemColors.HighlightText : c.ForeColor;
                    // The text is inset 3 px on the left and right and 2 px at the top so it
                    // doesn't touch the focus rectangle.
                    Rectangle r = new Rectangle(e.Bounds.X + 3, e.Bounds.Y + 2, e.Bounds.Width - 6, e.Bounds.Height - 3);
                    TextRenderer.DrawText(e.Graphics, text, c.Font, r, fg, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
                catch { }
                // The focus rectangle is drawn even if drawing the text threw, because the empty
                // catch swallows the error.
                e.DrawFocusRectangle();
            };
        }

        // ---- 控件 ----
        private Label SmallLabel(string text, int x, int y) {
            Label l = new Label();
            l.Text = text;
            // Every small label starts at 80×20; callers widen it for longer text.
            l.SetBounds(x, y, 80, 20);
            l.ForeColor = Ink;
            return l;
        }
        private Button FlatButton(string text, int x, int y, int w, int h, bool primary) {
            Button b = new Button();
            b.Text = text;
            b.SetBounds(x, y, w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.Cursor = Cursors.Hand;
            if (primary) {
                b.BackColor = Primary;
                b.ForeColor = Color.White;
                b.FlatAppearance.BorderSize = 0;
            } else {
                b.BackColor = Color.White;
                b.ForeColor = Ink;
                b.FlatAppearance.BorderColor = Line;
                b.FlatAppearance.BorderSize = 1;
            }
            return b;
        }

        // ---- 文件列表 ----
        private void PickFiles() {
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = "选择要压缩的文件";
                dlg.Multiselect = true;
                // Four filter groups. FilterIndex is 1-based, so the document group is
                // preselected.
                dlg.Filter = "文档文件 (*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.pdf;*.wps;*.et;*.dps;*.txt)|*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.pdf;*.wps;*.et;*.dps;*.txt|图片 (*.jpg;*.jpeg;*.png;*.bmp;*.gif)|*.jpg;*.jpeg;*.png;*.bmp;*.gif|压缩包 (*.zip;*.7z;*.rar)|*.zip;*.7z;*.rar|所有文件 (*.*)|*.*";
                dlg.FilterIndex = 1;
                if (dlg.ShowDialog(this) == DialogResult.OK) AddPaths(dlg.FileNames);
            }
        }
        private void PickFolder() {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                dlg.Description = "选择要压缩的文件夹（含子目录）";
                if (dlg.ShowDialog(this) == DialogResult.OK) AddPaths(new string[] { dlg.SelectedPath });
            }
        }
        private void AddPaths(string[] items) {
            foreach (string p in items) {
                // Null or empty strings from a drop or a dialog are skipped.
                if (string.IsNullOrEmpty(p)) continue;
                // 去重（只看顶层条目）
                bool dup = false;
                // Only top-level rows are compared, case-insensitively. A path that is only shown
                // as an expanded child can still be added as its own top-level entry.
                foreach (ListViewItem ex in lvFiles.Items) {
                    Entry ee = ex.Tag as Entry;
                    if (ee != null && !ee.Child && string.Equals(ee.Path, p, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                }
                if (dup) continue;
                // Trailing backslashes are trimmed so a folder path like "D:\Work\" still shows
                // "Work" as its name.
                ListViewItem it = new ListViewItem(Path.GetFileName(p.TrimEnd('\\')));
                it.SubItems.Add(DirOrSize(p));
                it.SubItems.Add(Path.GetDirectoryName(p.TrimEnd('\\')));
                // New rows start with no custom name and as top-level entries.
                it.Tag = new Entry { Path = p };
                lvFiles.Items.Add(it);
            }
            // The output box is regenerated from the first row after every add, replacing any path
            // chosen earlier with Browse.
            UpdateOutput();
        }
        private void SelectedEntry(out ListViewItem it, out Entry en) {
            // Only the first selected row is considered, even when several are selected.
            it = lvFiles.SelectedItems.Count > 0 ? lvFiles.SelectedItems[0] : null;
            en = it == null ? null : it.Tag as Entry;
        }
        // 右键菜单 / 双击：展开或折叠当前文件夹里的直接子项
        private void ToggleSelected() {
            ListViewItem it; Entry en;
            SelectedEntry(out it, out en);
            // Placeholder rows have an empty Path and are ignored. File rows are stopped by the
            // directory check.
            if (it == null || en == null || string.IsNullOrEmpty(en.Path)) return;
            if (!Directory.Exists(en.Path)) return;
            ToggleChildren(it, en);
        }
        private void ToggleChildren(ListViewItem it, Entry en) {
            int start = it.Index;
            // 父项的缩进：折叠时比较，展开时再多加一级
            int lead = 0;
            while (lead < it.Text.Length && it.Text[lead] == ' ') lead++;
            // The row's Name serves as the expanded flag: "open" after expanding and empty after
            // collapsing.
            if (it.Name == "open") {
                // 折叠：移除紧跟在后面、缩进比它深的子项
                int j = start + 1;
                while (j < lvFiles.Items.Count) {
                    Entry ce = lvFiles.Items[j].Tag as Entry;
                    // Collapsing stops at the first row that is not a child or whose leading
                    // spaces are not deeper than the parent's. For example, under a parent with 4
                    // spaces, children at 8 and grandchildren at 12 are removed, and the next
                    // sibling at 4 stops the loop.
                    if (ce == null || !ce.Child || lvFiles.Items[j].Text.Length - lvFiles.Items[j].Text.TrimStart(' ').Length <= lead) break;
                    lvFiles.Items.RemoveAt(j);
                }
                it.Name = "";
                return;
            }
            string[] items;
            // Lists only the folder's direct files and subfolders; deeper levels appear only when
            // a child folder is expanded in turn.
            try { items = Directory.GetFileSystemEntries(en.Path); }
            catch (Exception ex) { MessageBox.Show("读不到这个文件夹：" + ex.Message, "garvera"); return; }
            // Each level adds four spaces to the parent's indent, which is what the collapse check
            // measures.
            string indent = new string(' ', lead + 4);
            // Files and folders are sorted together by name, case-insensitively, without grouping
            // folders first.
            Array.Sort(items, StringComparer.OrdinalIgnoreCase);
            int n = 0;
            foreach (string p in items) {
                bool isDir = Directory.Exists(p);
                ListViewItem ci = new ListViewItem(indent + Path.GetFileName(p.TrimEnd('\\')));
                ci.SubItems.Add(isDir ? "文件夹" : DirOrSize(p));
                ci.SubItems.Add(Path.GetDirectoryName(p));
                ci.Tag = new Entry { Path = p, Child = true };
                ci.ForeColor = isDir ? Color.FromArgb(15, 47, 78) : Muted;
                // Insert positions count up from just below the parent, so the children keep their
                // sorted order.
                lvFiles.Items.Insert(start + 1 + n, ci);
                n++;
                // At most 300 entries are shown; the rest of a large folder is not listed.
                if (n >= 300) break;
            }
            // An empty or fully unlisted folder gets one placeholder with an empty Path, so
            // expansion still marks the row open and compression skips the placeholder.
            if (n == 0) {
                ListViewItem ci = new ListViewItem(indent + "（空文件夹）");
                ci.SubItems.Add("-");
                ci.SubItems.Add(en.Path);
                ci.Tag = new Entry { Path = "", Child = true };
                ci.ForeColor = Muted;
                lvFiles.Items.Insert(start + 1, ci);
            }
            it.Name = "open";
        }
        private void RemoveSelected() {
            List<int> idx = new List<int>();
            // Indices are collected first because each removal shifts the rows after it. Working
            // from the highest index keeps the lower ones valid.
            foreach (ListViewItem it in lvFiles.SelectedItems) idx.Add(it.Index);
            idx.Sort();
            for (int k = idx.Count - 1; k >= 0; k--) {
                int i = idx[k];
                lvFiles.Items.RemoveAt(i);
                // After the removal, index i points at the next row, so any child rows that follow
                // are removed with it. Removing a child row therefore also removes the child rows
                // below it, siblings included.
                while (i < lvFiles.Items.Count) {   // 连带移除展开出来的子项
                    Entry ce = lvFiles.Items[i].Tag as Entry;
                    if (ce == null || !ce.Child) break;
                    lvFiles.Items.RemoveAt(i);
                }
            }
            UpdateOutput();
        }
        // 右键改名：只改压缩包里显示的名字，不动磁盘上的文件
        private void RenameSelected() {
            ListViewItem it; Entry en;
            SelectedEntry(out it, out en);
            if (it == null || en == null) return;
            // Only top-level rows carry a Pack name that compression uses, so renaming child rows
            // is refused.
            if (en.Child) { MessageBox.Show("这是展开显示的子项，不能单独改名。请对上面那一项改名。", "garvera"); return; }
            bool isDir = Directory.Exists(en.Path);
            string real = Path.GetFileName(en.Path.TrimEnd('\\'));
            // The prompt is prefilled with the current custom name when there is one, otherwise
            // with the real file or folder name.
            string cur = string.IsNullOrEmpty(en.Pack) ? real : en.Pack;
            string name = TextPrompt.Ask(this, "重命名", "压缩包里显示的名称：", cur);
            if (name == null) return;          // 取消
            name = name.Trim();
            if (name == "") return;
            // Names containing a path separator or a reserved Windows filename character are
            // rejected before any change is made.
            if (name.IndexOfAny("\\/:*?\"<>|".ToCharArray()) >= 0) {
                MessageBox.Show("名称里不能有 \\ / : * ? \" < > |", "garvera"); return;
            }
            if (!isDir) {                      // 文件：没写扩展名就沿用原扩展名
                string ext = Path.GetExtension(real);
                // For files, a missing extension is copied from the original. "report" for
                // "a.docx" becomes "report.docx", while "report.pdf" is kept as typed.
                if (Path.GetExtension(name) == "" && ext != "") name += ext;
            }
            // Pack returns to null when the name matches the real one exactly; the comparison is
            // ordinal, so a change of case alone still counts as a rename.
            en.Pack = string.Equals(name, real, StringComparison.Ordinal) ? null : name;
            // The row now shows the archive name without indentation, while Path still points at
            // the disk file.
            it.Text = name;
            log.AppendText("压缩包内名称：" + real + " → " + name + "\r\n");
        }

        private static string DirOrSize(string path) {
            try {
                // Any failure, such as a missing or unreadable file, yields an empty size column
                // instead of an error.
                if (Directory.Exists(path)) return "文件夹";
                return FormatSize(new FileInfo(path).Length);
            }
            catch { return ""; }
        }
        internal static string FormatSize(long n) {
            // Binary units with one threshold per unit. For example, 5,000,000 bytes is 4.77 MB
            // and prints as "4.8 MB"; 800 bytes prints as "800 B".
            if (n >= 1073741824L) return (n / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
            if (n >= 1048576L) return (n / 1024.0 / 1024).ToString("0.0") + " MB";
            if (n >= 1024L) return (n / 1024.0).ToString("0") + " KB";
            return n + " B";
        }

        // 按第一个条目的父目录自动给出压缩包名
        private void UpdateOutput() {
            // With an empty list the output box is left as it is.
            if (lvFiles.Items.Count == 0) return;
            // Row 0 is always a top-level entry, because expansion only inserts children below
            // their parent and removing a parent removes its children.
            Entry en = lvFiles.Items[0].Tag as Entry;
            if (en == null) return;
            string fmt = cmbFmt.SelectedItem == null ? "zip" : cmbFmt.SelectedItem.ToString();
            txtOut.Text = BuildArchiveName(en.Path, fmt);
        }
        public static string BuildArchiveName(string path, string fmt) {
            // Example: "C:\Docs\Report.docx" with zip gives "C:\Docs\Report.zip". If that exists,
            // it tries "Report (2).zip" up to "Report (998).zip". If all of those are taken, the
            // existing first name is returned anyway.
            string p = path.TrimEnd('\\');
            string dir = Path.GetDirectoryName(p);
            string baseName;
            if (Directory.Exists(p)) baseName = Path.GetFileName(p);
            else baseName = Path.GetFileNameWithoutExtension(p);
            // An empty base name, as when a path has no file part, falls back to a fixed default
            // name.
            if (baseName == "") baseName = "新建压缩包";
            // When the path has no directory part, the result is a bare file name, relative to the
            // current directory.
            string candidate = Path.Combine(dir ?? "", baseName + "." + fmt);
            if (File.Exists(candidate)) {
                for (int i = 2; i < 999; i++) {
                    string c2 = Path.Combine(dir ?? "", baseName + " (" + i + ")." + fmt);
                    if (!File.Exists(c2)) return c2;
                }
            }
            return candidate;
        }
        private void PickOutput() {
            using (SaveFileDialog dlg = new SaveFileDialog()) {
                dlg.Title = "压缩包保存位置";
                dlg.Filter = "zip 压缩包 (*.zip)|*.zip|7z 压缩包 (*.7z)|*.7z";
                // The dialog's filter follows the chosen format, so the default extension matches
                // it.
                dlg.FilterIndex = cmbFmt.SelectedItem != null && cmbFmt.SelectedItem.ToString() == "7z" ? 2 : 1;
                if (txtOut.Text.Trim() != "") {
                    // Path parsing can throw on malformed text typed by the user; the dialog then
                    // simply opens without a preset folder or name.
                    try {
                        dlg.InitialDirectory = Path.GetDirectoryName(txtOut.Text.Trim());
                        dlg.FileName = Path.GetFileName(txtOut.Text.Trim());
                    }
                    catch { }
                }
                if (dlg.ShowDialog(this) == DialogResult.OK) txtOut.Text = dlg.FileName;
            }
        }

        // ---- 压缩 ----
        private void StartCompress() {
            // Ignored while any compress or extract thread is still running.
            if (busy) return;
            List<string> paths = new List<string>();
            // Custom names are keyed by disk path, case-insensitively, so the lookups match the
            // way dedupe compares paths.
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ListViewItem it in lvFiles.Items) {
                Entry en = it.Tag as Entry;
                // Children and placeholders are skipped; compressing a top-level folder already
                // includes everything below it.
                if (en == null || en.Child || string.IsNullOrEmpty(en.Path)) continue;
                paths.Add(en.Path);
                if (!string.IsNullOrEmpty(en.Pack)) names[en.Path] = en.Pack;
            }
            if (paths.Count == 0) { MessageBox.Show("请先添加要压缩的文件或文件夹。", "garvera"); return; }
            string fmt = cmbFmt.SelectedItem == null ? "zip" : cmbFmt.SelectedItem.ToString();
            // 自定义名称目前只有 zip 支持；选了 7z 时自动改成 zip，避免名字不生效
            if (names.Count > 0 && fmt != "zip") {
                fmt = "zip";
                // Changing the index fires SelectedIndexChanged, which runs UpdateOutput. The
                // output box is rewritten from row 0 before it is read below.
                cmbFmt.SelectedIndex = 0;
                log.AppendText("有自定义名称，本次改用 zip 格式压缩。\r\n");
            }
            string outFile = txtOut.Text.Trim();
            if (outFile != "") {
                string ext = Path.GetExtension(outFile); // 处理格式与输出扩展名保持一致
                // For example, "D:\out\a.zip" with 7z becomes "D:\out\a.7z", and the box is
                // updated to match.
                if (!string.Equals(ext, "." + fmt, StringComparison.OrdinalIgnoreCase)) { outFile = Path.ChangeExtension(outFile, fmt); txtOut.Text = outFile; }
            }
            // An empty output box gets a generated name beside the first entry.
            if (outFile == "") { outFile = BuildArchiveName(paths[0], fmt); txtOut.Text = outFile; }
            try {
                string dir = Path.GetDirectoryName(outFile);
                // The target folder is created if missing; a relative file name has no directory
                // and skips this step.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            catch (Exception ex) { MessageBox.Show("输出路径不可用：" + ex.Message, "garvera"); return; }
            // Declining the overwrite prompt ends here, before the busy flag is set.
            if (File.Exists(outFile) && MessageBox.Show("文件已存在，是否覆盖？\r\n" + outFile, "garvera", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Combo index 0 maps to level 1, index 1 to 5 and index 2 to 9.
            int level = cmbLvl.SelectedIndex == 0 ? 1 : (cmbLvl.SelectedIndex == 2 ? 9 : 5);
            // Double quotes are removed from the password before it reaches SevenZip.Pw and the
            // quoted command strings built below. The check for an empty password also uses this
            // cleaned value.
            string pw = (txtPw.Text ?? "").Replace("\"", "");
            string pwArg = SevenZip.Pw(pw);
            // Header encryption is added only for 7z with a password and the box checked.
            string hideArg = pw != "" && fmt == "7z" && chkHide.Checked ? " -mhe=on" : "";
            // A password-protected zip gets the AES-256 method switch appended after the password
            // argument.
            if (pw != "" && fmt == "zip") pwArg += " -mem=AES256";
            // The button is disabled and busy is set here; both are restored only in
            // FinishCompress.
            busy = true;
            btnGo.Enabled = false;
            bar.Value = 0;
            log.AppendText("开始压缩为 " + fmt + "：" + outFile + "\r\n");
            new System.Threading.Thread(delegate() {
                // A unique temp name lets runs never share a list file; the finally block deletes
                // it either way.
                string list = Path.Combine(Path.GetTempPath(), "tordelio_" + Guid.NewGuid().ToString("N") + ".txt");
                try {
                    // Written without a byte-order mark, one path per line, for the @list argument
                    // given to SevenZip.Run.
                    File.WriteAllText(list, string.Join("\r\n", paths.ToArray()), new UTF8Encoding(false));
                    int code;
                    // A zip without a password goes to ZipEngine, which receives the custom names
                    // directly; the list file goes unused on this path.
                    if (fmt == "zip" && pw == "") {
                        code = ZipEngine.Create(outFile, paths, names, level, SetProgress, LogLine);
                    }
                    else {
                        File.Delete(outFile);   // 已确认覆盖：重新生成，不在旧包上追加
                        code = SevenZip.Run("a -t" + fmt + " \"" + outFile + "\" @\"" + list + "\" -mx=" + level + " -bsp1 -y -scsUTF-8" + pwArg + hideArg, SetProgress, LogLine);
                        string rn = "";   // 7-Zip 压好后再按自定义名称改名
                        // Builds old/new pairs from each renamed entry's top-level name. For
                        // example, "C:\a\Photos\" with Pack "Pics" adds ` "Photos" "Pics"`.
                        foreach (KeyValuePair<string, string> kv in names) rn += " \"" + Path.GetFileName(kv.Key.TrimEnd('\\', '/')) + "\" \"" + kv.Value + "\"";
                        // The rename pass runs only after an add that returned 0 or 1 and only
                        // when there are names. Its exit code then replaces the add's code.
                        if ((code == 0 || code == 1) && rn != "") code = SevenZip.Run("rn \"" + outFile + "\"" + rn + " -y -scsUTF-8" + pwArg, SetProgress, LogLine);
                    }
                    // Passes the exit code on; the catch below passes -1 with the exception
                    // message in place of the file name.
                    FinishCompress(code, outFile);
                }
                catch (Exception ex) { FinishCompress(-1, ex.Message); }
                finally { try { File.Delete(list); } catch { } }
            }) { IsBackground = true }.Start();
        }
        private void FinishCompress(int code, string outFile) {
            // When called from the worker thread, Invoke reruns this method on the UI thread. The
            // worker waits until it returns, including any message box.
            if (InvokeRequired) { Invoke(new Action<int, string>(FinishCompress), code, outFile); return; }
            busy = false;
            btnGo.Enabled = true;
            bar.Value = 0;
            // Both 0 and 1 are counted as success in compression and extraction alike.
            if (code == 0 || code == 1) {
                string size = "";
                try { size = FormatSize(new FileInfo(outFile).Length); } catch { }
                log.AppendText("压缩完成：" + outFile + (size == "" ? "" : "（" + size + "）") + "\r\n");
                lblStatus.Text = "压缩完成 · " + size;
                if (MessageBox.Show("压缩完成：" + outFile + (size == "" ? "" : "\r\n大小 " + size) + "\r\n\r\n是否打开所在文件夹？", "garvera", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + outFile + "\""); } catch { }
                }
            }
            else {
                // A negative code means the second argument holds the exception message rather
                // than a path.
                log.AppendText("压缩失败（" + (code < 0 ? outFile : "错误码 " + code) + "）\r\n");
                MessageBox.Show(code < 0 ? "压缩失败：" + outFile : "压缩失败，7-Zip 返回错误码 " + code + "。\r\n可能磁盘空间不足，或文件被占用。", "garvera", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---- 解压 ----
        private void PickArchive() {
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = "选择要解压的压缩包";
                dlg.Filter = "压缩包 (*.7z;*.zip;*.rar;*.tar;*.gz;*.xz;*.bz2;*.001)|*.7z;*.zip;*.rar;*.tar;*.gz;*.xz;*.bz2;*.001|所有文件 (*.*)|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK) txtArc.Text = dlg.FileName;
            }
        }
        private void Extract(bool sameFolder) {
            if (busy) return;
            string arc = txtArc.Text.Trim();
            if (arc == "" || !File.Exists(arc)) { MessageBox.Show("请先选择压缩包。", "garvera"); return; }
            // For "D:\dl\pack.zip", the same-name option extracts into "D:\dl\pack"; otherwise it
            // extracts into "D:\dl".
            string dir = sameFolder ? Path.Combine(Path.GetDirectoryName(arc), Path.GetFileNameWithoutExtension(arc)) : Path.GetDirectoryName(arc);
            try { Directory.CreateDirectory(dir); } catch (Exception ex) { MessageBox.Show("目标目录不可用：" + ex.Message, "garvera"); return; }
            busy = true;
            bar.Value = 0;
            log.AppendText("开始解压：" + arc + "\r\n");
            // The raw password decides which engine runs; the formatted argument is used only by
            // SevenZip.Run.
            string plain = txtPwX.Text ?? "";
            string pwX = SevenZip.Pw(plain);
            new System.Threading.Thread(delegate() {
                try {
                    int code;
                    // 没填密码的 zip 用内置引擎，不依赖外部工具
                    if (plain == "" && ZipEngine.CanHandle(arc) && ZipEngine.IsPlainZip(arc))
                        code = ZipEngine.Extract(arc, dir, "", SetProgress, LogLine);
                    else
                        code = SevenZip.Run("x \"" + arc + "\" -o\"" + dir + "\" -y -bsp1 -scsUTF-8" + pwX, SetProgress, LogLine);
                    // Reports through the UI thread the same way as compression; a thrown
                    // exception becomes code -1 with its message.
                    FinishExtract(code, dir);
                }
                catch (Exception ex) { FinishExtract(-1, ex.Message); }
            }) { IsBackground = true }.Start();
        }
        private void FinishExtract(int code, string dir) {
            // Marshals to the UI thread like FinishCompress and clears busy there.
            if (InvokeRequired) { Invoke(new Action<int, string>(FinishExtract), code, dir); return; }
            busy = false;
            bar.Value = 0;
            if (code == 0 || code == 1) {
                log.AppendText("解压完成：" + dir + "\r\n");
                lblStatus.Text = "解压完成";
                if (MessageBox.Show("解压完成：" + dir + "\r\n\r\n是否打开文件夹？", "garvera", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
                    try { System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\""); } catch { }
                }
            }
            else {
                log.AppendText("解压失败\r\n");
                MessageBox.Show(code < 0 ? "解压失败：" + dir : "解压失败，错误码 " + code + "。\r\n压缩包可能损坏、需要密码，或目标文件正被占用。", "garvera", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void SetProgress(int v) {
            // Each call blocks the worker until the UI thread has applied the value.
            if (InvokeRequired) { Invoke(new Action<int>(SetProgress), v); return; }
            // Values are clamped to the bar's 0–100 range, since setting Value outside Minimum and
            // Maximum throws.
            if (v < 0) v = 0;
            if (v > 100) v = 100;
            bar.Value = v;
        }
        private void LogLine(string s) {
            if (InvokeRequired) { Invoke(new Action<string>(LogLine), s); return; }
            // Once the log passes 60,000 characters, only its last 20,000 are kept before
            // appending.
            if (log.TextLength > 60000) log.Text = log.Text.Substring(log.TextLength - 20000); // 防无限增长
            log.AppendText(s + "\r\n");
        }

        // ---- 授权 / 机器码 ----
        private void ShowAuth() {
            // Shows what ZipAuth.Read and Program's methods return; an empty board value or empty
            // stored code is shown as a placeholder instead.
            string code = ZipAuth.Read("code");
            string sn = Program.GetBoardSn();
            string msg = "本机机器码：" + Program.GetMachineCode() + "\r\n主板SN：" + (sn == "" ? "（未取到）" : sn) + "\r\n授权码：" + (code == "" ? "未激活" : code) + "\r\n当前版本：V1.3（20261211.9）\r\n\r\n一个码只能用一次：激活后绑定本机机器码和主板SN，启动时联网复核。\r\n换电脑或换主板会被判定失效，需店主在后台/手机授权软件解绑后再用同一个码激活。";
            MessageBox.Show(msg, "授权信息", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---- 检查更新 ----
        private void CheckUpdate(bool silent) {
            new System.Threading.Thread(delegate() {
                // Runs on a background thread. An empty or whitespace-only reply is treated as
                // unreachable, and the silent startup check then shows nothing.
                string txt = Net.GetText("https://www.update-host.example/zip_update.txt", 6000);
                if (txt.Trim() == "") {
                    if (!silent) MessageBox.Show("暂时连不上更新服务器，请稍后再试。", "garvera", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var d = new Dictionary<string, string>();
                // Each line splits at its first '=', so values may contain '=' themselves. Lines
                // without '=' or starting with it are skipped, and a repeated key keeps its last
                // value.
                string norm = txt.Replace("\r", "");
                foreach (string line in norm.Split('\n')) {
                    int p = line.IndexOf('=');
                    if (p > 0) d[line.Substring(0, p).Trim()] = line.Substring(p + 1).Trim();
                }
                string build = d.ContainsKey("build") ? d["build"] : "";
                string ver = d.ContainsKey("version") ? d["version"] : "";
                string note = d.ContainsKey("note") ? d["note"] : "";
                string url = d.ContainsKey("url") ? d["url"] : "";
                string page = d.ContainsKey("page") ? d["page"] : "http://www.update-host.example/";
                // Components compare as integers, so a build ending .10 is newer than one ending
                // .9. A missing, unparsable, equal or older build counts as up to date.
                if (build == "" || !Version.TryParse(build, out Version bv) || bv <= new Version(20261211, 9)) {
                    if (!silent) MessageBox.Show("当前已是最新版本（V1.3 · 20261211.9）。", "garvera");
                    return;
                }
                string sha = d.ContainsKey("sha256") ? d["sha256"] : "";
                // Automatic install needs both a hash and a URL ending in .exe; otherwise the user
                // is only sent to a page or link.
                bool auto = sha != "" && url.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);   // 没给 sha256 不自动安装
                // The dialog is shown through Invoke on the UI thread, and the checking thread
                // waits for the answer.
                this.Invoke(new Action(delegate() {
                    string msg = "发现新版本：" + (ver == "" ? build : ver) + "\r\n当前版本：V1.3（20261211.9）";
                    // A literal backslash-n sequence in the note becomes a real line break.
                    if (note != "") msg += "\r\n\r\n更新说明：\r\n" + note.Replace("\\n", "\r\n");
                    msg += auto ? "\r\n\r\n是否现在下载并自动更新？" : (url != "" ? "\r\n\r\n是否现在下载更新？" : "\r\n\r\n是否打开下载页？");
                    if (MessageBox.Show(msg, "检查更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
                    // With no URL, the download page opens; with a URL but no auto install, the
                    // URL opens in the shell. Only the auto case downloads on yet another
                    // background thread.
                    if (url == "") { try { System.Diagnostics.Process.Start(page); } catch { } return; }
                    if (!auto) { try { System.Diagnostics.Process.Start(url); } catch { } return; }
                    new System.Threading.Thread(delegate() { ApplyUpdate(url, sha); }) { IsBackground = true }.Start();
                }));
            }) { IsBackground = true }.Start();
        }

        // 下载 + 校验 + 批处理替换，成功启动后退出
        private void ApplyUpdate(string url, string sha) {
            // The path of the running executable, which the batch script overwrites after this
            // process exits.
            string cur = Application.ExecutablePath;
            // A fixed temp name; any leftover file from an earlier attempt is deleted first.
            string tmp = Path.Combine(Path.GetTempPath(), "tordelio_new.exe");
            try {
                if (File.Exists(tmp)) File.Delete(tmp);
                using (System.Net.WebClient wc = new System.Net.WebClient()) {
                    wc.Headers.Add("User-Agent", "TordeLio/20261211.9");
                    wc.DownloadFile(url, tmp);
                }
            }
            catch (Exception ex) {
                MessageBox.Show("下载更新失败：" + ex.Message + "\r\n可到网站下载页手动下载。", "garvera", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // 校验 sha256（没给 sha256 的不会走到自动更新）
            if (sha != "") {
                string got = "";
                try {
                    using (FileStream fs = File.OpenRead(tmp))
                    using (System.Security.Cryptography.SHA256 sh = System.Security.Cryptography.SHA256.Create())
                        got = BitConverter.ToString(sh.ComputeHash(fs)).Replace("-", "").ToUpperInvariant();
                } catch { }
                // Both sides are compared as uppercase hex. A hashing error leaves got empty,
                // which never matches, so the update stops.
                if (got != sha.ToUpperInvariant()) {
                    MessageBox.Show("更新包校验失败（文件可能不完整），请到网站下载页手动下载。", "garvera", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            string bat = Path.Combine(Path.GetTempPath(), "tordelio_upd.bat");
            // The script retries the copy up to 20 times, pausing about a second each time with
            // two pings, while the running executable is still locked. If the copy succeeds it
            // starts the new executable and deletes itself; after 20 failures it exits without
            // starting anything.
            string script = "@echo off\r\n"
                + "set n=0\r\n"
                + ":retry\r\n"
                + "copy /y \"" + tmp + "\" \"" + cur + "\" >nul 2>&1\r\n"
                + "if errorlevel 1 (\r\n"
                + "  ping -n 2 127.0.0.1 >nul\r\n"
                + "  set /a n+=1\r\n"
                + "  if %n% lss 20 goto retry\r\n"
                + "  exit /b\r\n"
                + ")\r\n"
                + "start \"\" \"" + cur + "\"\r\n"
                + "del \"%~f0\"\r\n";
            try {
                // Written in the system's default ANSI code page so cmd reads non-ASCII paths in
                // the script correctly.
                File.WriteAllText(bat, script, Encoding.Default);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(bat) { WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden, UseShellExecute = true });
            } catch (Exception ex) {
                MessageBox.Show("启动更新失败：" + ex.Message, "garvera", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The application exits right after launching the script, releasing the lock on the
            // executable that the copy loop is waiting for.
            Application.Exit();
        }
    }
}
