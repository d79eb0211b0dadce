/*
 * Tests FavsGetter against a favorites.dat written into a temporary folder. The tests cover
 * loading, saving, building the request XML and merging a sync answer. The Load helper clears the
 * static Crypt key, points the static IdxManager folder at the test folder before LoadList, and
 * attaches the board list only after loading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BelmeTia;
using BelmeTia.Helpers;
using Xunit;

namespace LanleLio.Tests
{
    public class FavsGetterTests
    {
        /// <summary>
        /// A thread item carries datname; the board item below has none, which is what makes it
        /// count as a board.
        /// </summary>
        const string ThreadItem = "<item name=\"スレ\" board=\"板\" bbs=\"newsplus\" host=\"news.2ch.net\" datname=\"123\" />";
        const string BoardItem = "<item name=\"板\" board=\"板\" bbs=\"newsplus\" host=\"news.2ch.net\" />";

        readonly TestFolder folder = new TestFolder();

        FavsGetter Load(string items)
        {
            // The Crypt key is static, so clearing it keeps the request text plain whatever an
            // earlier test left behind.
            Crypt.removeKey();
            folder.Write("drarovik2ch.brd", "カテゴリ\t0\n\tnews.2ch.net\tnewsplus\t板\n");
            IdxManager.setLogBaseFolder(folder.Dir);
            folder.Write("favorites.dat", "<favorite>" + items + "</favorite>");
            var favs = new FavsGetter();
            favs.LoadList(folder.Dir);
            favs.BoardListReader = new BoardListReader(folder.Dir.GetFiles("drarovik2ch.brd")[0]);
            return favs;
        }

        [Fact]
        public void AngleBracketsInQuotedValuesSurviveLoadAndSave()
        {
            // The < and > sit inside quoted attribute values, both in a folder name and in an item
            // name. The test checks that both survive load and save unchanged.
            var favs = Load("<folder name=\"x<y>\">" + ThreadItem.Replace("スレ", "a<b>c") + "</folder>");

            Assert.Equal("a<b>c", favs.GetFavThreads().Single().Title);
            favs.Save(new ObservableCollection<Thread>());
            var saved = folder.Read("favorites.dat");
            Assert.Contains("name=\"a<b>c\"", saved);
            Assert.Contains("name=\"x<y>\"", saved);
        }

        [Fact]
        public void BoardItemIsSentAsABoard()
        {
            var favs = Load(BoardItem);
            var sb = new StringBuilder();

            favs.createRequestXML(sb, new Dictionary<string, Thread>(), false);

            Assert.Empty(favs.GetFavThreads());
            Assert.Equal("<bd url=\"http://news.2ch.net/newsplus/\" title=\"板\" />", sb.ToString());
        }

        [Fact]
        public void MergeKeepsExistingItemsAndBuildsNewBoards()
        {
            var favs = Load("<folder name=\"A\">" + ThreadItem + "</folder>" + BoardItem);
            var existing = favs.GetFavThreads().Single();
            // dir A refers to entity 1 and to an id with no entity, which is dropped. dir B is
            // marked s="n", so it keeps only the contents it already had, which is none because B
            // is new. The board ids old, ld, com and net resolve, and missing is dropped.
            var group = XElement.Parse("<g><dir name=\"A\"><th id=\"1\" /><th id=\"missing\" /></dir><dir name=\"B\" s=\"n\"><th id=\"1\" /></dir>"
                + "<bd id=\"old\" /><bd id=\"ld\" /><bd id=\"com\" /><bd id=\"net\" /><bd id=\"missing\" /></g>");
            var entities = new Dictionary<string, Thread> { { "1", new Thread(existing.Uri.ToString(), "other") } };
            var boards = new Dictionary<string, Tuple<string, string>> {
                { "old", Tuple.Create("http://news.2ch.net/newsplus/", "x") },
                { "ld", Tuple.Create("http://jbbs.livedoor.jp/game/111/", "ld") },
                { "com", Tuple.Create("http://jbbs.shitaraba.com/game/222/", "com") },
                { "net", Tuple.Create("http://jbbs.shitaraba.net/game/333/", "net") } };

            favs.Merge(group, entities, boards);

            // The existing Thread object is kept as is, and the entity's title "other" is not
            // applied, so the saved name stays "スレ".
            Assert.Same(existing, favs.GetFavThreads().Single());
            favs.Save(new ObservableCollection<Thread>());
            var root = XDocument.Parse(folder.Read("favorites.dat")).Root;
            Assert.Equal(new[] { "A", "B" }, root.Elements("folder").Select(f => (string)f.Attribute("name")));
            Assert.Equal("スレ", (string)root.Element("folder").Element("item").Attribute("name"));
            Assert.Empty(root.Elements("folder").Last().Elements());
            // The board "old" matches the existing board item, so the item keeps its name "板"
            // rather than "x". The other three are new items named after their titles.
            Assert.Equal(new[] { "板", "ld", "com", "net" }, root.Elements("item").Select(i => (string)i.Attribute("name")));
            Assert.Equal(new[] { "news.2ch.net|newsplus", "jbbs.livedoor.jp/game|111", "jbbs.livedoor.jp/game|222", "jbbs.shitaraba.net/game|333" },
                root.Elements("item").Select(i => i.Attribute("host").Value + "|" + i.Attribute("bbs").Value));
        }
    }
}
