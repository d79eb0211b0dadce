/*
 * Checks that BoardListReader reads a Shift_JIS board list made of category lines and tab-indented
 * board lines. It also checks that each board is linked to its category and that lookups by an
 * unknown or null id return null.
 */
using System.IO;
using System.Linq;
using System.Text;
using BelmeTia.Helpers;
using Xunit;

namespace LanleLio.Tests
{
    public class BoardListReaderTests
    {
        [Fact]
        public void ReadsCategoriesAndBoardsById()
        {
            var file = Path.GetTempFileName();
            // The category "空" has no board lines under it, and the single category asserted below
            // shows that such a category is not listed.
            File.WriteAllText(file, "ニュース\t0\n\tnews.2ch.net\tnewsplus\tニュース速報+\n空\t0\n", Encoding.GetEncoding("Shift_JIS"));

            var reader = new BoardListReader(new FileInfo(file));

            var category = Assert.Single(reader.Categories);
            Assert.Equal("ニュース", category.Name);
            var board = reader.GetBoardById("newsplus");
            Assert.Equal("news.2ch.net", board.Host);
            Assert.Equal("ニュース速報+", board.Name);
            Assert.Same(category, board.Category);
            Assert.Null(reader.GetBoardById("nothere"));
            Assert.Null(reader.GetBoardById(null));
        }
    }
}
