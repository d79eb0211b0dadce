/*
 * Tests IdxManager.applyIdxInfo, which reads a thread's .idx and .abn files from
 * Logs/2ch/<category>/<board>/ under the static log folder. The Thread helper sets that folder and
 * gives the thread a board and a category, so the path can be built.
 */
using System.IO;
using BelmeTia;
using BelmeTia.Helpers;
using Xunit;

namespace LanleLio.Tests
{
    public class IdxManagerTests
    {
        readonly TestFolder folder = new TestFolder();

        Thread Thread()
        {
            IdxManager.setLogBaseFolder(folder.Dir);
            var thread = new Thread("http://news.2ch.net/test/read.cgi/newsplus/123/", "スレ");
            thread.Board = new Board("板") { Id = "newsplus", Host = "news.2ch.net", Category = new Category("カテゴリ") };
            return thread;
        }

        [Fact]
        public void CountThatIsNotANumberBecomesMinusOne()
        {
            // The count line "abc" and the position line "x" are not numbers. The test expects -1
            // for the count and for both positions, while the title still comes from the first
            // line and the state reads 2.
            folder.Write("Logs/2ch/カテゴリ/板/123.idx", "題\n\nabc\nx\n\n\n2\n0\n");
            var thread = Thread();

            Assert.True(IdxManager.applyIdxInfo(thread));
            Assert.Equal(new[] { -1, -1, -1, 2 }, new[] { thread.LocalCount, thread.CurrentPosition, thread.LastReadPosition, thread.State });
            Assert.Equal("題", thread.Title);
        }

        [Fact]
        public void MissingIdxStillReadsTheAbn()
        {
            var thread = Thread();
            Directory.CreateDirectory(Path.Combine(folder.Dir.FullName, "Logs/2ch/カテゴリ/板"));
            // The .abn holds one byte per post. With 8,0,8, the nonzero bytes at 0-based indexes 0
            // and 2 give posts 1 and 3.
            File.WriteAllBytes(Path.Combine(folder.Dir.FullName, "Logs/2ch/カテゴリ/板/123.abn"), new byte[] { 8, 0, 8 });

            // With no .idx the call returns false, yet the .abn posts are still applied and
            // LocalCount stays 0.
            Assert.False(IdxManager.applyIdxInfo(thread));
            Assert.Equal(new[] { 1, 3 }, thread.Posts);
            Assert.Equal(0, thread.LocalCount);
        }

        [Fact]
        public void BoardWithoutCategoryIsNotLookedUp()
        {
            var thread = Thread();
            // Without a category there is no log path, so both the idx lookup and getDatFile give
            // up.
            thread.Board.Category = null;

            Assert.False(IdxManager.applyIdxInfo(thread));
            Assert.Null(IdxManager.getDatFile(thread));
        }
    }
}
