/*
 * Reads the open-tab list from a folder's session.dat, or from last.dat when session.dat is
 * absent. Tab lines become Thread objects, and every other line is kept verbatim in remainList.
 * Save then rewrites the same file: the given threads first, in the format of the file that was
 * loaded, followed by the kept lines. Load has to run before Save, which relies on _datFileInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using BelmeTia;

namespace BelmeTia.Helpers
{
    class TabsGetter
    {
        /// <summary>
        /// The file that Load read and that Save overwrites.
        /// </summary>
        private FileInfo _datFileInfo;
        private bool _isLoaded = false;
        /// <summary>
        /// True only when last.dat was loaded, which holds bare URLs, one per line.
        /// </summary>
        private bool _isXenoMode = false;

        internal void Load(DirectoryInfo directoryInfo)
        {
            // Load doesn't clear _threads or remainList, so a second call appends to them.
            _datFileInfo = directoryInfo.GetFiles("session.dat").FirstOrDefault();
            if (_datFileInfo != null && _datFileInfo.Exists)
            {
                using (StreamReader reader = new StreamReader(_datFileInfo.OpenRead(), Encoding.GetEncoding("Shift_JIS")))
                {
                    while (!reader.EndOfStream)
                    {
                        var buf = reader.ReadLine();
                        // Tab lines hold at least four tabs; the URL is field 0 and the title
                        // field 7, with "&&" unescaped to "&". A line with four to six tabs has no
                        // field 7 and gets an empty title.
                        if (buf.Count(c => c == '\t') > 3)
                        {
                            var strs = buf.Split('\t');
                            // For example, "url\t10\t10\t830\t590\t1\t1\tA&&B" gives the title
                            // "A&B". Save writes the same eight-field shape back.
                            var thread = new BelmeTia.Thread(strs[0], strs.Length > 7 ? strs[7].Replace("&&", "&") : "");
                            thread.Line = buf;
                            _threads.Add(thread);
                        }
                        else
                        {
                            remainList.Add(buf);
                        }
                    }
                }

                _isLoaded = true;
            }

            // last.dat is tried only if session.dat was not found.
            if (!_isLoaded)
            {
                _datFileInfo = directoryInfo.GetFiles("last.dat").FirstOrDefault();
                if (_datFileInfo != null && _datFileInfo.Exists)
                {

                    using (StreamReader reader = new StreamReader(_datFileInfo.OpenRead(), Encoding.GetEncoding("Shift_JIS")))
                    {
                        while (!reader.EndOfStream)
                        {
                            var buf = reader.ReadLine();
                            // Any line containing ".cgi" is taken as a thread URL.
                            if (buf.Contains(".cgi"))
                            {
                                //xeno url only
                                var thread = new BelmeTia.Thread(buf);
                                thread.Line = buf;
                                _threads.Add(thread);
                            }
                            else
                            {
                                remainList.Add(buf);
                            }
                        }
                    }

                    _isLoaded = true;
                    _isXenoMode = true;
                }
            }
        }

        public bool IsLoaded
        {
            get
            {
                return _datFileInfo != null && _isLoaded;
            }
        }

        public IEnumerable<BelmeTia.Thread> GetTabThreads()
        {
            return _threads;
        }


        /// <summary>
        /// Truncating requires the file to exist and Load to have set _datFileInfo. Kept non-thread
        /// lines end up after all threads, whatever their original position.
        /// </summary>
        public void Save(IEnumerable<BelmeTia.Thread> list)
        {
            Encoding enc = Encoding.GetEncoding("Shift_JIS");

            using (FileStream fs = File.Open(_datFileInfo.FullName, FileMode.Truncate, FileAccess.Write))
            {
                using (StreamWriter writer = new StreamWriter(fs, enc))
                {
                    foreach (var thread in list)
                    {
                        if (_isXenoMode)
                        {
                            writer.WriteLine(thread.Uri.ToString());
                        }
                        else
                        {
                            // "&" is doubled to "&&", the reverse of Load's unescape, so the title
                            // survives the next Load. The other fields are written as fixed
                            // numbers.
                            writer.WriteLine(string.Format("{0}\t10\t10\t830\t590\t{1}\t{2}\t{3}", thread.Uri.ToString(), 1, 1, thread.Title.Replace("&", "&&")));
                        }
                    }

                    foreach (var buf in remainList)
                    {
                        writer.WriteLine(buf);
                    }
                }
            }
        }

        List<BelmeTia.Thread> _threads = new List<BelmeTia.Thread>();
        /// <summary>
        /// Lines that were not threads, in their original order; Save writes them back unchanged.
        /// </summary>
        List<string> remainList = new List<string>();

    }
}
