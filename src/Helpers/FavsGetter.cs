/*
 * Loads favorites.dat into a tree of folder, board and thread items, each tied to its XElement in
 * one XDocument. The tree can be written out as request XML using dir/bd/th elements, rebuilt from
 * a returned thread group, and saved back to disk. LoadList must run first, because
 * createRequestXML, Merge and Save use the root item, document and directory it sets.
 * BoardListReader must be assigned before Merge meets a thread it does not already hold. Merge
 * rebuilds the document by detaching and re-adding the same XElements, and the flat thread list is
 * refilled both on load and on merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Security;

namespace BelmeTia.Helpers
{
    abstract class Item
    {
        /// <summary>
        /// The element in the loaded document that this item stands for; Merge re-adds this same
        /// object when it rebuilds the file.
        /// </summary>
        public XElement xElement { get; set; }

        public Item(XElement el)
        {
            xElement = el;
        }

        /// <summary>
        /// Appends this item's request form to sb; thread items also register their threads in
        /// allThreads, keyed by URI string.
        /// </summary>
        public abstract void setXML(StringBuilder sb, Dictionary<string /*datID*/, Thread> allThreads, bool syncPosts);
    }

    class DirItem : Item
    {
        public List<Item> Childs { get; private set; }

        public string Name { get; set; }

        public DirItem(XElement el)
            : base(el)
        {
            Childs = new List<Item>();
        }

        /// <summary>
        /// Children are written recursively inside the dir element, so the output nests the same
        /// way as the folder tree. The folder name is encrypted according to the current level and
        /// then XML-escaped.
        /// </summary>
        public override void setXML(StringBuilder sb, Dictionary<string /*datID*/, Thread> allThreads, bool syncPosts)
        {
            /*
  <dir name="A">
    <th id=""/>
    <dir name="B">
      <th id=""/>
    </dir>
  </dir>
             */
            sb.AppendLine(string.Format("<dir name=\"{0}\">", SecurityElement.Escape(Crypt.encFolder(Name))));

            foreach (var child in Childs)
            {
                child.setXML(sb, allThreads, syncPosts);
            }

            sb.AppendLine("</dir>");
        }
    }

    class ThreadItem : Item {

        public ThreadItem(XElement el)
            : base(el)
        {
           
        }

        public Thread Thread { get; set; }

        public override void setXML(StringBuilder sb, Dictionary<string /*datID*/, Thread> allThreads, bool syncPosts)
        {
            var thread = Thread;
            // Only the first thread seen for a URI is registered, so a thread saved in several
            // folders appears once in allThreads but is written at each of its places.
            if (!allThreads.ContainsKey(thread.Uri.ToString()))
            {
                allThreads[thread.Uri.ToString()] = thread;
            }
            sb.AppendLine(thread.toXML(syncPosts));
        }
    }

    class BoardItem : Item {

        public BoardItem(XElement el)
            : base(el)
        {
           
        }

        public override void setXML(StringBuilder sb, Dictionary<string /*datID*/, Thread> allThreads, bool syncPosts)
        {
            // Uses Append rather than AppendLine, so no line break follows a board entry.
            sb.Append(string.Format("<bd url=\"{0}\" title=\"{1}\" />",
                SecurityElement.Escape(Crypt.encUrl(this.Url)),
                SecurityElement.Escape(Crypt.encTitle(this.Name, this.Url))));
        }

        public string Name { get; set; }

        public string Url { get; set; }
    }

    class FavsGetter
    {
        DirectoryInfo _appDir = null;
        XDocument _xdoc = null; /// favorites.dat
        DirItem _rootDirItem = null;
        List<Thread> _threads = new List<Thread>();
        /// <summary>
        /// Filled only while loading; maps each loaded thread to the item that wraps it.
        /// </summary>
        Dictionary<Thread, Item> _elementMap = new Dictionary<Thread, Item>();

        public BoardListReader BoardListReader { get; set; }

        public IEnumerable<Thread> GetFavThreads()
        {
            return _threads;
        }

        public bool IsLoaded
        {
            // A successful parse in LoadList sets both fields; a missing file or a failed parse
            // leaves them null.
            get { return _xdoc != null && _rootDirItem != null; }
        }


        internal void createRequestXML(StringBuilder sb, Dictionary<string, Thread> allThreads, bool SyncPosts)
        {
            // The root itself is not written, only its children, so the request has no wrapper
            // element for it.
            foreach (var child in _rootDirItem.Childs)
            {
                child.setXML(sb, allThreads, SyncPosts);
            }
        }

        public void LoadList(DirectoryInfo mainDir)
        {
            // The directory is stored before the file check, so Save later targets it even when no
            // file was found.
            _appDir = mainDir;

            var file = mainDir.GetFiles("favorites.dat").FirstOrDefault();

            if (file == null)
            {
                return;
            }

            try
            {
                // The file is read as Shift_JIS, escaped and given an XML declaration before
                // parsing. Any exception, including a parse error, is swallowed.
                using (var sr = new StreamReader(file.FullName, Encoding.GetEncoding("shift_jis")))
                {
                    string sf = escapeNoXML(sr.ReadToEnd());

                    _xdoc = XDocument.Parse("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + sf);

                    _rootDirItem = new DirItem(_xdoc.Root);

                    // Top-level children start with the path "/"; elements other than folder or
                    // item are skipped.
                    foreach (var el in _rootDirItem.xElement.Elements())
                    {
                        var createdItem = loadFoldersRecurse(el, "/");

                        if (createdItem != null)
                        {
                            _rootDirItem.Childs.Add(createdItem);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces &lt; and &gt; inside double-quoted text with entities, so attribute values that
        /// contain them can be parsed. It scans from the end, so each replacement only shifts
        /// characters already visited, and it toggles the quote state at every double quote. For
        /// example, name="a&lt;b" becomes name="a&amp;lt;b"; characters outside quotes are left
        /// alone.
        /// </summary>
        private string escapeNoXML(string sf)
        {
            bool inDoubleQuote = false;

            for (int i = sf.Length - 1; i >= 0; i--)
            {
                char c = sf[i];

                if (inDoubleQuote)
                {
                    if (c == '"')
                    {
                        inDoubleQuote = false;
                    }
                    else if (c == '<')
                    {
                        sf = sf.Substring(0, i) + "&lt;" + sf.Substring(i + 1);
                    }
                    else if (c == '>')
                    {
                        sf = sf.Substring(0, i) + "&gt;" + sf.Substring(i + 1);
                    }
                }
                else
                {
                    if (c == '"')
                    {
                        inDoubleQuote = true;
                    }
                }
            }

            return sf;
        }

        Item loadFoldersRecurse(XElement element, string path)
        {
            // A folder becomes a DirItem whose children get the path extended by its name, so a
            // thread in folder B inside folder A gets the path "/A/B/".
            if (element.Name == "folder")
            {
                var dirItem = new DirItem(element);

                var name = dirItem.Name = Utils.attr(element, "name");

                foreach (var el in element.Elements())
                {
                    var createdItem = loadFoldersRecurse(el, path + name + "/");

                    if (createdItem != null)
                    {
                        dirItem.Childs.Add(createdItem);
                    }
                }

                return dirItem;
            }
            else if (element.Name == "item")
            {
                var name = Utils.attr(element, "name");
                var boardName = Utils.attr(element, "board");
                var boardId = Utils.attr(element, "bbs");
                var datName = Utils.attr(element, "datname");
                var host = Utils.attr(element, "host");

                if (string.IsNullOrEmpty(datName))
                {
                    var boardItem = new BoardItem(element);

                    boardItem.Name = name;
                    boardItem.Url = "http://" + host + "/" + boardId + "/";

                    return boardItem;
                }

                var threadItem = new ThreadItem(element);

                var thread = new Thread(name, boardId, boardName, datName, host);

                thread.Path = path;

                threadItem.Thread = thread;
                // Every loaded thread goes into the flat list and the map as well as into its
                // place in the tree.
                _threads.Add(thread);
                _elementMap[thread] = threadItem;

                return threadItem;
            }

            return null;
        }

        internal void Save(ObservableCollection<Thread> FavThreads)
        {
            // Overwrites favorites.dat in the directory given to LoadList; FileMode.Truncate
            // requires the file to exist already.
            var f = new FileInfo(_appDir.FullName + "\\favorites.dat");

            string xStr = _xdoc.ToString();
            // XDocument.ToString leaves out the declaration added on load; these replacements turn
            // the entities back into raw angle brackets, the form the file had when it was read.
            xStr = xStr.Replace("&lt;", "<").Replace("&gt;", ">");

            using (TextWriter tw = new StreamWriter(f.Open(FileMode.Truncate, FileAccess.Write), Encoding.GetEncoding("shift_jis")))
            {
                tw.Write(xStr);
            }
        }

        internal void Merge(XElement threadGroup, Dictionary<string, Thread> entities, Dictionary<string, Tuple<string, string>> boardEntities)
        {
            // The flat list is cleared first and then refilled by mergeRecurse with every thread
            // kept in the merged tree.
            _threads.Clear();
            mergeRecurse(threadGroup, _rootDirItem, entities, boardEntities);
        }

        private void mergeRecurse(XElement element, DirItem dir, Dictionary<string, Thread> entities, Dictionary<string, Tuple<string, string>> boardEntities)
        {
            // The current children are indexed by key (thread URI, board URL, folder name) so
            // incoming entries with a matching key reuse the existing item and element. A later
            // duplicate key replaces an earlier one.
            var existingDirs = new Dictionary<string, DirItem>();
            var existingThreads = new Dictionary<string, ThreadItem>();
            var existingBoards = new Dictionary<string, BoardItem>();

            foreach (var exist in dir.Childs)
            {
                if (exist is ThreadItem)
                {
                    existingThreads[((ThreadItem)exist).Thread.Uri.ToString()] = (ThreadItem)exist;
                }
                else if (exist is BoardItem)
                {
                    existingBoards[((BoardItem)exist).Url] = (BoardItem)exist;
                }
                else
                {
                    existingDirs[((DirItem)exist).Name] = (DirItem)exist;
                }
            }

            // Removing the children and their elements first detaches the reused XElements, so
            // adding them back below moves the same objects rather than copying them. Anything the
            // incoming group does not name is dropped.
            dir.Childs.Clear();

            dir.xElement.RemoveNodes();

            #region root
            foreach (var el in element.Elements().ToList())
            {
                Item newItem = null;
                XElement newXElement = null;
                if (el.Name == "dir")
                {
                    var folderName = Crypt.decFolder(Utils.attr(el, "name"));
                    if (folderName == null) { continue; }

                    DirItem newDir;
                    if (existingDirs.ContainsKey(folderName))
                    {
                        newDir = existingDirs[folderName];
                        newXElement = newDir.xElement;
                    }
                    else
                    {
                        newXElement = new XElement("folder");

                        newXElement.SetAttributeValue("name", folderName);
                        newXElement.SetAttributeValue("expanded", "true");

                        newDir = new DirItem(newXElement) { Name = folderName };
                    }

                    // A folder marked s="n" keeps its existing contents untouched, and only its
                    // threads are collected again; a new folder marked this way stays empty.
                    if (Utils.attr(el, "s") != "n")
                    {
                        mergeRecurse(el, newDir, entities, boardEntities);
                    }
                    else
                    {
                        addThreadsRecurse(newDir);
                    }

                    newItem = newDir;
                }
                else if (el.Name == "bd")
                {
                    var id = Utils.attr(el, "id");
                    // Boards are looked up in boardEntities by id; unknown ids are skipped.
                    if (id == null || !boardEntities.ContainsKey(id)) { continue; }

                    var tuple = boardEntities[id];

                    var url = tuple.Item1;
                    var boardName = tuple.Item2;

                    if (url == null) { continue; }

                    // Matching uses the URL before the host rewrite below, and a reused board
                    // keeps its element unchanged.
                    if (existingBoards.ContainsKey(url))
                    {
                        newItem = existingBoards[url];
                        newXElement = newItem.xElement;
                    }
                    else
                    {
                        var itemEl = new XElement("item");
                        newXElement = itemEl;

                        // Rewrites one host name to another before choosing the URL layout; the
                        // new BoardItem stores the rewritten URL.
                        url = url.Replace("shitaraba.com", "livedoor.jp"); // <- HACKED

                        // For these hosts, the first path segment belongs to the host and the
                        // second is the board id, so the path /abc/123/ gives a host ending in
                        // /abc and bbs 123. For other hosts, the first segment is the board id.
                        if (url.Contains("livedoor.jp") || url.Contains("jbbs.shitaraba.net"))
                        {
                            var uri = new Uri(url);

                            var pathFrags = uri.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                            newXElement.SetAttributeValue("board", boardName);
                            newXElement.SetAttributeValue("host", uri.Host + "/" + pathFrags[0]);
                            newXElement.SetAttributeValue("bbs", pathFrags[1]);
                        }
                        else
                        {
                            var uri = new Uri(url);

                            var pathFrags = uri.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                            newXElement.SetAttributeValue("board", boardName);
                            newXElement.SetAttributeValue("host", uri.Host);
                            newXElement.SetAttributeValue("bbs", pathFrags[0]);
                        }

                        newXElement.SetAttributeValue("name", boardName);

                        newItem = new BoardItem(itemEl) { Name = boardName, Url = url };
                    }


                }
                else if (el.Name == "th")
                {
                    var datKey = Utils.attr(el, "id");
                    if (datKey == null) { continue; }

                    ThreadItem newThreadItem = null;
                    Thread newThread = null;

                    bool alreadyExist = false;

                    if (!entities.ContainsKey(datKey))
                    {
                        continue;
                    }

                    var thread = entities[datKey];

                    // A thread already in this folder keeps its existing Thread object and
                    // element, so any state held on them survives the merge.
                    if (existingThreads.ContainsKey(thread.Uri.ToString()))
                    {
                        newThreadItem = existingThreads[thread.Uri.ToString()];
                        newXElement = newThreadItem.xElement;
                        newThread = newThreadItem.Thread;
                        alreadyExist = true;
                    }

                    if (!alreadyExist)
                    {
                        // A new thread gets index info, and board and category data when the board
                        // list knows its board id, before its item element is built.
                        IdxManager.applyIdxInfo(thread);

                        var board = BoardListReader.GetBoardById(thread.BoardId);

                        if (board != null)
                        {
                            thread.Board = board;
                        }

                        newXElement = new XElement("item");

                        newXElement.SetAttributeValue("name", thread.Title);

                        if (thread.Board != null)
                        {
                            if (thread.Board.Category != null)
                            {
                                newXElement.SetAttributeValue("category", thread.Board.Category.Name);
                            }

                            newXElement.SetAttributeValue("board", thread.Board.Name);
                            newXElement.SetAttributeValue("host", thread.Board.Host);
                            newXElement.SetAttributeValue("bbs", thread.Board.Id);
                        }

                        newXElement.SetAttributeValue("datname", thread.Id);

                        newThreadItem = new ThreadItem(newXElement);
                        newThreadItem.Thread = thread;
                        newThread = thread;
                    }

                    newItem = newThreadItem;


                    // Added for both reused and new threads.
                    _threads.Add(newThread);
                }

                // Items are appended in the incoming order, so the merged folder follows the
                // group's order rather than the previous one.
                dir.Childs.Add(newItem);
                dir.xElement.Add(newXElement);
            }

            #endregion
        }

        /// <summary>
        /// Collects threads again from a folder that was left unmerged, descending into nested
        /// folders.
        /// </summary>
        private void addThreadsRecurse(DirItem dir)
        {
            foreach (var child in dir.Childs)
            {
                if (child is ThreadItem)
                {
                    _threads.Add(((ThreadItem)child).Thread);
                }
                else if (child is DirItem)
                {
                    addThreadsRecurse((DirItem)child);
                }
            }
        }
    }
}
