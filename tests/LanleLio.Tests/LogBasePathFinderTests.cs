/*
 * Tests LogBasePathFinder.findPath on Drarovik2ch.ini: the first LogBasePath value that is not
 * blank is returned trimmed, and a missing file or an empty value gives null.
 */
using BelmeTia.Helpers;
using Xunit;

namespace LanleLio.Tests
{
    public class LogBasePathFinderTests
    {
        readonly TestFolder folder = new TestFolder();

        [Fact]
        public void FirstNonBlankLogBasePathWins()
        {
            // The first value is only spaces and is skipped. The second is returned trimmed, so
            // the third is never reached.
            folder.Write("Drarovik2ch.ini", "[Path]\nLogBasePath=  \nLogBasePath= D:\\ログ \nLogBasePath=E:\\\n");

            Assert.Equal("D:\\ログ", LogBasePathFinder.findPath(folder.Dir));
        }

        [Fact]
        public void NoIniOrNoValueGivesNull()
        {
            Assert.Null(LogBasePathFinder.findPath(folder.Dir));

            folder.Write("Drarovik2ch.ini", "[Path]\nLogBasePath=\n");
            Assert.Null(LogBasePathFinder.findPath(folder.Dir));
        }
    }
}
