/*
 * Tests the static Crypt state: setKey takes a level and a passphrase, each enc/dec pair
 * round-trips, and removeKey turns encryption off. The key is shared static state, so every test
 * sets it before use and removes it at the end.
 */
using System.Collections.Generic;
using BelmeTia.Helpers;
using Xunit;

namespace LanleLio.Tests
{
    public class CryptTests
    {
        const string Url = "http://news.2ch.net/test/read.cgi/newsplus/123/";

        /// <summary>
        /// Which of posts, title, url, folder and positions each level encrypts, and that each comes back.
        /// </summary>
        [Theory]
        [InlineData(1, new[] { true, false, false, false, false })]
        [InlineData(2, new[] { true, true, false, false, false })]
        [InlineData(3, new[] { true, true, true, false, false })]
        [InlineData(4, new[] { true, true, true, true, false })]
        [InlineData(5, new[] { true, true, true, true, true })]
        public void EachLevelEncryptsItsFieldsAndDecryptsThem(int level, bool[] encrypted)
        {
            // Levels are cumulative over posts, title, url, folder and positions. Level 1 encrypts
            // posts only, and level 5 adds the positions. A field counts as encrypted when its
            // output differs from the plain text.
            Crypt.setKey(level, "secret");
            var posts = Crypt.encPosts(new List<int> { 3, 5 }, Url);
            var title = Crypt.encTitle("タイトル", Url);
            var url = Crypt.encUrl(Url);
            var folder = Crypt.encFolder("フォルダ");
            var read = Crypt.encRead(7, Url);
            var now = Crypt.encNow(8, Url);
            var count = Crypt.encCount(9, Url);

            Assert.Equal(encrypted, new[] { posts != "3,5", title != "タイトル", url != Url, folder != "フォルダ", read != "7" });
            // now and count are encrypted exactly when read is, so the three positions go together
            // as one field.
            Assert.Equal(new[] { now != "8", count != "9" }, new[] { encrypted[4], encrypted[4] });
            // The url-keyed fields decrypt only with the same url that was given to their enc
            // call; encUrl and encFolder take no url.
            Assert.Equal(new[] { 3, 5 }, Crypt.decPosts(posts, Url));
            Assert.Equal(new[] { "タイトル", Url, "フォルダ", "7", "8", "9" }, new[] {
                Crypt.decTitle(title, Url), Crypt.decUrl(url), Crypt.decFolder(folder),
                Crypt.decRead(read, Url), Crypt.decNow(now, Url), Crypt.decCount(count, Url) });
            Crypt.removeKey();
        }

        [Fact]
        public void WithoutAKeyNothingIsEncrypted()
        {
            // An empty passphrase leaves output plain even at level 5.
            Crypt.setKey(5, "");
            Assert.Equal("タイトル", Crypt.encTitle("タイトル", Url));
            Assert.Equal("3,5", Crypt.encPosts(new List<int> { 3, 5 }, Url));

            Crypt.setKey(5, "secret");
            // Setting a key and then removing it also gives plain output.
            Crypt.removeKey();
            Assert.Equal(Url, Crypt.encUrl(Url));
            Assert.Equal("7", Crypt.encRead(7, Url));
        }

        [Fact]
        public void TextThatIsNotCipherTextComesBackAsItWas()
        {
            Crypt.setKey(5, "secret");

            // Text that is not base64 comes back unchanged instead of throwing.
            Assert.Equal("not base64!", Crypt.decTitle("not base64!", Url));
            // Well-formed base64 that does not decrypt under the key also comes back as it was.
            Assert.Equal("AAAAAAAAAAAAAAAAAAAAAA==", Crypt.decFolder("AAAAAAAAAAAAAAAAAAAAAA=="));
            // Post lists that are not numbers decrypt to an empty list.
            Assert.Empty(Crypt.decPosts("x,y", Url));
            Crypt.removeKey();
        }
    }
}
