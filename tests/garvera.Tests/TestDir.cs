/*
 * Each test gets a fresh temporary tree of known files, and test parallelization is turned off for
 * the assembly.
 */
using System;
using System.IO;
using Xunit;

// 窗体和注册表是进程内共享的，测试逐个运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TordeLio.Tests {
    internal static class TestDir {
        // 一个新的临时目录，里面有 a.txt 和 docs/（docs/sub/中文名.txt、空的 docs/empty）
        public static string Make() {
            // The "N" format is 32 hex digits with no dashes, which gives a unique folder name per
            // call.
            string root = Path.Combine(Path.GetTempPath(), "garvera_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "docs", "sub"));
            Directory.CreateDirectory(Path.Combine(root, "docs", "empty"));
            // a.txt is 5 bytes and 中文名.txt is 12 bytes in UTF-8, the numbers the list and size
            // checks rely on.
            File.WriteAllText(Path.Combine(root, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(root, "docs", "sub", "中文名.txt"), "中文内容");
            return root;
        }
    }
}
