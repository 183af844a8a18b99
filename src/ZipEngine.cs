/*
 * Works on .zip files with System.IO.Compression instead of the external tool. IsPlainZip decides
 * whether this engine may open a file. List gives viewer rows. Create expands the given files and
 * folders into entry names and writes them. Extract writes entries under a target folder. Create
 * and Extract report through the progress and log callbacks and always return 0; failures leave as
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TordeLio {
    // 内置 zip 引擎：不带密码的 zip 压缩、解压、列目录，不依赖 7-Zip
    internal static class ZipEngine {
        public static bool CanHandle(string path) {
            // Decided by extension alone; the contents are checked by IsPlainZip.
            return string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase);
        }

        // 能读且没有加密条目（中央目录通用标志位 bit 0）才算纯 zip；其它交给 7-Zip
        public static bool IsPlainZip(string path) {
            try {
                using (FileStream fs = File.OpenRead(path))
                using (ZipArchive z = new ZipArchive(fs, ZipArchiveMode.Read, true)) {
                    // Reading Entries makes the library parse and check the central directory, and
                    // it also gives the count of headers to walk below.
                    int n = z.Entries.Count;   // 先读目录（会移动流的位置）
                    BinaryReader br = new BinaryReader(fs);
                    // The end-of-central-directory record is 22 fixed bytes plus a comment of up
                    // to 65535 bytes, so it must lie within this tail of the file.
                    int tail = (int)Math.Min(fs.Length, 22 + 65535);
                    fs.Position = fs.Length - tail;
                    byte[] t = br.ReadBytes(tail);
                    int e = tail - 22;
                    while (BitConverter.ToUInt32(t, e) != 0x06054b50) e--;   // 目录结束记录
                    // Offset 16 of that record holds where the central directory starts.
                    fs.Position = BitConverter.ToUInt32(t, e + 16);
                    for (int i = 0; i < n; i++) {
                        if (br.ReadUInt32() != 0x02014b50) return false;
                        // Skips the version-made-by and version-needed fields to reach the general
                        // purpose flag.
                        fs.Position += 4;
                        if ((br.ReadUInt16() & 1) != 0) return false;
                        // Skips compression method, time, date, CRC and the two sizes, 18 bytes in
                        // all, to reach the three length fields.
                        fs.Position += 18;
                        int skip = br.ReadUInt16() + br.ReadUInt16() + br.ReadUInt16();
                        // The 12 bytes are disk number, internal and external attributes, and
                        // local header offset. With the 34 bytes already read, the fixed header is
                        // 46 bytes, and the name, extra and comment lengths are added on top.
                        fs.Position += 12 + skip;
                    }
                    return true;
                }
            }
            catch { return false; }
        }

        // 每个条目一行：内部路径（文件夹以 / 结尾）、大小、修改时间、压缩后大小、字节数
        public static List<string[]> List(string archive) {
            List<string[]> rows = new List<string[]>();
            using (ZipArchive z = ZipFile.OpenRead(archive)) {
                foreach (ZipArchiveEntry e in z.Entries) {
                    // The last two columns are raw numbers, not formatted text.
                    rows.Add(new string[] { e.FullName, MainForm.FormatSize(e.Length), e.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
                                            e.CompressedLength.ToString(), e.Length.ToString() });
                }
            }
            return rows;
        }

        public static int Create(string outFile, List<string> paths, Dictionary<string, string> names, int level, Action<int> progress, Action<string> log) {
            // 先排出全部条目：磁盘路径 → 包内名称（文件夹以 / 结尾，空文件夹也保留）
            List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();
            foreach (string p in paths) {
                // names is looked up with the untrimmed path p, so keys must match the caller's
                // strings as passed. The dictionary's comparer decides whether case matters.
                string src = p.TrimEnd('\\', '/');
                string top = names.ContainsKey(p) ? names[p] : Path.GetFileName(src);
                if (!Directory.Exists(src)) { items.Add(new KeyValuePair<string, string>(src, top)); continue; }
                items.Add(new KeyValuePair<string, string>(src, top + "/"));
                foreach (string sub in Directory.GetFileSystemEntries(src, "*", SearchOption.AllDirectories)) {
                    // The relative part drops the source folder and its separator, e.g. src
                    // C:\r\docs and sub C:\r\docs\sub\x.txt give docs/sub/x.txt.
                    string name = top + "/" + sub.Substring(src.Length + 1).Replace('\\', '/');
                    // Every folder gets its own "/" entry, so empty folders survive the round
                    // trip.
                    items.Add(new KeyValuePair<string, string>(sub, Directory.Exists(sub) ? name + "/" : name));
                }
            }
            // Levels 0 and 1 map to Fastest; every higher level maps to Optimal.
            CompressionLevel cl = level <= 1 ? CompressionLevel.Fastest : CompressionLevel.Optimal;
            // File.Create replaces any existing output file. Entry names are written as UTF-8, and
            // the archive closes the stream when it is disposed.
            using (ZipArchive z = new ZipArchive(File.Create(outFile), ZipArchiveMode.Create, false, Encoding.UTF8)) {
                for (int i = 0; i < items.Count; i++) {
                    if (items[i].Value.EndsWith("/")) z.CreateEntry(items[i].Value);
                    else z.CreateEntryFromFile(items[i].Key, items[i].Value, cl);
                    log("添加：" + items[i].Value);
                    // The count cannot be zero inside the loop, e.g. 3 items report 33, 66 and
                    // 100.
                    progress((i + 1) * 100 / items.Count);
                }
            }
            return 0;
        }

        public static int Extract(string archive, string dir, string password, Action<int> progress, Action<string> log) {
            using (ZipArchive z = ZipFile.OpenRead(archive)) {
                int n = z.Entries.Count, i = 0;
                foreach (ZipArchiveEntry e in z.Entries) {
                    string target = Path.Combine(dir, e.FullName);
                    if (e.FullName.EndsWith("/")) Directory.CreateDirectory(target);
                    else {
                        // ExtractToFile does not create folders, so the parent is made first; an
                        // entry whose folder has no "/" entry of its own still extracts.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        e.ExtractToFile(target, true);   // 已有文件直接覆盖，同 7-Zip 的 -y
                    }
                    log("解压：" + e.FullName);
                    progress(++i * 100 / n);
                }
            }
            return 0;
        }
    }
}
