/*
 * Models one thread on a board-based site together with its read state, which is synced between
 * devices. The URL constructor parses several host-specific URL layouts into Server, BoardId and
 * Id; the five-argument constructor builds the URL from those parts. toXML writes the read
 * position, the post count and the read-post list as one element, encrypted per URL through Crypt.
 * Merge reads such an element back, may download the dat file when the remote side is ahead, and
 * keeps dummy sync values while the local copy has fewer posts than the remote count. ImportFrom
 * carries the dummy state and flags over from another instance.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using BelmeTia.Helpers;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Security;
using System.Net;

namespace BelmeTia
{
    /// <summary>
    /// Serialized with short member names such as th, t, e and le; BoardId, Server, Id, Posts and
    /// Board carry no DataMember and are not part of the serialized form.
    /// </summary>
    [DataContract(Name = "th")]
    public class Thread : INotifyPropertyChanged
    {
        [DataMember(Name = "t")]
        private string _title;
        public Thread(String url)
            : this(url, null)
        {

        }

        /// <summary>
        /// Every other constructor chains here, directly or through the URL constructor, so Posts
        /// is never null after construction.
        /// </summary>
        public Thread()
        {
            Posts = new List<int>();
        }

        public Thread(String url, String title)
            : this()
        {
            Title = title;
            CurrentPosition = 0;
            LastReadPosition = 0;
            IsSyncEnabled = true;
            IsLogSyncEnabled = false;
            
            try {
                // An unparsable URL is replaced by a fixed placeholder URL, so Uri is never left
                // null by this constructor.
                this.Uri = new Uri(url);
            }
            catch (UriFormatException)
            {
                //再設定すれば大丈夫
                this.Uri = new Uri("http://unknown.2ch.net/test/read.cgi/board/1348453140/");
                BoardId = "board";
                Server = "unkown.2ch.net";
            }

            // Server starts as the bare host; the branches below append a path part for hosts
            // whose boards sit under a subdirectory.
            Server = Uri.Host;

            if (Uri.Host.Contains("livedoor.jp") || Uri.Host.Contains("jbbs.shitaraba.net"))
            {
                try
                {
                    // Layout host/bbs/read.cgi/category/board/thread/, with each segment ending in
                    // '/'. For example .../read.cgi/game/123/456/ gives Server host/game,
                    // ShitarabaCategory game, BoardId 123 and Id 456. If a segment is missing, the
                    // fields set before it are kept.
                    String category = Uri.Segments[3];
                    Server = Uri.Host + "/" + category.Substring(0, category.Length - 1);
                    BoardId = Uri.Segments[4].Substring(0, Uri.Segments[4].Length - 1);
                    ShitarabaCategory = category.Substring(0, category.Length - 1);
                    Id = Uri.Segments[5].Substring(0, Uri.Segments[5].Length - 1);
                }
                catch (IndexOutOfRangeException)
                {
                }
                catch (NullReferenceException)
                {
                }
            }
            else if (Uri.Host.Contains(".machi.to"))
            {
                try
                {
                    // Layout host/bbs/read.cgi/board/thread/; the trailing '/' of each segment is
                    // cut off.
                    String board = Uri.Segments[3];
                    BoardId = board.Substring(0, board.Length - 1);
                    board = Uri.Segments[4];
                    Id = board.Substring(0, board.Length - 1);
                }
                catch (IndexOutOfRangeException)
                {
                }
                catch (NullReferenceException)
                {
                }
            }
            else if(Uri.Segments.Length > 5 && Uri.Host.Contains(".2ch.") && Uri.Segments[2] == "kako/" && Uri.Segments[3].Length == 5)
            {
                // Archive layout, for example /board/kako/1234/12345/1234567890.dat: Segments[3]
                // is "1234/", which has length 5, so BoardId is "board" and Id is the file name
                // before its first dot, "1234567890".
                Server = Uri.Host;
                BoardId = Uri.Segments[1].TrimEnd('/');
                Id = Uri.Segments[5].Split('.')[0];
            }
            else if (Uri.Segments.Length > 4)
            {
                try
                {
                    // Segments before test/ become a server path and testIndex counts them,
                    // including the leading "/". For /sub/test/read.cgi/b/1/, Server gets /sub,
                    // testIndex is 2, BoardId is b and Id is 1. Without a test/ segment, the
                    // lookups run past the end and the exception is swallowed.
                    String serverPath = "";
                    int testIndex = 0;
                    foreach (String path in Uri.Segments)
                    {
                        if (path == "test/")
                        {
                            break;
                        }
                        testIndex++;
                        if (path == "/") continue;
                        serverPath += "/" + path.Substring(0, path.Length - 1);
                    }
                    Server += serverPath;
                    string boardId = Uri.Segments[testIndex + 2];
                    BoardId = boardId.Substring(0, boardId.Length - 1);
                    boardId = Uri.Segments[testIndex + 3];
                    Id = boardId.Substring(0, boardId.Length - 1);
                }
                catch (IndexOutOfRangeException)
                {
                }
                catch (NullReferenceException)
                {
                }
            }
            // Built from whatever parsing produced, so BoardId can be null for a URL that no
            // branch recognises.
            Board = new Board(BoardId, Server);
        }

        /// <summary>
        /// Builds a read URL from host, board id and dat name. For shitaraba, host carries
        /// host/category: "jbbs.shitaraba.net/game" splits into the host and the category "game".
        /// With no slash in host, both parts stay empty.
        /// </summary>
        public Thread(String name, String boardId, String boardName, String datname, String host)
            : this()
        {
            String url = "http://" + host + "/test/read.cgi/" + boardId + "/" + datname + "/";
            
            Board = new Board(boardId, host);
            Board.Name = boardName;
            
            if (host.Contains("livedoor.jp") || host.Contains("jbbs.shitaraba.net"))
            {
                var hostParts = host.Split('/');
                String hostName = "";
                String category = "";
                if (hostParts.Length > 1)
                {
                    hostName = hostParts[0];
                    category = hostParts[1];
                }
                ShitarabaCategory = category;
                url = "http://" + hostName + "/bbs/read.cgi/" + category + "/" + boardId + "/" + datname + "/";
            }
            else if (host.Contains("machi.to"))
            {
                url = "http://" + host + "/bbs/read.cgi/" + boardId + "/" + datname + "/";
            }
            try
            {
                Uri = new Uri(url);
            }
            catch(UriFormatException)
            {
                //再設定すれば大丈夫
                Uri = new Uri("http://unknown.2ch.net/test/read.cgi/" + boardId + "/" + datname + "/");
                host = "unkown.2ch.net";
            }
                // Server keeps the host/category form for shitaraba, the same form the URL
                // constructor produces, so getDatUrl gives the same result whichever constructor
                // was used.
                Title  = name;
                BoardId = boardId;
                Server = host;
                Id = datname;
        }

        /// <summary>
        /// These flags use substring matches on the host of Uri, so they describe the URL and not
        /// Server.
        /// </summary>
        public bool IsMachi
        {
            get
            {
                if (this.Uri.Host.Contains("machi.to"))
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsLivedoor
        {
            get
            {
                if (this.Uri.Host.Contains("livedoor.jp") || this.Uri.Host.Contains("jbbs.shitaraba.net"))
                {
                    return true;
                }
                return false;
            }
        }
        public bool Is2ch
        {
            get
            {
                if (this.Uri.Host.Contains("2ch.net")) return true;
                return false;
            }
        }

        public bool IsBBSPink
        {
            get
            {
                if (this.Uri != null && this.Uri.Host.Contains("bbspink.com"))
                {
                    return true;
                }
                return false;
            }
        }

        public String BoardId { get; set; }

        //スレッドの唯一IDを保持する。
        //2ch等のスレッド番号
        public String Id { get; set; }

        /// <summary>
        /// Set at the end of Merge to whether LocalCount exceeds LastReadPosition.
        /// </summary>
        public bool becomeUnreadByUpdate { get; set; }
        
        //server
        public String Server { get; set; }
        /// <summary>
        /// The only location field that is serialized; Equals and GetHashCode use it as the
        /// thread's identity.
        /// </summary>
        [DataMember]
        public Uri Uri { get; private set; }
        /// <summary>
        /// スレッドの同期機能を有効にするか調べます。
        /// </summary>
        [DataMember(Name="e")]
        private bool _isSyncEnabled = true;
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged, unlike
        /// IsLogSyncEnabled and IsLoading.
        /// </summary>
        public bool IsSyncEnabled
        {
            get
            {
                return _isSyncEnabled;
            }
            set
            {
                _isSyncEnabled = value;
                notifyPropertyChanged("IsSyncEnabled");
            }
        }

        void notifyPropertyChanged(string name) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public bool IsLogSyncEnabled
        {
            get
            {
                return _isLogSyncEnabled;
            }
            set
            {
                if (_isLogSyncEnabled != value)
                {
                    _isLogSyncEnabled = value;
                    notifyPropertyChanged("IsLogSyncEnabled");
                }
            }
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                if (_isLoading == value)
                    return;

                _isLoading = value;
                notifyPropertyChanged("IsLoading");
            }
        }


        //同期されるべきであるか（？）
        [DataMember(Name = "le")]
        private bool _isLogSyncEnabled ;

        public String Line
        {
            get;
            set;

        }

        /// <summary>
        /// 1-based post numbers received through sync; Merge records each one in AbnList with the
        /// value 8.
        /// </summary>
        public List<int> Posts
        {
            get;
            set;
        }

        public String Title
        {
            get { return _title; }
            set
            {
                _title = value;
            }
        }

        public Board Board { get; set; }

        /// <summary>
        /// スレ一個を転送するXML構造を定義します。
        /// </summary>
        /// <returns></returns>
        public string toXML(bool syncPosts)
        {
            // Each value is encrypted by Crypt with the URL as a second input, so the receiver
            // must decrypt the url attribute first. now is written 1-based as CurrentPosition + 1.
            // The position attributes are left out when LastReadPosition is -1 or fewer than 2
            // posts are held locally.
            string url = Uri.ToString();

            //このスレッドの現在の既読位置
            string ld_list = (LastReadPosition == -1 || LocalCount < 2) ? "" : 
                "read=\"" + Crypt.encRead(LastReadPosition, url) + 
                "\" now=\"" + Crypt.encNow(CurrentPosition + 1, url) + 
                "\" count=\"" + Crypt.encCount(LocalCount, url) + "\"";

            //ダミーなら上書きる
            if (UseDummySync) {
                // In dummy mode the remote values saved by Merge are sent, and not the local
                // positions, which Merge clamped to what has been downloaded.
                ld_list = (SyncLastReadPosition == -1) ? "" : 
                 "read=\"" + Crypt.encRead(SyncLastReadPosition, url) + 
                "\" now=\"" + Crypt.encNow(SyncCurrentPosition + 1, url) + 
                "\" count=\"" + Crypt.encCount(SyncCount, url) + "\"";;
            }


            string readPosts = "";
            // The read-post list is sent only when the caller asks for it and at least one post is
            // marked.
            if (syncPosts && Posts.Count > 0) {
                readPosts = "rl_post=\"" + SecurityElement.Escape(Crypt.encPosts(Posts, url)) + "\""; 
            }

            // exclude="true" marks threads with sync turned off. Empty slots leave extra spaces,
            // which XML attribute syntax allows.
            return String.Format("<thread url=\"{0}\" title=\"{1}\" {2} {3} {4} />",
                                    SecurityElement.Escape(Crypt.encUrl(url)),
                                    SecurityElement.Escape(Crypt.encTitle(Title, url)),
                                    ld_list,
                                    IsSyncEnabled == false ? "exclude=\"true\"" : "",
                                    readPosts
                                    );
        }

        /// <summary>
        /// Two threads are equal when their Uri values compare equal; Uri's == operator compares by
        /// value, so two separately parsed copies of the same URL match.
        /// </summary>
        public override bool Equals(object obj)
        {
            // obj が キャストできない場合、falseを返す　
            if (obj == null || this.GetType() != obj.GetType()) return false;

            var other = (Thread)obj;

            // インスタンス変数ごとの等値性を評価する処理
            return (other.Uri == this.Uri);
        }

        public override int GetHashCode()
        {
            return this.Uri.GetHashCode();
        }

        /// <param name="fetchDat">スレッドのDATを新規に取得します。この操作はインターネット接続が必要です。</param>
        public void Merge(XElement thread, bool fetchDat, bool canUseKuma, DirectoryInfo appDir, Action<String> action)
        {
            // Both url and s attributes must be present; url is decrypted first because it is the
            // second input to every other Crypt call.
            var url = Crypt.decUrl(thread.Attribute("url").Value);

            var s = thread.Attribute("s");

            System.Console.WriteLine("before localCount = {0}, read = {1}", LocalCount, LastReadPosition);

            // With s equal to "n", nothing from the element is applied and only
            // becomeUnreadByUpdate is recomputed. With "a", the local read-post list is kept and
            // added to; any other value replaces the list.
            if (s.Value != "n") 
            {
                var readPos = Crypt.decRead(attr(thread, "read", ""), url);
                var nowPos = Crypt.decNow(attr(thread, "now", ""), url);
                var count = Crypt.decCount(attr(thread, "count", ""), url);

                var readPosts = attr(thread, "rl_post", null);
                
                int i;
                //取得する事が成功していたら値を取得する
                var recordedReadPosition = int.TryParse(readPos, out i) ? i : 0;
                // now arrives 1-based (see toXML) and is shifted back, so "11" becomes 10; a value
                // that fails to parse becomes 0.
                var recordedNowPosition = int.TryParse(nowPos, out i) ? i - 1 : 0;
                var recordedCount = int.TryParse(count, out i) ? i : 0;

                //情報は常に正確とは限らないので現実のファイルを探そう
                if ((this.State != 3) &&
                    (LocalCount < recordedCount ||
                        (LocalCount < recordedReadPosition)) && fetchDat
                        && this.Uri != null && this.Uri.Host != null)
                {
                    // The download runs only when the remote count or read position is ahead of
                    // LocalCount, State is not 3, fetching is allowed and a host exists. The
                    // callback receives the title first.
                    if (action != null)
                    {
                        action(this.Title);
                    }
                    FetchDat(canUseKuma);
                }

                if (readPosts != null)
                {
                    var syncedPosts = Crypt.decPosts(readPosts, url);

                    //一時置き換える
                    if (s.Value != "a")
                    {
                        // Before the list is replaced, each old mark is cleared to 0 in AbnList.
                        foreach (int post in Posts)
                        {
                            this.setAbnValue(post, 0);
                        }
                        Posts.Clear();
                    }

                    // Posts below 1 or above the larger of the two counts are dropped; with
                    // LocalCount 50 and recordedCount 80, posts 1 to 80 are kept.
                    var maxPostNumber = Math.Max(LocalCount, recordedCount);
                    foreach (int post in syncedPosts)
                    {
                        if (post < 1 || post > maxPostNumber)
                        {
                            continue;
                        }
                        Posts.Add(post);
                        setAbnValue(post, 8);
                    }
                }

                //fetchDatに置いて
                //recordedCountに追いついていない
                if (LocalCount < recordedCount)
                {
                    //チャウね、ダミー追加じゃよ。うにゅ。
                    UseDummySync = true;
                    // The remote values are stored untouched for toXML, while the visible
                    // positions are clamped to the downloaded posts. With LocalCount 50, recorded
                    // count 80, read 70 and now 60, the Sync fields become 80, 70 and 60,
                    // LastReadPosition becomes 50 and CurrentPosition 49.
                    SyncCurrentPosition = recordedNowPosition;
                    SyncLastReadPosition = recordedReadPosition;
                    SyncCount = recordedCount;

                    if (LocalCount < recordedReadPosition)
                    {
                        LastReadPosition = LocalCount;
                    }
                    else
                    {
                        LastReadPosition = recordedReadPosition;
                    }

                    if (recordedNowPosition + 1 < LocalCount)
                    {
                        CurrentPosition = recordedNowPosition;
                    }
                    else
                    {
                        CurrentPosition = LocalCount - 1;
                    }
                }
                else
                {
                    // The local copy has caught up, so dummy mode ends and the remote positions
                    // are taken as they are.
                    UseDummySync = false;
                    CurrentPosition = recordedNowPosition;
                    LastReadPosition = recordedReadPosition;
                }

                // The second argument tells IdxManager whether the element carried a read-post
                // list.
                Helpers.IdxManager.Write(this, readPosts != null);
            }
            // Reached whether or not s was "n", so the unread flag below is always refreshed from
            // the current counts.
            System.Console.WriteLine("after localCount = {0}, read = {1}", LocalCount, LastReadPosition);
            //INDEXによってアップデートしたことを認める
            becomeUnreadByUpdate = LocalCount > LastReadPosition;
        }

        /// <summary>
        /// Pads AbnList with zeros up to postNum, then stores value at index postNum - 1; from an
        /// empty list, post 3 gives [0, 0, value]. Numbers below 1 are ignored.
        /// </summary>
        private void setAbnValue(int postNum, byte value)
        {
            if (postNum < 1) {
                return;
            }
            if (AbnList == null) {
                AbnList = new List<byte>();
            }
            if (AbnList.Count <= postNum - 1) {
                for (var i = AbnList.Count; i <= postNum - 1; ++i) {
                    AbnList.Add(0);
                }
            }
            AbnList[postNum - 1] = value;
        }

        /// <summary>
        /// Returns def when the attribute is absent, so Merge can tell a missing rl_post (null)
        /// from missing position attributes ("").
        /// </summary>
        private String attr(XElement el, String name, String def = "")
        {
            var attribute = el.Attribute(name);
            if (attribute != null)
            {
                return attribute.Value;
            }
            return def;
        }

        /// <summary>
        /// Any exception from ThreadUpdater is swallowed, and IsLoading is reset either way because
        /// the reset sits after the catch.
        /// </summary>
        public void FetchDat(bool useKuma)
        {
            IsLoading = true;

            try
            {
                ThreadUpdater updater = new ThreadUpdater();
                updater.loadFromInternet(this, useKuma, false);
            }
            catch (Exception)
            {
            }
            IsLoading = false;
        }

        /// <summary>
        /// Copies sync state from another instance of the same thread. If the other is in dummy
        /// mode and this copy already has at least its SyncCount posts, dummy mode ends and the
        /// read position only moves forward. Otherwise dummy mode is inherited, taking the larger
        /// value of each position. The two sync flags are copied in every case.
        /// </summary>
        public void ImportFrom(Thread thread)
        {
            //自分はダミースレッド振り分けてもらう
            if (thread.UseDummySync)
            {
                //ダミーの方が自分より発言数が多いかダミーだけ
                //何もしない
                if (LocalCount >= thread.SyncCount)
                {
                    //すでに読んでる
                    UseDummySync = false;
                    if (LastReadPosition < thread.SyncLastReadPosition)
                    {
                        LastReadPosition = thread.SyncLastReadPosition;
                    }
                    // The current position takes the synced one only while it still equals the
                    // other instance's CurrentPosition.
                    if (CurrentPosition == thread.CurrentPosition)
                    {
                        CurrentPosition = thread.SyncCurrentPosition;
                    }
                }
                else
                {
                    //ダミーを引き継ぐ
                    UseDummySync = true;
                    SyncCount = thread.SyncCount;

                    //これより前のは読んでいる
                    if (LastReadPosition > thread.SyncLastReadPosition)
                    {
                        // The larger read position wins: 30 locally against 20 in the other keeps
                        // 30.
                        SyncLastReadPosition = LastReadPosition;
                    }
                    else
                    {
                        SyncLastReadPosition = thread.SyncLastReadPosition;
                    }

                    //ここまで見ている
                    if (CurrentPosition > thread.SyncCurrentPosition)
                    {
                        SyncCurrentPosition = CurrentPosition;
                    }
                    else
                    {
                        SyncCurrentPosition = thread.SyncCurrentPosition;
                    }
                }
            }
            //普通のスレ
            IsSyncEnabled = thread.IsSyncEnabled;
            IsLogSyncEnabled = thread.IsLogSyncEnabled;
        }


        //dm
        [DataMember(Name="dm")]
        public bool UseDummySync { get; set; }
        //fc
        [DataMember(Name = "fc")]
        public int SyncCurrentPosition { get; set; }
        //fl
        [DataMember(Name = "fl")]
        public int SyncLastReadPosition { get; set; }

        /// <summary>
        /// The remote post count held during dummy mode; toXML sends it instead of LocalCount.
        /// </summary>
        [DataMember(Name = "sc")]
        public int SyncCount { get; set; }

        /// <summary>
        /// The number of posts held locally. Merge compares it with the remote count to decide
        /// whether to download and whether to use dummy mode, and getDatUrl asks for posts from
        /// LocalCount + 1 on.
        /// </summary>
        [DataMember(Name = "ap")]
        public int LocalCount { get; set; }

        //fw
        [DataMember(Name = "fw")]
        public int CurrentPosition { get; set; }
        
        /// <summary>
        /// -1 means no read position; toXML then leaves out all position attributes.
        /// </summary>
        [DataMember(Name = "lr")]
        public int LastReadPosition { get; set; }

        //lm
        [DataMember(Name = "lm")]
        public string LastModified { get; set; }

        /// <summary>
        /// datファイルへのパス
        /// </summary>
        public String Path { get; set; }
        /// <summary>
        /// idx
        /// </summary>
        public List<String> idxLines { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        internal string getDatUrl()
        {
            if (IsLivedoor)
            {
                // Shitaraba and machi URLs ask only for posts after LocalCount, so LocalCount 100
                // gives a range starting at 101-; other hosts get the whole .dat file.
                return "http://jbbs.shitaraba.net/bbs/rawmode.cgi/" + this.ShitarabaCategory + "/" + BoardId + "/" + Id + "/" + (LocalCount + 1) + "-";
            }
            else if(IsMachi)
            {
                return "http://" + Server + "/bbs/read.cgi/" + BoardId + "/" + Id + "/" + (LocalCount + 1) + "-";
            }

            return "http://" + Server + "/" + BoardId + "/dat/" + Id + ".dat";
        }

        internal string getKumaUrl()
        {
            // Builds an alternative download URL that passes BoardId and Id as query values on
            // Server.
            var s = "http://" + Server + "/test/offlaw2.so?shiro=kuma&bbs=" + BoardId + "&key=" + Id + "&sid=ERROR";
            System.Console.WriteLine(s);
            return s;
        }

        /// <summary>
        /// The double negative reduces to this: append unless the host is neither shitaraba nor
        /// machi and the status is 200 OK. Range-requesting hosts always append; for other hosts a
        /// 200 means no append, while other codes such as 206 do append.
        /// </summary>
        internal bool CanAppend(HttpStatusCode responseCode)
        {
            return !(!IsLivedoor && !IsMachi && responseCode == HttpStatusCode.OK);
        }

        /// <summary>
        /// Shitaraba text is decoded as EUC-JP; all other hosts use code page 932, which is
        /// Shift_JIS.
        /// </summary>
        internal Encoding getEncoding()
        {
            if (IsLivedoor)
            {
                return Encoding.GetEncoding("EUC-JP");
            }
            return Encoding.GetEncoding(932);
        }

        /// <summary>
        /// For machi and shitaraba, the post number is the text before the first '&lt;' of the last
        /// line, so "123&lt;&gt;name..." gives 123. In every other case, including when that text
        /// is not a number, the count passed in is returned.
        /// </summary>
        internal int getCount(int count, String lastLine)
        {
            if (IsMachi || IsLivedoor)
            {
                if (lastLine == null)
                {
                    return count;
                }

                String[] splitted = lastLine.Split('<');
                if (splitted.Length == 0)
                {
                    return count;
                }
            
                int result;
                if (Int32.TryParse(splitted[0], out result))
                {
                    return result;
                }
            }

            return count;
        }

        /// <summary>
        /// Merge skips downloading when this value is 3.
        /// </summary>
        public int State { get; set; }

		/// <summary>
		/// One byte per post, indexed by post number minus 1, grown on demand by setAbnValue; 8
		/// marks a synced read post.
		/// </summary>
		public List<byte> AbnList { get; set; }
        /// <summary>
        /// The category segment of a shitaraba URL, used by getDatUrl to build the range request.
        /// </summary>
        public string ShitarabaCategory { get; set; }
        public string LastFetch { get; set; }
    }
}
