/*
 * Runs the program's jobs end to end on a small browser folder. The files are a board list, a
 * session.dat with one tab, a favorites.dat with one thread in a folder and one board, and an idx
 * and abn for the tab. Load reads these files the way the main view model does. The tests then
 * build a sync request, merge a sync answer and save it back, and round-trip a settings secret.
 * The Crypt key and the IdxManager folder are static, so each test sets them itself. xUnit builds
 * a new instance for each test, so the fields and the TestFolder start fresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BelmeTia;
using BelmeTia.Helpers;
using Xunit;

namespace LanleLio.Tests
{
    /// <summary>
    /// The program's jobs, through its own classes joined as MainWindowVm joins them.
    /// </summary>
    public class JobTests
    {
        const string TabUrl = "http://news.2ch.net/test/read.cgi/newsplus/1111111111/";
        const string FavUrl = "http://news.2ch.net/test/read.cgi/newsplus/2222222222/";
        const string NewUrl = "http://news.2ch.net/test/read.cgi/newsplus/3333333333/";

        readonly TestFolder folder = new TestFolder();
        readonly TabsGetter tabs = new TabsGetter();
        readonly FavsGetter favs = new FavsGetter();
        readonly List<Thread> tabThreads = new List<Thread>();
        readonly List<Thread> favThreads = new List<Thread>();
        BoardListReader boards;

        /// <summary>
        /// Writes a small Drarovik Style folder and reads it as MainWindowVm.parseThreadsInfo does.
        /// </summary>
        void Load()
        {
            // Clears any Crypt key left in static state by another test.
            Crypt.removeKey();
            folder.Write("drarovik2ch.brd", "ニュース\t0\n\tnews.2ch.net\tnewsplus\tニュース速報+\n");
            // A session line is the url, six numbers and the title. This title is later replaced
            // by the one in the idx.
            folder.Write("session.dat", TabUrl + "\t10\t10\t830\t590\t1\t1\tタブのスレ\n");
            folder.Write("favorites.dat", "<favorite><folder name=\"フォルダ\" expanded=\"true\">"
                + "<item name=\"お気に入りのスレ\" board=\"ニュース速報+\" bbs=\"newsplus\" host=\"news.2ch.net\" datname=\"2222222222\" />"
                + "</folder><item name=\"ニュース速報+\" board=\"ニュース速報+\" bbs=\"newsplus\" host=\"news.2ch.net\" /></favorite>");
            var idx = folder.Write("Logs/2ch/ニュース/ニュース速報+/1111111111.idx",
                "タブのスレ(idx)\nSat, 01 Jan 2022 00:00:00 GMT\n100\n80\n\nhttp://news.2ch.net/newsplus\n0\n10\n\n\n0\n2022/01/01\n0\n");
            // Nonzero bytes at indexes 1 and 3 mark posts 2 and 4.
            File.WriteAllBytes(Path.ChangeExtension(idx, ".abn"), new byte[] { 0, 8, 0, 8 });

            // The log folder and the board list must be ready before the loop below, because each
            // thread takes its Board by BoardId and then needs it to find its idx.
            IdxManager.setLogBaseFolder(folder.Dir);
            boards = new BoardListReader(folder.Dir.GetFiles("drarovik2ch.brd").First());
            tabs.Load(folder.Dir);
            foreach (var t in tabs.GetTabThreads())
            {
                tabThreads.Add(t);
                t.Board = boards.GetBoardById(t.BoardId);
                IdxManager.applyIdxInfo(t);
            }
            favs.LoadList(folder.Dir);
            // The reader is attached after LoadList, matching the order that Load in the
            // favourites tests uses.
            favs.BoardListReader = boards;
            foreach (var t in favs.GetFavThreads())
            {
                favThreads.Add(t);
                t.Board = boards.GetBoardById(t.BoardId);
                IdxManager.applyIdxInfo(t);
            }
        }

        [Fact]
        public void LoadingReadsTabsFavouritesAndTheirLogs()
        {
            Load();

            var tab = Assert.Single(tabThreads);
            Assert.Equal(TabUrl, tab.Uri.ToString());
            Assert.Equal("タブのスレ(idx)", tab.Title);
            Assert.Equal("ニュース", tab.Board.Category.Name);
            Assert.Equal(100, tab.LocalCount);
            Assert.Equal(80, tab.CurrentPosition);
            Assert.Equal(90, tab.LastReadPosition);
            Assert.Equal("Sat, 01 Jan 2022 00:00:00 GMT", tab.LastModified);
            Assert.Equal("2022/01/01", tab.LastFetch);
            Assert.Equal(new[] { 2, 4 }, tab.Posts);

            var fav = Assert.Single(favThreads);
            Assert.Equal(FavUrl, fav.Uri.ToString());
            Assert.Equal("お気に入りのスレ", fav.Title);
            Assert.Same(boards.GetBoardById("newsplus"), fav.Board);
            // The favourite has no idx, so its counts stay at zero and its title stays the one
            // from favorites.dat.
            Assert.Equal(0, fav.LocalCount);
        }

        [Fact]
        public void SyncRequestHoldsTabsFoldersThreadsAndBoardsEncryptedByLevel()
        {
            Load();
            // Level 4 encrypts posts, title, url and folder but not the positions. That is why
            // read, now and count are compared as plain text below.
            Crypt.setKey(4, "secret");

            // The request is assembled by hand: the tabs go in the "open" group through toXML, and
            // the favourites go in the "favorite" group through createRequestXML.
            var sb = new StringBuilder("<sync2ch_request><thread_group category=\"open\">");
            var allThreads = new Dictionary<string, Thread>();
            foreach (var t in tabThreads)
            {
                allThreads[t.Uri.ToString()] = t;
                sb.AppendLine(t.toXML(true));
            }
            sb.Append("</thread_group><thread_group category=\"favorite\">");
            favs.createRequestXML(sb, allThreads, true);
            sb.Append("</thread_group></sync2ch_request>");
            var groups = XDocument.Parse(sb.ToString()).Root.Elements().ToList();

            var tab = groups[0].Element("thread");
            Assert.NotEqual(TabUrl, (string)tab.Attribute("url"));
            Assert.Equal(TabUrl, Crypt.decUrl((string)tab.Attribute("url")));
            Assert.Equal("タブのスレ(idx)", Crypt.decTitle((string)tab.Attribute("title"), TabUrl));
            // now is sent as 81 although CurrentPosition is 80, so the request's position is one
            // higher than the stored one.
            Assert.Equal(new[] { "90", "81", "100" }, new[] { "read", "now", "count" }.Select(a => (string)tab.Attribute(a)));
            Assert.Equal(new[] { 2, 4 }, Crypt.decPosts((string)tab.Attribute("rl_post"), TabUrl));

            var dir = groups[1].Element("dir");
            Assert.Equal("フォルダ", Crypt.decFolder((string)dir.Attribute("name")));
            Assert.Equal(FavUrl, Crypt.decUrl((string)dir.Element("thread").Attribute("url")));
            Assert.Equal("http://news.2ch.net/newsplus/", Crypt.decUrl((string)groups[1].Element("bd").Attribute("url")));
            // createRequestXML also adds the favourite threads to the dictionary it is given, next
            // to the tab already there.
            Assert.Equal(new[] { TabUrl, FavUrl }, allThreads.Keys.OrderBy(k => k));
            Crypt.removeKey();
        }

        [Fact]
        public void SyncAnswerIsWrittenBackToTheBrowserFiles()
        {
            Load();
            // The answer keeps the existing folder with entity 1, adds a folder holding the new
            // thread as entity 2, and lists board 3.
            var group = XElement.Parse("<thread_group category=\"favorite\"><dir name=\"フォルダ\"><th id=\"1\" /></dir>"
                + "<dir name=\"新しいフォルダ\"><th id=\"2\" /></dir><bd id=\"3\" /></thread_group>");
            var added = new Thread(NewUrl, "新しいスレ");
            added.Board = boards.GetBoardById(added.BoardId);
            var entities = new Dictionary<string, Thread> { { "1", favThreads[0] }, { "2", added } };
            var boardEntities = new Dictionary<string, Tuple<string, string>> { { "3", Tuple.Create("http://news.2ch.net/newsplus/", "ニュース速報+") } };

            favs.Merge(group, entities, boardEntities);
            var request = new StringBuilder();
            // With no key set, the new folder appears in the request under its plain name.
            favs.createRequestXML(request, new Dictionary<string, Thread>(), false);
            Assert.Contains("<dir name=\"新しいフォルダ\">", request.ToString());
            // The second answer marks the new folder s="n" with no children, and its thread is
            // still there afterwards. An unchanged folder keeps its contents.
            favs.Merge(XElement.Parse("<thread_group><dir name=\"フォルダ\"><th id=\"1\" /></dir><dir name=\"新しいフォルダ\" s=\"n\" /><bd id=\"3\" /></thread_group>"),
                entities, boardEntities);
            Assert.Equal(new[] { FavUrl, NewUrl }, favs.GetFavThreads().Select(t => t.Uri.ToString()));
            // Tabs are saved in the order given, so the new thread becomes the first tab.
            tabs.Save(new[] { added, tabThreads[0] });
            favs.Save(new ObservableCollection<Thread>(favs.GetFavThreads()));

            var tabsBack = new TabsGetter();
            tabsBack.Load(folder.Dir);
            Assert.Equal(new[] { NewUrl, TabUrl }, tabsBack.GetTabThreads().Select(t => t.Uri.ToString()));
            Assert.Equal("新しいスレ", tabsBack.GetTabThreads().First().Title);
            var favsBack = new FavsGetter();
            favsBack.LoadList(folder.Dir);
            Assert.Equal(new[] { FavUrl, NewUrl }, favsBack.GetFavThreads().Select(t => t.Uri.ToString()));
            var item = XDocument.Parse(folder.Read("favorites.dat")).Descendants("folder").Last().Element("item");
            Assert.Equal("新しいフォルダ", (string)item.Parent.Attribute("name"));
            // The saved item takes its category, board, host and bbs from the thread's Board, and
            // its datname from the url.
            Assert.Equal(new[] { "新しいスレ", "ニュース", "ニュース速報+", "news.2ch.net", "newsplus", "3333333333" },
                new[] { "name", "category", "board", "host", "bbs", "datname" }.Select(a => (string)item.Attribute(a)));
        }

        [Fact]
        public void SettingsSecretsComeBackFromTheirCipherText()
        {
            // EncryptString and DecryptString round-trip a secret under a passphrase, and the
            // cipher text differs from the plain text.
            var cipher = SaveData.EncryptString("ユーザー:pass", "key");

            Assert.NotEqual("ユーザー:pass", cipher);
            Assert.Equal("ユーザー:pass", SaveData.DecryptString(cipher, "key"));
        }
    }
}
