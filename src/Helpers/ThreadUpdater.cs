/*
 * Downloads thread data over HTTP and stores it in each thread's local dat file, fetching each URI
 * at most once per run. loadFromInternet filters repeats through the static set that initUrls
 * empties, then hands off to _update. _update builds a conditional, optionally ranged request and
 * inspects the status, then either calls itself again with a changed mode or state, or writes the
 * body. Board dat is checked and then appended or rewritten as received, while threads flagged
 * IsMachi or IsLivedoor are parsed by saveMachiDat or saveShitarabaDat and merged into the
 * existing file. The end of _update stores the response's Last-Modified on the thread so the next
 * call can be conditional.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelmeTia.ViewModels;
using System.Net;
using System.IO;

namespace BelmeTia.Helpers {
    class ThreadUpdater {

        /// <summary>
        /// Shared by all instances. It holds each URI requested since the last initUrls call and is
        /// also the lock object that guards it.
        /// </summary>
        private static HashSet<Uri> loadedUrls = new HashSet<Uri>();

        /// <summary>
        /// After this, loadFromInternet will fetch every URI again.
        /// </summary>
        public static void initUrls() {
            loadedUrls.Clear();
        }

        /// <summary>
        /// A URI already fetched this run returns at once, even if that fetch failed. The sync
        /// merges threads in parallel tasks, so the shared set is locked.
        /// </summary>
        public void loadFromInternet(Thread thread, bool useKuma, bool isKumaMode = false)
        {
            lock (loadedUrls) {
                if (loadedUrls.Contains(thread.Uri)) {
                    return;
                }
                // The URI is marked inside the lock and before the fetch starts, so two tasks with
                // the same thread cannot both pass the check.
                loadedUrls.Add(thread.Uri);
            }
            _update(thread, useKuma, isKumaMode, true);
        }

        // 2ch bbspink kumachan livedoor machi
        private void _update(Thread thread, bool canUseKuma, bool isKumaMode, bool canRetry) {
            // Each recursive call below passes false for canRetry, and most of them only run when
            // it is true, which bounds the retries. isKumaMode switches the request to the cache
            // server URL.
            var url = isKumaMode ? thread.getKumaUrl() : thread.getDatUrl();
            var datFile = IdxManager.getDatFile(thread);
            Encoding encoding = thread.getEncoding();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // ConnectionLimit belongs to the ServicePoint shared by requests to the same host, so
            // this raises the parallel connection cap for that host, not just for this request.
            req.ServicePoint.ConnectionLimit = 30;
            req.AutomaticDecompression = DecompressionMethods.GZip;
            req.Method = "GET";
            // Redirects are not followed here, so the 302 check below can read the Location header
            // itself.
            if (thread.IsBBSPink | isKumaMode)
            {
                req.AllowAutoRedirect = false;
            }
            HttpWebResponse response;
            Stream stream;
            if (MainWindowVm.Current.UseProxy) {
                WebProxy proxy = new WebProxy(MainWindowVm.Current.ProxyHost, MainWindowVm.Current.ProxyPort);
                req.Proxy = proxy;
            }
            req.UserAgent = "Monazilla/1.00 (Drarovik Style Sync/1.00)";
            DateTime lm;
            // A conditional request is made only when a stored Last-Modified parses and a local
            // file exists; otherwise the whole dat is requested.
            if (thread.LastModified != null && DateTime.TryParse(thread.LastModified, out lm) && datFile != null && datFile.Exists)
            {
                req.IfModifiedSince = lm;
                if (!(thread.IsMachi || thread.IsLivedoor))
                {
                    // The range starts one byte before the local end, so the server resends the
                    // file's last byte; for a 1000-byte file this asks for byte 999 onward. That
                    // byte should be the local file's final newline, which the 206 branch checks.
                    req.AddRange((int)datFile.Length - 1);
                    // With no decompression set, the request does not ask for gzip, so the range
                    // counts bytes of the uncompressed file as the local copy holds it.
                    req.AutomaticDecompression = DecompressionMethods.None;
                }
            }

            // GetResponse throws on 304 and on 4xx and 5xx statuses; the response it carries is
            // taken so that the branches below can test those codes.
            try
            {
                response = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    // Failures that carry no HTTP response, such as connection errors, propagate
                    // to the caller.
                    throw;
                }
            }
            stream = response.GetResponseStream();

            if (thread.Is2ch)
            {
                // A redirect to a 404 page or a 203 status means the live dat is not served. The
                // thread is tried once on the cache server when that is allowed, and the method
                // returns either way.
                if ((response.StatusCode == HttpStatusCode.Found && response.GetResponseHeader("Location").Contains("404.html")) ||
                          response.StatusCode == HttpStatusCode.NonAuthoritativeInformation)
                {
                    response.Close();
                    if (canUseKuma && !isKumaMode && canRetry)
                    {// r203
                        System.Console.WriteLine("203 " + thread.Title);
                        _update(thread, canUseKuma, true, false);
                    }
                    return;
                }
                System.Console.WriteLine("B");
                // 416 means the server cannot serve the requested range. Clearing LastModified
                // makes the retry send neither If-Modified-Since nor Range, so it downloads the
                // whole file.
                if (!isKumaMode && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    response.Close();
                    thread.LastModified = null;
                    if (canRetry)
                    {
                        _update(thread, canUseKuma, false, false);
                    }
                    return;
                }
            }
            // Every other status, including the 304 sent when nothing changed, ends here without
            // touching the local file or LastModified.
            if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent)
            {
                System.Console.WriteLine("not ok " + thread.Title + ":" + response.StatusCode);
                stream.Close();
                return;
            }
            // datFile is used unguarded from here, so getDatFile must have returned a file for any
            // response that gets this far.
            if (!datFile.Exists)
            { // anyways create!
                datFile.Create().Close();
            }
            // The body is buffered because board dat is read several times: by the 206 check, the
            // first-line check, the error check in cache mode and the final copy.
            MemoryStream mem = new MemoryStream();
            stream.CopyTo(mem);
            stream.Close();
            // Read now and stored on the thread at the end. It is saved even when fetching for
            // machi or livedoor threads is turned off.
            var lastModified = response.GetResponseHeader("last-modified");
            if (thread.IsMachi)
            {
                if (MainWindowVm.Current.FetchMachi)
                {
                    System.Console.WriteLine("url  = " + url);
                    // Only a full 200 body is parsed and merged; these threads are never sent a
                    // Range header above.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        saveMachiDat(thread, datFile, mem);
                        mem.Close();
                    }
                }
            }
            else if (thread.IsLivedoor)
            {
                if (MainWindowVm.Current.FetchShitaraba)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        saveShitarabaDat(thread, datFile, mem);
                        mem.Close();
                    }
                }
            }
            else
            {
                bool isResumed = false;
                // A 206 body must begin with the resent last byte. ReadLine returns an empty first
                // line only when that byte is a newline, meaning the local file ended on a
                // complete line and the new data joins it cleanly.
                if (response.StatusCode == HttpStatusCode.PartialContent)
                {
                    mem.Seek(0, SeekOrigin.Begin);
                    StreamReader memR = new StreamReader(mem, encoding);
                    var first = memR.ReadLine();
                    if (first == "")
                    {
                        isResumed = true;
                    }
                    else
                    {
                        // Otherwise the local file and the server copy disagree at the join, so
                        // the thread is refetched whole in the same mode, without
                        // If-Modified-Since or Range.
                        response.Close();
                        mem.Close();
                        thread.LastModified = null;
                        _update(thread, canUseKuma, isKumaMode, false);
                        return;
                    }
                }
                // Skipping one byte drops the repeated newline so it is not written twice; for a
                // full 200 body reading starts at 0.
                mem.Seek(isResumed ? 1 : 0, SeekOrigin.Begin);
                bool isFirstLine = true;
                StreamReader r = new StreamReader(mem, encoding);
                while (!r.EndOfStream)
                {
                    var cur = r.ReadLine();
                    if (isFirstLine)
                    {
                        // Only the first line is checked. Without a "<>" separator it is not
                        // thread data, so the cache server is tried once where it may be used.
                        // The loop then reads to the end without further checks.
                        if (!cur.Contains("<>"))
                        {
                            Console.WriteLine("NON <>" + cur);
                            if (canRetry && canUseKuma)
                            {
                                thread.State = 3;
                                thread.LastModified = null;
                                _update(thread, canUseKuma, true, false);
                            }
                            return;
                        }
                        else
                        {
                            isFirstLine = false;
                        }
                    }
                }
                Stream output = null;
                // thread.CanAppend judges from the status whether the body continues the local
                // file; otherwise the file is truncated and rewritten from the body.
                if (thread.CanAppend(response.StatusCode))
                {
                    output = datFile.Open(FileMode.Append, FileAccess.Write);
                }
                else
                {
                    output = datFile.Open(FileMode.Create, FileAccess.Write);
                }
                if (output == null)
                {
                    System.Console.WriteLine("output is null");
                    return; // err?
                }
                // In cache mode, a first line that starts with ERROR and has no "<>" separator is
                // treated as an error reply and is not written.
                if (isKumaMode)
                {
                    mem.Seek(0, SeekOrigin.Begin);
                    StreamReader memR = new StreamReader(mem, encoding);
                    var first = memR.ReadLine();
                    Console.WriteLine("awef:" + first);
                    if (!string.IsNullOrEmpty(first))
                    {
                        if (first.StartsWith("ERROR") && !first.Contains("<>")) {
                            System.Console.WriteLine("WW");
                            mem.Close();
                            stream.Close();
                            output.Close();
                            return;
                        }
                    }
                }

                mem.Seek(isResumed ? 1 : 0, SeekOrigin.Begin);
                mem.CopyTo(output);
                mem.Close();
                output.Close();
                // LocalCount is recounted over the whole file after writing, one per line, so
                // appended and rewritten files are handled alike; a 120-line file gives 120.
                int count = 0;
                using (StreamReader reader = new StreamReader(datFile.OpenRead(), encoding)) {
                    while (!reader.EndOfStream) {
                        reader.ReadLine();
                        count++;
                    }
                }
                thread.LocalCount = count;
            }
            thread.LastModified = lastModified;
        }

        /// <summary>
        /// Sets list[index], first padding with defaultString so that index exists. With 3 items
        /// and index 5, items 3, 4 and 5 are added as defaults and item 5 is then set to str.
        /// Existing entries are overwritten, and a negative index, from a post number of 0 or less,
        /// is ignored.
        /// </summary>
        private static void Put(List<string> list, int index, string str, string defaultString) {
            if (index < 0) {
                return;
            }
            for (int i = list.Count; i <= index; i++) {
                list.Add(defaultString);
            }
            list[index] = str;
        }


        /// <summary>
        /// Merges machi HTML into the dat file. The existing file is loaded as lines, each post
        /// found in the response is rebuilt as a "&lt;&gt;"-separated line at index number minus
        /// one, gaps get a placeholder line, and the whole list is written back.
        /// </summary>
        private void saveMachiDat(Thread thread, FileInfo datFile, MemoryStream mem) {
            List<string> lines = new List<string>();
            if (datFile.Exists) {
                using (FileStream inputF = datFile.OpenRead()) {
                    using (StreamReader inputS = new StreamReader(inputF, Encoding.GetEncoding(932))) {
                        while (!inputS.EndOfStream) {
                            lines.Add(inputS.ReadLine());
                        }
                    }
                }
            }
            mem.Seek(0, SeekOrigin.Begin);
            StreamReader mR = new StreamReader(mem, thread.getEncoding());
            int latestNumber = 0;
            while (!mR.EndOfStream) {
                var cur = mR.ReadLine();
                if (cur != null && cur.StartsWith("<dt")) {
                    // Splitting on these markers puts the post number in split[1], the name block
                    // in split[2], the date in split[3] and the body in split[4]. Lines that yield
                    // fewer than five parts are skipped.
                    var split = cur.Split(new string[] { "<dt>", "名前：", "投稿日：", "<br><dd>" }, StringSplitOptions.None);
                    if (split.Length >= 5) {
                        int num = 0;
                        if (Int32.TryParse(split[1].Trim(), out num)) {
                            latestNumber = num;
                            var name = split[2];
                            var name2 = name.Trim();
                            // The visible name is whatever follows the first <b>; the closing-tag
                            // variants are stripped afterwards.
                            int i = name2.IndexOf("<b>");
                            if (i != -1) {
                                name2 = name2.Substring(i + 3);
                            }
                            name2 = name2.Replace("</B></a>", "").Replace("</b></font>", "").Replace("</b></a>", "").Replace("</B></font>", ""); // because may be subset
                            name2 = name2.Trim();
                            var mail = ""; // <a href="mailto:">▼・ω・▼</a>
                            // The mail field is the text between mailto: and the next double quote
                            // in the raw name block; it stays empty when there is no link.
                            var si = name.IndexOf("mailto:");
                            if (si != -1) {
                                var ei = si + "mailto:".Length;
                                var ee = name.IndexOf('\"', ei);
                                if (ee != -1) {
                                    mail = name.Substring(ei, ee - ei);
                                }
                            }
                            var date = split[3].Trim().Replace("<font size=1>", "").Replace("</font>", ""); // 2012/12/25(火) 02:56:13
                            var msg = split[4].TrimEnd();
                            if (msg.EndsWith("<br><br>")) {
                                msg = msg.Substring(0, msg.Length - ("<br><br>".Length));
                            }
                            // Body fields are stored with a leading space, so one is added when
                            // missing.
                            if (!msg.StartsWith(" ")) {
                                msg = " " + msg;
                            }
                            var elem = name2 + "<>" + mail + "<>" + date + "<>" + msg + "<>";
                            // This bound limits how far one post number can grow the list. With 10
                            // lines and a 3000-byte body the limit is 3010, so post 5000 (index
                            // 4999) is skipped.
                            if ((long)num - 1 <= lines.Count + mem.Length) {
                                Put(lines, num - 1, elem, "あぼーん<>あぼーん<>あぼーん<>あぼーん");
                            }
                        }
                    }
                }
            }
            mR.Close();

            // The file is rewritten whole in code page 932, whatever encoding the response was
            // read with.
            var output = datFile.Open(FileMode.Create, FileAccess.Write);
            if (output == null) {
                return;
            }

            using (StreamWriter w = new StreamWriter(output, Encoding.GetEncoding(932))) {
                foreach (var line in lines) {
                    w.WriteLine(line);
                }
            }

            output.Close();
            // latestNumber is the last post number parsed, not the highest, and LocalCount stays
            // unchanged when no post was parsed.
            if (latestNumber > 0) {
                thread.LocalCount = latestNumber;
            }
        }

        /// <summary>
        /// Same merge as saveMachiDat, but the response is already "&lt;&gt;"-separated, with one
        /// post per line and the post number in the first field.
        /// </summary>
        private void saveShitarabaDat(Thread thread, FileInfo datFile, MemoryStream mem) {
            List<string> lines = new List<string>();
            if (datFile.Exists) {
                using (FileStream inputF = datFile.OpenRead()) {
                    using (StreamReader inputS = new StreamReader(inputF, Encoding.GetEncoding(932))) {
                        while (!inputS.EndOfStream) {
                            lines.Add(inputS.ReadLine());
                        }
                    }
                }
            }
            mem.Seek(0, SeekOrigin.Begin);
            StreamReader mR = new StreamReader(mem, thread.getEncoding());
            int latestNumber = 0;
            while (!mR.EndOfStream) {
                var cur = mR.ReadLine();
                var sp = cur.Split(new string[] { "<>" }, StringSplitOptions.None); // 7要素
                int num = 0;
                if (sp.Length > 0 && Int32.TryParse(sp[0], out num)) {
                    latestNumber = num;
                }
                // Lines without a numeric first field leave num at 0 and are skipped; the same
                // size bound as in saveMachiDat applies.
                if (num != 0 && (long)num - 1 <= lines.Count + mem.Length) {
                    string elem = null;
                    // A seven-field line drops the number and keeps fields 1 to 5, appending "
                    // ID:" and field 6 to field 3 when field 6 is not empty; 5<>A<>B<>C<>D<>E<>xyz
                    // becomes A<>B<>C ID:xyz<>D<>E at index 4.
                    if (sp.Length == 7) {
                        var name = sp[3];
                        if (!string.IsNullOrEmpty(sp[6])) {
                            name = name + " ID:" + sp[6];
                        }
                        elem = sp[1] + "<>" + sp[2] + "<>" + name + "<>" + sp[4] + "<>" + sp[5];
                    }
                    else if (sp.Length > 0) {
                        // Any other field count stores just the number field as the line.
                        elem = sp[0];
                    }
                    else {
                        elem = cur;
                    }
                    Put(lines, num - 1, elem, "＜削除＞<>＜削除＞<>＜削除＞<>＜削除＞");
                }
            }
            mR.Close();

            var output = datFile.Open(FileMode.Create, FileAccess.Write);
            if (output == null) {
                return;
            }

            using (StreamWriter w = new StreamWriter(output, Encoding.GetEncoding(932))) {
                foreach (var line in lines) {
                    w.WriteLine(line);
                }
            }

            output.Close();
            if (latestNumber > 0) {
                thread.LocalCount = latestNumber;
            }
        }
    }
}
