/*
 * Tests TabsGetter loading and saving the tab list from session.dat or last.dat.
 */
using System.Linq;
using BelmeTia;
using BelmeTia.Helpers;
using Xunit;

namespace LanleLio.Tests
{
    public class TabsGetterTests
    {
        const string Url = "http://news.2ch.net/test/read.cgi/newsplus/123/";

        readonly TestFolder folder = new TestFolder();

        [Fact]
        public void SessionTitlesUnescapeAndOtherLinesFollowTheTabs()
        {
            // The [window] line is not a tab. The first tab's "A&&B" unescapes to "A&B", and the
            // second tab has only four numbers, so its title is empty.
            folder.Write("session.dat", "[window]\n" + Url + "\t1\t2\t3\t4\t5\t6\tA&&B\n" + Url + "\t1\t2\t3\t4\n");
            var tabs = new TabsGetter();
            tabs.Load(folder.Dir);

            Assert.Equal(new[] { "A&B", "" }, tabs.GetTabThreads().Select(t => t.Title));
            tabs.Save(tabs.GetTabThreads().Take(1).ToList());
            // Save writes the kept tabs first with fixed numbers 10 10 830 590 1 1 and the title
            // escaped again, then the lines that were not tabs.
            Assert.Equal(Url + "\t10\t10\t830\t590\t1\t1\tA&&B\n[window]\n", folder.Read("session.dat"));
        }

        [Fact]
        public void LastDatTabsAreCgiLinesSavedAsBareUrls()
        {
            // In last.dat a tab is a bare url line, and the # header line is kept and written
            // after the tabs on save.
            folder.Write("last.dat", "# header\n" + Url + "\n");
            var tabs = new TabsGetter();
            tabs.Load(folder.Dir);

            Assert.True(tabs.IsLoaded);
            Assert.Equal(Url, tabs.GetTabThreads().Single().Uri.ToString());
            tabs.Save(new[] { new Thread("http://news.2ch.net/test/read.cgi/newsplus/456/", "t") });
            Assert.Equal("http://news.2ch.net/test/read.cgi/newsplus/456/\n# header\n", folder.Read("last.dat"));
        }

        [Fact]
        public void NoTabFileLeavesItUnloaded()
        {
            // Without session.dat or last.dat nothing loads, and IsLoaded stays false.
            var tabs = new TabsGetter();
            tabs.Load(folder.Dir);

            Assert.False(tabs.IsLoaded);
            Assert.Empty(tabs.GetTabThreads());
        }
    }
}
