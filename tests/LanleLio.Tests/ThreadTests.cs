/*
 * Tests how a thread URL or favourite entry becomes server, board and key, and how each host type
 * builds its URLs and counts posts. They also cover how read positions and read posts are written
 * to sync XML with toXML, and how saved state comes back through ImportFrom and Merge. Each test
 * builds its own Thread, often through the Read helper, and checks only public properties or the
 * parsed XML. Crypt.removeKey runs before every test, and the assembly turns off parallel runs, so
 * no two tests touch that state at once.
 */
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using BelmeTia;
using BelmeTia.Helpers;
using Xunit;

namespace LanleLio.Tests
{
    public class ThreadTests
    {
        public ThreadTests()
        {
            // xUnit builds a new instance for each test, so the key is cleared before every test;
            // the kuma URL test depends on this and expects sid=ERROR.
            Crypt.removeKey();
        }

        /// <summary>
        /// The jbbs case puts its category into the server ("jbbs.shitaraba.net/game") and shifts
        /// the board id to the next segment. A string that is not a URL still yields fixed
        /// placeholder values rather than throwing.
        /// </summary>
        [Theory]
        [InlineData("http://news.2ch.net/test/read.cgi/newsplus/1234567890/", "news.2ch.net", "newsplus", "1234567890")]
        [InlineData("http://example.com/sub/test/read.cgi/board/1234567890/", "example.com/sub", "board", "1234567890")]
        [InlineData("http://piza.2ch.net/tech/kako/1006/10061/1006122727.html", "piza.2ch.net", "tech", "1006122727")]
        [InlineData("http://hokkaido.machi.to/bbs/read.cgi/hokkaidou/1234567890/", "hokkaido.machi.to", "hokkaidou", "1234567890")]
        [InlineData("http://jbbs.shitaraba.net/bbs/read.cgi/game/12345/1234567890/", "jbbs.shitaraba.net/game", "12345", "1234567890")]
        [InlineData("not a url", "unknown.2ch.net", "board", "1348453140")]
        public void UrlIsSplitIntoServerBoardAndId(string url, string server, string boardId, string id)
        {
            var thread = new Thread(url);

            Assert.Equal(new[] { server, boardId, id }, new[] { thread.Server, thread.BoardId, thread.Id });
            // Board must agree with the thread: its Id is the board id and its Host is the full
            // server string, category included.
            Assert.Equal(new[] { boardId, server }, new[] { thread.Board.Id, thread.Board.Host });
        }

        [Fact]
        public void ArchiveUrlWithoutItsFileHasNoId()
        {
            // The kako folder has no .html file name, so there is nothing to take the key from.
            var thread = new Thread("http://piza.2ch.net/tech/kako/1006/10061/");

            Assert.Null(thread.Id);
        }

        /// <summary>
        /// With LocalCount 50, the range hosts ask only for new posts from 51 on, while 2ch fetches
        /// the whole .dat. A 200 reply can be appended only on range hosts, and a 206 on every
        /// host. getCount takes 12 from the leading number of a "&lt;&gt;" line on range hosts,
        /// while 2ch returns the 7 it was given.
        /// </summary>
        [Theory]
        [InlineData("news.2ch.net", "http://news.2ch.net/test/read.cgi/newsplus/123/", "http://news.2ch.net/newsplus/dat/123.dat", false, 7)]
        [InlineData("hokkaido.machi.to", "http://hokkaido.machi.to/bbs/read.cgi/newsplus/123/", "http://hokkaido.machi.to/bbs/read.cgi/newsplus/123/51-", true, 12)]
        [InlineData("jbbs.shitaraba.net/game", "http://jbbs.shitaraba.net/bbs/read.cgi/game/newsplus/123/", "http://jbbs.shitaraba.net/bbs/rawmode.cgi/game/newsplus/123/51-", true, 12)]
        public void FavouriteOfEachHostGivesItsUrlsAppendRuleAndCount(string host, string url, string datUrl, bool appendsWhole, int count)
        {
            // The arguments are title, board id, board name, key and host; a favourite built this
            // way must rebuild the same read.cgi URL that parsing would accept.
            var thread = new Thread("スレ", "newsplus", "板", "123", host);
            thread.LocalCount = 50;

            Assert.Equal(url, thread.Uri.ToString());
            Assert.Equal(host, thread.Server);
            Assert.Equal("板", thread.Board.Name);
            Assert.Equal(datUrl, thread.getDatUrl());
            Assert.Equal(appendsWhole, thread.CanAppend(HttpStatusCode.OK));
            Assert.True(thread.CanAppend(HttpStatusCode.PartialContent));
            Assert.Equal(count, thread.getCount(7, "12<>名前<>"));
        }

