/*
 * Checks that a Logger given a folder and a count of 7 prunes day-named subfolders to the newest
 * seven when built, and writes each message to a file under the folder for its timestamp's day.
 */
using System;
using System.IO;
using System.Linq;
using Log;
using Xunit;

namespace io.api.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void KeepsNewestDatedFoldersAndWritesMessages()
        {
            string dir = Rig.NewDir();
            string folder = Path.Combine(dir, "Log");
            for (int i = 0; i < 10; i++)
                Directory.CreateDirectory(Path.Combine(folder, DateTime.Today.AddDays(-i).ToString("yyyy-MM-dd")));

            var log = new Logger(folder, 7);

            var left = Directory.GetDirectories(folder).Select(Path.GetFileName).OrderBy(n => n).ToList();
            Assert.Equal(7, left.Count);
            Assert.Equal(DateTime.Today.AddDays(-6).ToString("yyyy-MM-dd"), left[0]);

            var time = new DateTime(2026, 1, 2, 13, 5, 42, 117);
            log.Write("hello", "mark", time.Ticks);
            // The ticks for 13:05:42.117 give the name 1305_42.117_mark: hour and minute, then
            // seconds and milliseconds, then the tag passed as the second argument.
            string file = Path.Combine(folder, "2026-01-02", "1305_42.117_mark.txt");
            Assert.Equal("hello", File.ReadAllText(file).Trim());
        }
    }
}
