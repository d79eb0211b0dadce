/*
 * Stores the tab and favourite thread lists, plus two sync switches, as JSON in sync2ch.data
 * inside App.CreateFolder(). The constructor loads the file once into two dictionaries keyed by
 * each thread's URI text. ApplyTabThreadInfo and ApplyFavThreadInfo copy the saved data into a
 * live Thread through ImportFrom. SaveThreads rebuilds the whole file from the lists it is given.
 * Read and write errors are swallowed, which leaves the defaults or the old file in place.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Runtime.Serialization.Json;
using BelmeTia;

namespace BelmeTia.Helpers
{
    class LocalData
    {
        private const string FILENAME = "sync2ch.data";

        public bool IsTabSyncEnabled { get; set; }
        public bool IsFavSyncEnabled { get; set; }

        /// <summary>
        /// Keyed by Uri.ToString(); when two saved threads share a URI, the later one wins.
        /// </summary>
        Dictionary<string, Thread> _tabThreads = new Dictionary<string, Thread>();
        Dictionary<string, Thread> _favThreads = new Dictionary<string, Thread>();

        /// <summary>
        /// Both switches start as true and keep that value when nothing could be loaded.
        /// </summary>
        public LocalData()
        {
            this.IsTabSyncEnabled = true;
            this.IsFavSyncEnabled = true;
            Init();
        }

        /// <summary>
        /// Adds to the dictionaries without clearing them first.
        /// </summary>
        public void Init()
        {
            ThreadInfoData saveData = OpenThreadInfoData();
            if (saveData == null)
            {
                return;
            }

            this.IsTabSyncEnabled = saveData.IsTabSyncEnabled;
            this.IsFavSyncEnabled = saveData.IsFavSyncEnabled;

            foreach(Thread thread in saveData.TabThreadInfoList)
            {
                if (thread != null)
                {
                    _tabThreads[thread.Uri.ToString()] = thread;
                }
            }
            foreach (Thread thread in saveData.FavThreadInfoList)
            {
                if (thread != null)
                {
                    _favThreads[thread.Uri.ToString()] = thread;
                }
            }

            return;
        }



        /// <summary>
        /// A thread with no saved entry is left unchanged.
        /// </summary>
        public void ApplyTabThreadInfo(Thread thread)
        {
            string key = thread.Uri.ToString();
            if (_tabThreads.ContainsKey(key))
            {
                thread.ImportFrom(_tabThreads[key]);
            }
        }

        public void ApplyFavThreadInfo(Thread thread)
        {
            string key = thread.Uri.ToString();
            if (_favThreads.ContainsKey(key))
            {
                thread.ImportFrom(_favThreads[key]);
            }
        }



        /// <summary>
        /// The flags come from the arguments, which hide the properties of the same name. Neither
        /// the properties nor the dictionaries of this instance are changed.
        /// </summary>
        public void SaveThreads(bool IsTabSyncEnabled, bool IsFavSyncEnabled, IEnumerable<Thread> tabThreads, IEnumerable<Thread> favThreads)
        {
            ThreadInfoData data = new ThreadInfoData();
            data.IsTabSyncEnabled = IsTabSyncEnabled;
            data.IsFavSyncEnabled = IsFavSyncEnabled;

            foreach (var item in tabThreads)
            {
                data.TabThreadInfoList.Add(item);
            }
            foreach (var item in favThreads)
            {
                data.FavThreadInfoList.Add(item);
            }

            SaveThreadInfoData(data);
        }

        static private void SaveThreadInfoData(ThreadInfoData data)
        {
            DataContractJsonSerializer serializer =
                new DataContractJsonSerializer(typeof(ThreadInfoData));
            try
            {
                // An existing file is truncated and a missing one is created.
                var fileInfo = new FileInfo(App.CreateFolder() + "\\" + FILENAME);
                using (Stream stream = fileInfo != null && fileInfo.Exists ? fileInfo.Open(FileMode.Truncate, FileAccess.Write) : fileInfo.Create())
                {
                    serializer.WriteObject(stream, data);
                }
            }
            catch (Exception)
            {

            }

            return;
        }

        /// <summary>
        /// On first use there is no file, so it is created empty. Deserialising the empty stream
        /// then throws, null is returned, and Init keeps its defaults.
        /// </summary>
        static public ThreadInfoData OpenThreadInfoData()
        {
            DataContractJsonSerializer serializer =
                new DataContractJsonSerializer(typeof(ThreadInfoData));
            try
            {

                var fileInfo = new FileInfo(App.CreateFolder() + "\\" + FILENAME);
                using (Stream stream = fileInfo != null && fileInfo.Exists ? fileInfo.OpenRead() : fileInfo.Create())
                {
                    return (ThreadInfoData)serializer.ReadObject(stream);
                }

            }
            catch (Exception)
            {

            }

            return null;
        }

    }

    /// <summary>
    /// The JSON uses the names "ti", "tl" and "fl", so the two list properties can be renamed
    /// without changing the file format. The two flags are stored under their property names, so
    /// renaming them would change it.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "ti")]
    class ThreadInfoData
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public bool IsTabSyncEnabled { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public bool IsFavSyncEnabled { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "tl")]
        public List<Thread> TabThreadInfoList { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "fl")]
        public List<Thread> FavThreadInfoList { get; set; }

        /// <summary>
        /// The lists are created here so that SaveThreads can add to a fresh instance.
        /// </summary>
        public ThreadInfoData()
        {
            TabThreadInfoList = new List<Thread>();
            FavThreadInfoList = new List<Thread>();
        }
    }


}