        [Fact]
        public void RangeHostsFallBackToTheGivenCount()
        {
            var machi = new Thread("http://hokkaido.machi.to/bbs/read.cgi/hokkaidou/123/");

            // A null line, or one not in the "number<>" form, gives no post number, so the count
            // passed in is returned unchanged.
            Assert.Equal(7, machi.getCount(7, null));
            Assert.Equal(7, machi.getCount(7, "<dt>12 名前"));
        }

        [Fact]
        public void KumaUrlAsksTheCacheForTheBoardAndKey()
        {
            var thread = new Thread("http://news.2ch.net/test/read.cgi/newsplus/123/");

            // Board and key are taken from the parsed URL; sid reads ERROR because the constructor
            // cleared the key.
            Assert.Equal("http://news.2ch.net/test/offlaw2.so?shiro=kuma&bbs=newsplus&key=123&sid=ERROR", thread.getKumaUrl());
        }

        [Fact]
        public void LivedoorFavouriteWithoutCategoryFallsBackToPlaceholder()
        {
            // A jbbs host with no "/category" part cannot form a jbbs URL, so the favourite falls
            // back to placeholders and keeps only its board id and key.
            var thread = new Thread("スレ", "12345", "板", "123", "jbbs.shitaraba.net");

            Assert.Equal("http://unknown.2ch.net/test/read.cgi/12345/123/", thread.Uri.ToString());
            Assert.Equal("unkown.2ch.net", thread.Server);
        }

        static XElement Xml(Thread thread, bool syncPosts = false)
        {
            // Parsing the output also proves that toXML escapes it, since the "a&b" title would
            // otherwise make XElement.Parse throw.
            return XElement.Parse(thread.toXML(syncPosts));
        }

        static Thread Read(int count, int current, int read)
        {
            return new Thread("http://news.2ch.net/test/read.cgi/newsplus/123/", "a&b") { LocalCount = count, CurrentPosition = current, LastReadPosition = read };
        }

        [Fact]
        public void ToXmlSendsPositionsOnlyWithTwoPostsAndAReadMark()
        {
            var xml = Xml(Read(100, 80, 90));
            // The now attribute is one-based: CurrentPosition 80 is sent as "81", while read and
            // count go out as stored.
            Assert.Equal(new[] { "90", "81", "100", "a&b" }, new[] { "read", "now", "count", "title" }.Select(a => (string)xml.Attribute(a)));

            // A count of 1 drops the positions even with a read mark set, and a read mark of -1
            // drops them even with 100 posts.
            Assert.Null(Xml(Read(1, 0, 1)).Attribute("read"));
            Assert.Null(Xml(Read(100, 80, -1)).Attribute("count"));
        }

        [Fact]
        public void ToXmlSendsTheDummyValuesInstead()
        {
            var thread = Read(10, 5, 5);
            thread.UseDummySync = true;
            thread.SyncCount = 100;
            thread.SyncCurrentPosition = 79;
            thread.SyncLastReadPosition = 90;
            var xml = Xml(thread);
            // With the dummy on, the Sync values replace the thread's own 10, 5 and 5, and now
            // still gets +1 (79 becomes "80").
            Assert.Equal(new[] { "90", "80", "100" }, new[] { "read", "now", "count" }.Select(a => (string)xml.Attribute(a)));

            thread.SyncLastReadPosition = -1;
            Assert.Null(Xml(thread).Attribute("read"));
        }

        [Fact]
        public void ToXmlMarksExcludedThreadsAndSendsReadPostsOnlyWhenAsked()
        {
            var thread = Read(100, 80, 90);
            thread.IsSyncEnabled = false;
            thread.Posts.AddRange(new[] { 3, 5 });

            Assert.Equal("true", (string)Xml(thread).Attribute("exclude"));
            Assert.Null(Xml(thread).Attribute("rl_post"));
            // Read posts are joined with commas, and only when syncPosts is true and the list is
            // not empty.
            Assert.Equal("3,5", (string)Xml(thread, true).Attribute("rl_post"));
            Assert.Null(Xml(Read(100, 80, 90), true).Attribute("rl_post"));
        }

        [Fact]
        public void ImportFromDropsTheDummyWhenTheLogHasCaughtUp()
        {
            var thread = Read(100, 10, 50);
            var saved = Read(0, 10, 0);
            saved.UseDummySync = true;
            saved.SyncCount = 90;
            saved.SyncLastReadPosition = 80;
            saved.SyncCurrentPosition = 85;
            saved.IsSyncEnabled = false;
            saved.IsLogSyncEnabled = true;

            // The saved dummy count of 90 is at or below the 100 posts held locally, so the dummy
            // is dropped. Its read 80 and current 85 become the real positions, and the two sync
            // flags are copied.
            thread.ImportFrom(saved);

            Assert.False(thread.UseDummySync);
            Assert.Equal(new[] { 80, 85 }, new[] { thread.LastReadPosition, thread.CurrentPosition });
            Assert.False(thread.IsSyncEnabled);
            Assert.True(thread.IsLogSyncEnabled);
        }

        [Fact]
        public void ImportFromCarriesTheDummyWithTheFurtherPositions()
        {
            var thread = Read(50, 45, 40);
            var saved = Read(0, 0, 0);
            saved.UseDummySync = true;
            saved.SyncCount = 90;
            saved.SyncLastReadPosition = 30;
            saved.SyncCurrentPosition = 85;

            // Here the 50 local posts are below the dummy's 90, so the dummy stays. Its read mark
            // takes the larger of 30 and the thread's 40, and the real positions are left as they
            // were.
            thread.ImportFrom(saved);

            Assert.True(thread.UseDummySync);
            Assert.Equal(new[] { 90, 40, 85 }, new[] { thread.SyncCount, thread.SyncLastReadPosition, thread.SyncCurrentPosition });
            Assert.Equal(new[] { 40, 45 }, new[] { thread.LastReadPosition, thread.CurrentPosition });
        }

        [Fact]
        public void MergeOfAnUnchangedThreadOnlyMarksItUnread()
        {
            var thread = Read(100, 80, 90);

            // The remote read 100, now 100 and count 120 all pass the local state, yet nothing
            // local is overwritten; only the unread flag is set.
            thread.Merge(XElement.Parse("<th url=\"x\" s=\"n\" read=\"100\" now=\"100\" count=\"120\" />"), true, false, null, null);

            Assert.Equal(new[] { 100, 80, 90 }, new[] { thread.LocalCount, thread.CurrentPosition, thread.LastReadPosition });
            Assert.True(thread.becomeUnreadByUpdate);
        }

        [Fact]
        public void MergeOfReadPostsReplacesTheOldOnes()
        {
            var thread = Read(10, 5, 5);
            thread.Posts.AddRange(new[] { 2, 3 });

            // The merge ends in IdxManager.Write, which needs WPF's App: under Mono it throws there,
            // after the posts are merged.
            try
            {
                thread.Merge(XElement.Parse("<th url=\"x\" s=\"u\" read=\"5\" now=\"6\" count=\"10\" rl_post=\"3,4\" />"), false, false, null, null);
            }
            catch (Exception) { }

            Assert.Equal(new[] { 3, 4 }, thread.Posts);
            // AbnList is indexed by post number minus one, so posts 3 and 4 mark entries 2 and 3.
            // The old post 2 leaves entry 1 clear, which shows the remote list replaced the old
            // one.
            Assert.Equal(new byte[] { 0, 0, 8, 8 }, thread.AbnList);
        }
    }
}
