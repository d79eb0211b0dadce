/*
 * Holds the settings and the open-tab and favourite thread lists for a window that synchronises
 * the threads of the external program at DrarovikStyleExePath with a remote server, using one
 * gzip-compressed XML request and response. Settings come from SaveData at construction and are
 * written back by applyIdCommand. The executable's folder fixes _appDir, from which
 * loadLogBaseFolder and parseThreadsInfo read the board list, tabs and favourites into TabThreads
 * and FavThreads. syncMain shows a progress dialog and runs sync on a worker thread: sync builds
 * the request from both lists, posts it, and hands the reply to parseResponseDoc, which merges
 * threads in parallel tasks and rebuilds both lists through the application Dispatcher. The merged
 * lists are then saved locally and back to the external program, and the returned client id and
 * sync number are kept for the next request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Net.Security;
using BelmeTia.Helpers;
using BelmeTia.Views;
using System.Security.Cryptography.X509Certificates;

namespace BelmeTia.ViewModels
{
    /// <summary>
    /// View model for the main window; every instance registers itself as Current in its
    /// constructor, so static callers always reach the most recently built one.
    /// </summary>
    class MainWindowVm : ViewModelBase
    {
        /// <summary>
        /// ユーザーID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// ユーザーパスワード
        /// </summary>
        public string Password { get; set; }



        // タブされているスレッドのリスト
        public ObservableCollection<Thread> TabThreads { get; private set; }

        // お気に入り欄に登録されているスレッドのリスト
        public ObservableCollection<Thread> FavThreads { get; private set; }

        /// <summary>
        /// Janeのタブを同期するかどうか
        /// </summary>
        bool _isTabSyncEnabled = true;
        /// <summary>
        /// Raises a change only when the value differs; when false, sync sends no "open" thread
        /// group, and the flag is also passed to every SaveThreads call.
        /// </summary>
        public bool IsTabSyncEnabled
        {
            get { return _isTabSyncEnabled; }
            set
            {
                if (_isTabSyncEnabled != value)
                {
                    _isTabSyncEnabled = value;
                    OnPropertyChanged("IsTabSyncEnabled");
                }
            }
        }

        /// <summary>
        /// Folder holding the executable at DrarovikStyleExePath; it is the default log base and is
        /// handed to each thread merge during sync.
        /// </summary>
        DirectoryInfo _appDir;
        /// <summary>
        /// Per-thread local settings: applied to each loaded thread in parseThreadsInfo and written
        /// by SaveThreads after a sync, before a reload and before relaunching.
        /// </summary>
        LocalData _localData;
        /// <summary>
        /// Both getters are replaced on every parseThreadsInfo call; CanSync stays false until
        /// _favsGetter reports IsLoaded.
        /// </summary>
        TabsGetter _tabsGetter;
        FavsGetter _favsGetter;
        /// <summary>
        /// Resolves BoardId values to Board objects; if the board file is missing, parseThreadsInfo
        /// returns before assigning it, so the previous reader (or null) stays.
        /// </summary>
        BoardListReader _boardListReader;

        /// <summary>
        /// Set from the argument after "-host"; replaces the default host in the request URL, while
        /// the scheme still follows UseSSL.
        /// </summary>
        string _host;

        /// <summary>
        /// ログのルートフォルダ
        /// </summary>
        DirectoryInfo _logBaseFolder;
        /// <summary>
        /// Shows the custom log folder when one was found, otherwise the executable folder with a
        /// "default" suffix, and an empty string while no executable folder is known.
        /// </summary>
        public string LogBaseFolder
        {
            get
            {
                if (_logBaseFolder == null)
                {
                    if (_appDir != null)
                        return _appDir.FullName + " (デフォルト)";
                }
                else
                {
                    return _logBaseFolder.FullName;
                }
                return "";
            }
        }

        /// <summary>
        /// ふたで起動しているかどうか
        /// </summary>
        bool _auto;
        /// <summary>
        /// Set by an "autoClose" argument; after a successful sync the app shuts down instead of
        /// relaunching, because this flag is tested before _auto.
        /// </summary>
        bool _autoClose;

        /// <summary>
        /// 再起動のためのURLアーギュメント
        /// </summary>
        string _restartUrl;
        /// <summary>
        /// 再起動時にURLを渡すかどうか
        /// </summary>
        bool _shouldSetUrlArg = true;

        /// <summary>
        /// Persisted settings; sync reads Id, Password, ClientId, SyncNumber and FetchDat straight
        /// from here rather than from the bound properties.
        /// </summary>
        SaveData _saveData;


        /// <summary>
        /// お気に入りスレを同期するかどうか
        /// </summary>
        bool _isFavSyncEnabled;
        public bool IsFavSyncEnabled
        {
            get { return _isFavSyncEnabled; }
            set
            {
                if (_isFavSyncEnabled != value)
                {
                    _isFavSyncEnabled = value;
                    OnPropertyChanged("IsFavSyncEnabled");
                }
            }
        }

        /// <summary>
        /// 2chのdatを取得するかどうか
        /// </summary>
        bool _fetchdat;
        /// <summary>
        /// sync reads _saveData.FetchDat when starting each dat task, so a change here reaches the
        /// next sync only once applyIdCommand has copied it into the save data.
        /// </summary>
        public bool FetchDat
        {
            get { return _fetchdat; }
            set
            {
                if (_fetchdat == value) return;
                _fetchdat = value;
                OnPropertyChanged("FetchDat");
            }
        }


        /// <summary>
        /// したらばdatを取得するかどうか
        /// </summary>
        bool _fetchShitaraba;
        public bool FetchShitaraba
        {
            get { return _fetchShitaraba; }
            set
            {
                if (_fetchShitaraba == value) return;
                _fetchShitaraba = value;
                OnPropertyChanged("FetchShitaraba");
            }
        }


        /// <summary>
        /// まちBBSのdatを取得するかどうか
        /// </summary>
        bool _fetchMachi;
        public bool FetchMachi
        {
            get { return _fetchMachi; }
            set
            {
                if (_fetchMachi == value) return;
                _fetchMachi = value;
                OnPropertyChanged("FetchMachi");
            }
        }


        /// <summary>
        /// SSLで通信するかどうか
        /// </summary>
        public bool UseSSL { get; set; }


        /// <summary>
        /// 暗号化するかどうか
        /// </summary>
        bool _useCrypt;
        /// <summary>
        /// At sync time, true installs the crypt key and adds a crypt_level attribute to the
        /// request, while false removes any key.
        /// </summary>
        public bool UseCrypt
        {
            get { return _useCrypt; }
            set
            {
                if (_useCrypt == value) return;
                _useCrypt = value;
                OnPropertyChanged("UseCrypt");
            }
        }

        /// <summary>
        /// プロキシを使用するかどうか
        /// </summary>
        bool _useProxy;
        /// <summary>
        /// Copied into a local before each merge task is created, so a change during a running sync
        /// affects only tasks created afterwards.
        /// </summary>
        public bool UseProxy
        {
            get { return _useProxy; }
            set
            {
                if (_useProxy == value) return;
                _useProxy = value;
                OnPropertyChanged("UseProxy");
            }
        }


        /// <summary>
        /// プロキシのホスト
        /// </summary>
        string _proxyHost;
        public string ProxyHost
        {
            get { return _proxyHost; }
            set
            {
                if (_proxyHost == value) return;
                _proxyHost = value;
                OnPropertyChanged("ProxyHost");
            }
        }

        /// <summary>
        /// プロキシのポート
        /// </summary>
        int _proxyPort;
        /// <summary>
        /// Defaults to 8080 when the save data holds no port; applyIdCommand stores 0 when the
        /// typed port does not parse.
        /// </summary>
        public int ProxyPort
        {
            get { return _proxyPort; }
            set
            {
                if (_proxyPort == value) return;
                _proxyPort = value;
                OnPropertyChanged("ProxyPort");
            }
        }


        /// <summary>
        /// 暗号化パスワード
        /// </summary>
        public string CryptPass { get; set; }

        /// <summary>
        /// 暗号化レベルの値が変更された場合に呼び出される
        /// </summary>
        int _cryptLevelIndex;
        /// <summary>
        /// Zero-based index; the level sent to the server and to Crypt.setKey is index + 1, so
        /// index 0 becomes level 1.
        /// </summary>
        public int CryptLevelIndex
        {
            get { return _cryptLevelIndex; }
            set
            {
                if (_cryptLevelIndex == value) return;
                _cryptLevelIndex = value;
                OnPropertyChanged("CryptLevelIndex");
            }
        }

        /// <summary>
        /// レス数情報を同期するかどうかの値が変更された場合に呼び出される
        /// </summary>
        bool _syncPosts;
        /// <summary>
        /// When true, the request root gets sync_rl="post" and each thread's XML is built with post
        /// data included.
        /// </summary>
        public bool SyncPosts
        {
            get { return _syncPosts; }
            set
            {
                if (_syncPosts == value) return;
                _syncPosts = value;
                OnPropertyChanged("SyncPosts");
            }
        }

        /// <summary>
        /// お気に入りスレッドをタブに加えるかどうかの値が変更された場合に呼び出される
        /// </summary>
        bool _addFavToTab;
        /// <summary>
        /// When true, after a sync each favourite with more local posts than its last-read position
        /// is appended to TabThreads if no tab has the same Uri.
        /// </summary>
        public bool AddFavToTab
        {
            get { return _addFavToTab; }
            set
            {
                if (_addFavToTab == value) return;
                _addFavToTab = value;
                OnPropertyChanged("AddFavToTab");
            }
        }

        /// <summary>
        /// drarovik2ch.exeのパス
        /// </summary>
        string _drarovikStyleExePath;
        /// <summary>
        /// Besides storing the path, a non-empty value resets _appDir to the file's folder and
        /// recomputes the log base; an invalid path throws inside the try and leaves _appDir as it
        /// was.
        /// </summary>
        public string DrarovikStyleExePath
        {
            get { return _drarovikStyleExePath; }
            set
            {
                if (_drarovikStyleExePath == value) return;
                _drarovikStyleExePath = value;
                if (!string.IsNullOrEmpty(_drarovikStyleExePath))
                {
                    try
                    {
                        FileInfo f = new FileInfo(_drarovikStyleExePath);
                        _appDir = f.Directory;

                        loadLogBaseFolder();
                    }
                    catch (Exception) { }
                }
                OnPropertyChanged("DrarovikStyleExePath");


            }
        }

        /// <summary>
        /// 同期状態
        /// </summary>
        string _status;
        /// <summary>
        /// Cleared at the start of each syncMain run.
        /// </summary>
        public string Status
        {
            get { return _status; }
            set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged("Status");
            }
        }

        /// <summary>
        /// Backing field for Current, assigned first in the constructor.
        /// </summary>
        static MainWindowVm _instance;
        public static MainWindowVm Current { get { return _instance; } }

        bool _isSync;
        /// <summary>
        /// Set to true and back to false on the sync worker thread, covering the whole run
        /// including the result dialog update.
        /// </summary>
        public bool IsSync
        {
            get { return _isSync; }
            set
            {
                if (_isSync == value) return;
                _isSync = value;
                OnPropertyChanged("IsSync");
            }
        }

        /// <summary>
        /// A sync may start only when none is running, the executable exists on disk, and the
        /// favourites list was loaded by parseThreadsInfo.
        /// </summary>
        public bool CanSync
        {
            get
            {
                return !_isSync && HasValidEXE && _favsGetter != null && _favsGetter.IsLoaded;
            }
        }
        /// <summary>
        /// デバッグモード
        /// </summary>
        bool _debug;



        /// <summary>
        /// Touches the file system on every read, so it turns false as soon as the executable is
        /// moved or deleted.
        /// </summary>
        public bool HasValidEXE { get { return !string.IsNullOrEmpty(DrarovikStyleExePath) && File.Exists(DrarovikStyleExePath); } }




        /// <summary>
        /// Loads settings, parses command-line flags, reads the thread lists when the executable is
        /// valid, and with "auto" or "autoClose" starts a sync immediately.
        /// </summary>
        public MainWindowVm()
        {
            _instance = this;

            _saveData = SaveData.OpenSaveData();
            //出力/入力場所備設定ファイルを読み込み

            _localData = new LocalData();


            TabThreads = new ObservableCollection<Thread>();
            FavThreads = new ObservableCollection<Thread>();

            // Assigning DrarovikStyleExePath here runs its setter, which sets _appDir and the log
            // base folder before the remaining settings are copied.
            IsTabSyncEnabled = _localData.IsTabSyncEnabled;
            IsFavSyncEnabled = _localData.IsFavSyncEnabled;
            Id = _saveData.Id;
            Password = _saveData.Password;
            DrarovikStyleExePath = _saveData.DrarovikStyleExePath;

            FetchDat = _saveData.FetchDat;
            FetchShitaraba = _saveData.FetchShitaraba.Value;
            FetchMachi = _saveData.FetchMachi.Value;
            SyncPosts = _saveData.SyncPosts;
            UseCrypt = _saveData.UseCrypt;
            CryptPass = _saveData.CryptPass;
            UseProxy = _saveData.ProxyEnabled;
            CryptLevelIndex = _saveData.CryptLevelIndex;
            AddFavToTab = _saveData.AddFavToTab;
            ProxyHost = _saveData.ProxyHost;
            // Falls back to port 8080 when no port was saved.
            ProxyPort = _saveData.ProxyPort.HasValue ? _saveData.ProxyPort.Value : 8080;
            // SSL is on for every run unless a "nossl" argument turns it off in the loop below.
            UseSSL = true;



            // 接続数上限を5に拡張 (defaultは2 https://msdn.microsoft.com/ja-jp/library/system.net.servicepointmanager.defaultconnectionlimit(v=vs.110).aspx)
            ServicePointManager.DefaultConnectionLimit = 5;

            // Recomputes _appDir from the saved path; an invalid path is ignored and _appDir keeps
            // any earlier value.
            if(!string.IsNullOrEmpty(DrarovikStyleExePath))
            {
                try
                {
                    FileInfo f=new FileInfo(DrarovikStyleExePath);
                    _appDir=f.Directory;
                }catch(Exception){}
            }
            // Each argument is compared with its predecessor, so "-url X" stores X as the restart
            // URL and "-host H" stores H as the server host; the first element is the program path
            // itself.
            string[] args = System.Environment.GetCommandLineArgs();
            string prevArg = null;
            foreach (string arg in args)
            {
                if (prevArg == "-url")
                {
                    _restartUrl = arg;
                }
                else if (prevArg == "-host")
                {
                    _host = arg;
                }

                // Flags match by substring anywhere in any argument, so "autoClose" sets both
                // _auto and _autoClose, and a URL value containing "debug" also enables debug
                // mode.
                if (arg.Contains("debug")) _debug = true;
                if (arg.Contains("auto")) _auto = true;
                if (arg.Contains("autoClose")) _autoClose = true;
                if (arg.Contains("nossl")) UseSSL = false;
                prevArg = arg;
            }

            // Without a valid executable, both getters stay null and CanSync is false until the
            // user sets a path and reloads.
            if (HasValidEXE)
            {
                parseThreadsInfo();

                // An automatic sync starts only when CanSync holds, that is, after
                // parseThreadsInfo has loaded the favourites.
                if (_auto || _autoClose)
                {
                    // ふたで起動している場合は自動で同期を実行する。
                    if (CanSync)
                    {
                        syncMain();
                    }
                }
            }
        }

        private void parseThreadsInfo()
        {
            // Rebuilds both lists from scratch, so any threads added earlier (for example by a
            // sync) are dropped before reloading.
            TabThreads.Clear();
            FavThreads.Clear();

            // Fresh getters are created before any early return, so a missing board file or Logs
            // folder leaves getters that were never loaded.
            _tabsGetter = new TabsGetter();
            _favsGetter = new FavsGetter();

            FileInfo drarovik2chFileInfo = new FileInfo(DrarovikStyleExePath);
            _appDir = drarovik2chFileInfo.Directory;

            // The board file and Logs folder are looked up in the log base, which may be a custom
            // folder, while tabs and favourites are read from the executable's own folder.
            DirectoryInfo logBaseDir = loadLogBaseFolder();
            FileInfo boardFileInfo = logBaseDir.GetFiles("drarovik2ch.brd").FirstOrDefault();

            // Without the board file, or the Logs folder below, nothing is loaded and both lists
            // stay empty.
            if (boardFileInfo == null) return;
            _boardListReader = new BoardListReader(boardFileInfo);

            DirectoryInfo logsDirInfo = logBaseDir.GetDirectories("Logs").FirstOrDefault();
            if (logsDirInfo == null) return;

            // Tab threads are appended in the order the getter returns them, each getting its
            // board, idx information and local settings.
            _tabsGetter.Load(drarovik2chFileInfo.Directory);
            if (_tabsGetter.IsLoaded)
            {
                IEnumerable<Thread> tabThreads = _tabsGetter.GetTabThreads();
                foreach (Thread t in tabThreads)
                {
                    TabThreads.Add(t);

                    // Threads without a BoardId keep a null Board; GetBoardById may also return
                    // null for an unknown id.
                    if (t.BoardId != null)
                    {
                        string boardId = t.BoardId;
                        Board board = _boardListReader.GetBoardById(boardId);
                        t.Board = board;
                    }

                    // Idx information is applied before the local settings, so local values are
                    // applied last.
                    IdxManager.applyIdxInfo(t);
                    _localData.ApplyTabThreadInfo(t);
                }
            }


            // The favourites get the same board, idx and local-settings treatment as tabs, using
            // the favourite variant of the local data.
            _favsGetter.LoadList(drarovik2chFileInfo.Directory);
            // The board reader is attached before GetFavThreads and before any later Merge during
            // sync, both of which run after this point.
            _favsGetter.BoardListReader = _boardListReader;
            if (_favsGetter.IsLoaded)
            {
                IEnumerable<Thread> favThreads = _favsGetter.GetFavThreads();
                foreach (Thread t in favThreads)
                {
                    FavThreads.Add(t);
                    if (t.BoardId != null)
                    {
                        string boardId = t.BoardId;
                        Board board = _boardListReader.GetBoardById(boardId);
                        t.Board = board;
                    }
                    IdxManager.applyIdxInfo(t);
                    _localData.ApplyFavThreadInfo(t);
                }
            }

        }

        /// <summary>
        /// Janeのログベースフォルダを決定する
        /// </summary>
        /// <returns></returns>
        private DirectoryInfo loadLogBaseFolder()
        {
            // The returned folder, which is also the one given to the Idx manager, is the browser
            // folder unless the ini names a custom log path whose directory exists.
            DirectoryInfo logBaseFolder = _appDir; // デフォルトではJaneのフォルダと言うことになっています。
            // Without a known executable folder the ini lookup is skipped, and a null folder is
            // passed to the idx manager.
            if (_appDir != null)
            {
                // ini探し
                string logBasePath = LogBasePathFinder.findPath(_appDir);
                if (logBasePath != null)
                {
                    DirectoryInfo customLogBaseFolder = new DirectoryInfo(logBasePath);
                    if (customLogBaseFolder.Exists)
                    {
                        _logBaseFolder = customLogBaseFolder;
                        logBaseFolder = customLogBaseFolder;
                    }
                }
            }
            // The idx manager receives the log base on every call, so changing the executable path
            // also redirects idx lookups.
            IdxManager.setLogBaseFolder(logBaseFolder);
            // LogBaseFolder is computed on read, so raising the change is enough for bindings to
            // show the new folder.
            OnPropertyChanged("LogBaseFolder");
            return logBaseFolder;
        }

        /// <summary>
        /// メインの同期処理
        /// </summary>
        private void syncMain()
        {

            // Resets the update URLs before a run, then opens a progress dialog centred over the
            // main window and runs sync on a separate thread so the UI keeps responding.
            ThreadUpdater.initUrls();
            Status = "";


            Dispatcher dispatcher = App.Current.Dispatcher;

            SyncProgressDialog dialog = new SyncProgressDialog();

            Window mainWindow = App.Current.MainWindow;
            dialog.Owner = mainWindow;
            // Centring example: main window Left 100 and Width 800 with a dialog Width of 400
            // gives 100 + 400 − 200 = 300.
            dialog.Left = mainWindow.Left + mainWindow.Width / 2 - dialog.Width / 2;
            dialog.Top = mainWindow.Top + mainWindow.Height / 2 - dialog.Height / 2;
            dialog.progressBar.Value = 0;
            dialog.logRun.Text = "送信データを準備しています";

            dialog.Show();

            // The close button stays disabled until the worker's finally block re-enables it,
            // whether the run succeeded or failed.
            dialog.closeButton.IsEnabled = false;

            // The worker is a plain foreground thread; every dialog or list change from it goes
            // through the captured Dispatcher.
            System.Threading.Thread syncThread = new System.Threading.Thread(new ThreadStart(
                () =>
                {
                    bool success = false;
                    string errorMessage = "";
                    IsSync = true;
                    string remainCount=null;

                    try
                    {

                        remainCount=sync(dispatcher,dialog);

                        // A remain value of "-1" or a missing attribute adds no count message to
                        // the dialog.
                        if(remainCount!=null && remainCount!="-1")
                        {
                            errorMessage="残り同期回数: "+remainCount+"回";
                        }
                        success = true;

                    }
                    catch (Exception e)
                    {
                        // On failure the dialog log shows the exception message and stack trace,
                        // plus those of one inner exception if present.
                        errorMessage = e.Message + e.StackTrace;
                        if (e.InnerException != null)
                        {
                            errorMessage += e.InnerException.Message + e.InnerException.StackTrace;
                        }

                    }
                    finally
                    {
                        // Invoke blocks until the UI thread has updated the dialog, so the result
                        // is visible before any shutdown or relaunch below.
                        dispatcher.Invoke(new Action(
                            () =>
                            {
                                dialog.closeButton.IsEnabled = true;
                                if (success)
                                {
                                    dialog.mainRun.Text = "同期が正常に完了しました。";
                                }
                                else
                                {
                                    dialog.mainRun.Text = "同期に失敗しました。";
                                }
                                dialog.logRun.Text = errorMessage;
                            }
                            ), null);

                        // Only a successful run closes or relaunches: autoClose shuts the app
                        // down, and auto relaunches the executable with the restart URL; a failed
                        // run leaves the dialog open.
                        if (success && _autoClose && !string.IsNullOrEmpty(DrarovikStyleExePath))
                        {
                            System.Threading.Thread.Sleep(success ? 500 : 2000);
                            dispatcher.Invoke(new Action(
                            () =>
                            {
                                App.Current.Shutdown();
                            }
                            ), null);
                        }
                        else if (success && _auto && !string.IsNullOrEmpty(DrarovikStyleExePath))
                        {
                            System.Threading.Thread.Sleep(success ? 500 : 2000);
                            dispatcher.Invoke(new Action(
                                ()=>{
                                    finishAndLaunchDrarovik();
                                }
                          ), null);

                        }
                        dispatcher.Invoke(new Action(
                        () =>
                        {
                        }
                           ), null);
                    }
                    // Reached only after the finally block, so IsSync stays true while the result
                    // is shown and any shutdown or relaunch is requested.
                    IsSync = false;
                }
                ));

            syncThread.Start();
        }

        /// <summary>
        /// 同期処理本体
        /// </summary>
        /// <param name="dispatcher"></param>
        /// <param name="dialog"></param>
        private string sync(Dispatcher dispatcher, SyncProgressDialog dialog)
        {

            // Builds the request XML, posts it gzip-compressed with Basic authentication, applies
            // the response to the lists, saves everything, and returns the server's remain
            // attribute or null.
            System.Text.Encoding enc = System.Text.Encoding.UTF8;
            StringBuilder builder = new StringBuilder();
            System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // The version string drops a zero build number: file version 1.2.0 gives "1.2", while
            // 1.2.3 gives "1.2.3".
            string ver = fileVersionInfo.FileMajorPart + "." + fileVersionInfo.FileMinorPart;
            if (fileVersionInfo.FileBuildPart > 0)
            {
                ver += "." + fileVersionInfo.FileBuildPart;
            }

            dispatcher.Invoke(
                new Action(
                    () =>
                    {
                        dialog.progressBar.Value = 15;
                        dialog.logRun.Text = "データ送信準備中";
                    }
                    ), null);

            // The key must be set or removed before the request is built, since toXML,
            // createRequestXML and the response decoding all run after this point.
            if (UseCrypt)
            {
                Crypt.setKey(CryptLevelIndex + 1, CryptPass);
            }
            else
            {
                Crypt.removeKey();
            }

            // 送信xmlを作成
            string clientId = string.IsNullOrEmpty(_saveData.ClientId) ? "0" : _saveData.ClientId;
            // Each optional attribute is an empty string when its option is off, so the root
            // element only carries the ones in use.
            string postsAttrString = (SyncPosts ? " sync_rl=\"post\" " : "");
            string cryptAttrString = (UseCrypt ? " crypt_level=\"" + (CryptLevelIndex + 1) + "\"" : "");


            builder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
            // sync_number echoes the value stored from the previous response, and client_id is "0"
            // until the server has assigned one.
            builder.AppendLine("<sync2ch_request "
            + "sync_number=\"" + _saveData.SyncNumber + "\" "
            + postsAttrString
            + cryptAttrString
            + " client_name=\"LanleLio\" "
            + "client_version=\"" + ver + "\" "
            + "client_id=\"" + clientId + "\" "
            + "os=\"" + BelmeTia.Helpers.Version.GetVersion() + "\""
            + ">");

            // Maps a thread's Uri string to the Thread object; parseResponseDoc reuses these
            // objects when a response entry has the same decoded URL.
            Dictionary<string, Thread> allThreads = new Dictionary<string, Thread>();

            if (IsTabSyncEnabled)
            {
                builder.AppendLine("<thread_group abbr=\"true\" category=\"open\" struct=\"default\">");
                foreach (Thread t in TabThreads)
                {
                    // Two tabs with the same Uri share a key, so the later one wins in the map,
                    // although both are written to the XML.
                    allThreads[t.Uri.ToString()] = t;
                    builder.AppendLine(t.toXML(SyncPosts));
                }
                builder.AppendLine("</thread_group>");
            }



            if (IsFavSyncEnabled)
            {
                string structString = "default";
                builder.AppendLine("<thread_group struct=\"" + System.Security.SecurityElement.Escape(structString) + "\" abbr=\"true\" category=\"favorite\">");
                // The favourites getter writes its own entries and adds its threads to the same
                // map.
                _favsGetter.createRequestXML(builder, allThreads, SyncPosts);
                builder.AppendLine("</thread_group>");
            }

            builder.AppendLine("</sync2ch_request>");

            dispatcher.Invoke(
                    new Action(
                        () =>
                        {
                            dialog.progressBar.Value = 20;
                        }
                        ), null);



            // The -host argument overrides the default server host; the scheme follows UseSSL.
            string host = (_host != null ? _host : "sync2ch.com");

            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create((UseSSL ? "https" : "http") + "://" + host + "/api/sync3");
            req.Method = "POST";
            req.ContentType = "text/xml";

            string strData = builder.ToString();
            // The request body is UTF-8, matching the encoding declared in the XML header above.
            byte[] postData = enc.GetBytes(strData);

            if(this._debug)
            {
                
                // デバッグ用に送信内容を吐く
                DateTime nowDate=DateTime.Now;
                // Debug dumps go to the app's data folder, named only by the current millisecond
                // (0–999), so two runs at the same millisecond share a file.
                string fileName=App.CreateFolder()+"\\" + "sent_"+DateTime.Now.Millisecond+"xml.txt";
                try
                {
                    FileInfo fileInfo = new FileInfo(fileName);
                    using (Stream stream = fileInfo!=null && fileInfo.Exists ? fileInfo.OpenWrite() : fileInfo.Create())
                    using (StreamWriter sw = new StreamWriter(stream))
                    {
                        sw.Write(nowDate.ToString()+"\n"+strData);
                    }
                }
                catch (Exception)
                {
                }
                
            }


            req.Headers["Encoding"] = "gzip";
            req.Headers["Accept-Encoding"] = "gzip";
            // Example: Id "a" and Password "b" form "a:b", whose Base64 is "YTpi"; the bytes come
            // from the system default encoding, not UTF-8.
            req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(_saveData.Id + ":" + _saveData.Password));

            // The compressed body goes into the request stream; closing the GZipStream finishes
            // the gzip data and the request stream before GetResponse is called.
            GZipStream gStream = new GZipStream(req.GetRequestStream(), CompressionMode.Compress);

            dispatcher.Invoke(
                new Action(
                    () =>
                    {
                        dialog.progressBar.Value = 40;
                        dialog.logRun.Text = "Sync2chサーバーと通信しています";
                    }
                    ), null);
            gStream.Write(postData, 0, postData.Length);
            gStream.Close();

            // xml受信
            HttpWebResponse response = (HttpWebResponse)req.GetResponse();
            // HttpWebRequest already throws a WebException for error status codes, so this check
            // only catches other non-200 success or redirect codes.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception("サーバーエラー:" + response.StatusCode);
            }

            Stream resStream = response.GetResponseStream();
            // The response is decompressed only when the server says it is gzip; otherwise the XML
            // is read as sent.
            string encoding = response.ContentEncoding.ToUpperInvariant();
            if (encoding == "GZIP")
            {
                resStream = new GZipStream(resStream, CompressionMode.Decompress);
            }

            XDocument resDoc = XDocument.Load(resStream);

            resStream.Close();

            dispatcher.Invoke(
                    new Action(
                        () =>
                        {
                            dialog.progressBar.Value = 66;
                            dialog.logRun.Text = "";
                        }
                        ), null);

            // remain and account_type are optional root attributes; a missing account type is
            // shown as an empty string.
            XAttribute remainAttr = resDoc.Root.Attribute("remain");
            string  remain=null;
            if(remainAttr!=null)
            {
                remain=remainAttr.Value;
            }

            XAttribute accTypeAttr=resDoc.Root.Attribute("account_type");
            string accType="";
            if(accTypeAttr!=null)
            {
                accType=accTypeAttr.Value;
            }

            // remain is shown in the main text only when it is present and not "-1", the same rule
            // syncMain uses for its final message.
            dispatcher.Invoke(
                new Action(
                    () =>
                    {
                        dialog.logRun.Text = "アカウント種類: "+accType;
                        if (remain != null && remain != "-1")
                        {
                            dialog.mainRun.Text = "同期中・・・ ( 残り同期回数: "+remain+"回 )";
                        }

                    }
                    ));
                

            // xmlからスレッドの同期情報をセットする。
            parseResponseDoc(dispatcher, dialog, resDoc, allThreads);

            dispatcher.Invoke(
                    new Action(
                        () =>
                        {
                            dialog.progressBar.Value = 84;
                        }
                        ), null);

            // おきにだてタブをオンのときにタブに足す
            if (AddFavToTab & FavThreads != null)
            {
                // Example: a favourite with LocalCount 120 and LastReadPosition 100 is appended to
                // the tabs unless a tab with an equal Uri exists.
                foreach (Thread th in FavThreads)
                {
                    if (th != null && th.LocalCount > th.LastReadPosition && TabThreads != null)
                    {
                        // The existence check runs on the worker thread, while the add itself is
                        // marshalled to the UI thread.
                        if (TabThreads.Where((t) => { return t.Uri == th.Uri; }).Count() == 0)
                        {
                            dispatcher.Invoke(new Action(
                            () =>
                            {
                                TabThreads.Add(th);
                                dialog.logRun.Text = "[タブに追加] " + th.Title + "\n" + dialog.logRun.Text;
                            }
                            ), null);
                        }
                    }
                }
            }


            // threads.xmlに保存
            _localData.SaveThreads(IsTabSyncEnabled, IsFavSyncEnabled, TabThreads, FavThreads);


            // 開いている/お気に入りの情報をJaneに保存する
            if (_tabsGetter.IsLoaded)
            {
                // The tab file is written only when tabs were loaded, whereas the favourites are
                // always written back.
                _tabsGetter.Save(TabThreads);
            }
            _favsGetter.Save(FavThreads);


            // A new client id is stored in memory, but it reaches disk only when the response also
            // carries sync_number, which triggers the save below.
            XAttribute clientIdAttr = resDoc.Root.Attribute("client_id");
            if (clientIdAttr != null)
            {
                _saveData.ClientId = clientIdAttr.Value;
            }
            XAttribute syncNumAttr = resDoc.Root.Attribute("sync_number");
            if (syncNumAttr != null)
            {
                // The saved sync number is sent back in the next request's root element.
                _saveData.SyncNumber = syncNumAttr.Value;
                SaveData.SaveSaveData(_saveData);
            }

            dispatcher.Invoke(
                        new Action(
                            () =>
                            {
                                dialog.progressBar.Value = 100;
                            }
                            ), null);

            // Returned to syncMain, which turns any value other than null or "-1" into the
            // "remaining syncs" message.
            return remain;

        }


        /// <summary>
        /// dat取得を独立スレッドで行う（受信した順番にdatを取得してくれる）タスク並列処理を使う
        /// </summary>
        /// <param name="dispatcher"></param>
        /// <param name="dialog"></param>
        /// <param name="doc"></param>
        /// <param name="allThreads"></param>
        private void parseResponseDoc(Dispatcher dispatcher, SyncProgressDialog dialog, XDocument doc, Dictionary<string, Thread> allThreads)
        {
            // Processes the response root's children in document order: "entities" starts merge
            // tasks for threads and records boards, and each "thread_group" then rebuilds the tab
            // or favourite list.
            XElement rootElement = doc.Root;

            // dat取得を行うタスクをスケジューリングする
            if (rootElement != null)
            {
                // idThreadDict maps response ids to threads and boardUrlAndBoardNameDict maps
                // board ids to their url and title; both are filled only by "entities", so a
                // thread_group must come after it in the response to find any threads.
                Dictionary<string,Thread> idThreadDict=new Dictionary<string,Thread>();
                Dictionary<string, Tuple<string, string>> boardUrlAndBoardNameDict=new Dictionary<string,Tuple<string, string>>();

                foreach (XElement childEmt in rootElement.Elements())
                {
                    // Dat merges run as tasks, at most five tracked at once, the same number as
                    // the connection limit set in the constructor.
                    if (childEmt.Name == "entities")
                    {
                        // datの並列分
                        int parallelDatDownloadCount=5;

                        List<Task> tasks = new List<Task>();

                        // 排他制御のためのオブジェクト
                        object syncObject = new object();

                        // datのログ

                        int index = 1;

                        // ダウンロードタスクの生成
                        foreach (XElement subEmt in childEmt.Elements().ToArray())
                        {
                            // The URL is decoded first, because the title decoding takes the
                            // decoded URL as its second argument.
                            string urlString = Crypt.decUrl(Utils.attr(subEmt, "url", null));
                            string titleString = Crypt.decTitle(Utils.attr(subEmt, "title", null), urlString);


                            string idString = Utils.attr(subEmt, "id", null);

                            // URLが存在しないはおかしい
                            if (urlString == null)
                            {
                                // A th or bd entry without a url ends the whole parse at once, so
                                // later entries and every thread group are skipped and tasks
                                // already started are not awaited.
                                return;
                            }

                            Thread insertThread = null;
                            // Only th entries become threads; bd entries only record board data
                            // for the favourites merge.
                            if (subEmt.Name.LocalName == "th")
                            {
                                // A URL already sent in the request reuses that Thread object; an
                                // unknown one creates a new thread with board and idx information
                                // and adds it to allThreads, so repeated URLs share one object.
                                if (allThreads.ContainsKey(urlString))
                                {
                                    insertThread = allThreads[urlString];
                                }
                                else
                                {
                                    insertThread = new Thread(urlString, titleString == null ? "" : titleString);
                                    allThreads[urlString] = insertThread;
                                    string boardId = insertThread.BoardId;
                                    if (boardId != null)
                                    {
                                        Board board = _boardListReader.GetBoardById(boardId);
                                        if (board != null)
                                        {
                                            insertThread.Board = board;
                                        }
                                    }
                                    IdxManager.applyIdxInfo(insertThread);
                                }

                                // 並列制御
                                Task[] activeTaskArrayBeforeLocking = null;

                                // When five or more tasks are tracked, this waits until one
                                // finishes before starting another; completed tasks leave the list
                                // through their continuation.
                                lock (syncObject)
                                {
                                    int count = tasks.Count;
                                    activeTaskArrayBeforeLocking = tasks.ToArray();

                                    if (count >= parallelDatDownloadCount)
                                    {
                                        Task.WaitAny(activeTaskArrayBeforeLocking);
                                    }
                                }

                                // Values are copied before the task is created, so the task never
                                // reads view-model state while it runs.
                                bool shouldGetDat = _saveData.FetchDat;
                                bool useProxy = this.UseProxy;
                                DirectoryInfo currentDirectory=_appDir;
                                // index is shared by all tasks but only changed inside
                                // Dispatcher.Invoke on the UI thread, so each log line gets the
                                // next number, newest first.
                                Action<string> logAction = (str) =>
                                {
                                    dispatcher.Invoke(
                                    new Action(
                                        () =>
                                        {
                                            dialog.logRun.Text = "[dat取得 " + (index++) + "] " + str + "\n" + dialog.logRun.Text;
                                        }
                                        ), null);
                                };

                                // Exceptions from Merge are caught inside the task, so a failing
                                // thread does not fault the task or stop the others.
                                Task task = new Task(
                                    () =>
                                    {
                                        try
                                        {
                                            insertThread.Merge(subEmt, shouldGetDat, useProxy,currentDirectory, logAction);
                                        }
                                        catch
                                        {
                                        }
                                    });

                                // The continuation removes the finished task under the same lock
                                // used for counting and adding.
                                task.ContinueWith(
                                    (s) => {
                                        lock (syncObject)
                                        {
                                            tasks.Remove(task);
                                        }
                                    }
                                    );

                                // The task is tracked before it starts, so it cannot finish and
                                // try to remove itself before being added.
                                lock (syncObject)
                                {
                                    tasks.Add(task);
                                }

                                task.Start();

                                // Later entries with the same id replace the earlier mapping.
                                idThreadDict[idString] = insertThread;
                            }
                            else if (subEmt.Name.LocalName == "bd")
                            {
                                // Each board id maps to its decoded url and title for the
                                // favourites merge.
                                boardUrlAndBoardNameDict[idString] = Tuple.Create(urlString, titleString);
                            }
                        }

                        // 並列制御
                        Task[] taskArray;

                        // A snapshot under the lock, then WaitAll makes sure every dat merge has
                        // finished before any thread group is applied.
                        lock (syncObject)
                        {
                            taskArray = tasks.ToArray();
                        }

                        try
                        {
                            Task.WaitAll(taskArray);
                        }
                        catch (AggregateException ae)
                        {
                            // Handle marks only OperationCanceledException as handled; any other
                            // inner exception is thrown again and fails the sync.
                            ae.Handle(
                                ex =>
                                {
                                    bool handled = false;
                                    if (ex is OperationCanceledException)
                                    {
                                        Console.WriteLine(ex.Message);
                                        handled = true;
                                    }
                                    return handled;
                                }
                                );
                        }
                    }
                    // Only thread groups carrying a category attribute are applied; "open"
                    // rebuilds the tabs and "favorite" rebuilds the favourites.
                    if (childEmt.Name.LocalName == "thread_group")
                    {
                        XAttribute categoryAttr = childEmt.Attribute("category");
                        if (categoryAttr != null)
                        {
                            string categoryValue = categoryAttr.Value;
                            if (categoryValue == "open")
                            {
                                string groupState=  Utils.attr(childEmt, "s", null);

                                // s="n" leaves the open tabs as they are, and the restart URL
                                // stays enabled for relaunch.
                                if(groupState=="n")
                                {
                                    // 開いているスレだから開かない。
                                    _shouldSetUrlArg=true;
                                    continue;
                                }
                               

                                // Each Invoke blocks, so the list is cleared before any thread is
                                // re-added.
                                dispatcher.Invoke(new Action(
                                    () =>
                                    {
                                        TabThreads.Clear();
                                    }
                                    ), null);

                                // The restart URL is passed on relaunch only if it is among the
                                // rebuilt tabs, which the loop below checks.
                                _shouldSetUrlArg = false;

                                // 開けないはずのスレについては空にすればいいから
                                // とにかくviewModelのTabThreadsを全部捨てて加えていけばいいんや
                                List<string> idList = new List<string>();
                                // Tabs are re-added in the order of th ids in the group, including
                                // those nested in dir elements, and ids without a thread from
                                // "entities" are skipped.
                                collectAllThIdList(childEmt, idList);

                                foreach (string idString in idList)
                                {
                                    if (idString != null && idThreadDict.ContainsKey(idString))
                                    {
                                        Thread th = idThreadDict[idString];
                                        // Compares the full Uri string with the "-url" argument as
                                        // given on the command line.
                                        if (th.Uri.ToString() == _restartUrl)
                                        {
                                            _shouldSetUrlArg = true;
                                        }
                                        dispatcher.Invoke(new Action(
                                            () =>
                                            {
                                                TabThreads.Add(th);
                                            }
                                            ), null);
                                    }
                                }
                            }
                            else if (categoryValue == "favorite")
                            {
                                // s="n" keeps the current favourites untouched.
                                string groupState=  Utils.attr(childEmt, "s", null);

                                if(groupState=="n")
                                {
                                    // お気に入りスレだから開かない。
                                    continue;
                                }
                                dispatcher.Invoke(new Action(
                                    () =>
                                    {
                                        FavThreads.Clear();
                                    }
                                    ), null);
                                // The favourites getter merges the group using the threads and
                                // boards gathered from "entities", and FavThreads is then refilled
                                // from its result in order.
                                _favsGetter.Merge(childEmt, idThreadDict,boardUrlAndBoardNameDict);

                                foreach (Thread favTh in _favsGetter.GetFavThreads())
                                {
                                    dispatcher.Invoke(
                                        new Action(
                                            () =>
                                            {
                                                FavThreads.Add(favTh);
                                            }
                                            ), null);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Sync2ch API 3仕様
        private void collectAllThIdList(XElement parentElement, List<string> idList)
        {
            // Depth-first walk: ids of th elements are added in document order and dir elements
            // are descended into, so th a, dir (th b, th c), th d gives a, b, c, d.
            foreach (XElement subEmt in parentElement.Elements())
            {
                if (subEmt.Name.LocalName == "dir")
                {
                    collectAllThIdList(subEmt, idList);
                }
                else if (subEmt.Name.LocalName == "th")
                {
                    string id = Utils.attr(subEmt, "id", null);
                    if (id != null)
                    {
                        idList.Add(id);
                    }
                }
            }
        }



        /// <summary>
        /// スレッドの情報をロードする
        /// タブ情報とお気に入り情報の両方から名前・Idx情報を得る。
        /// </summary>
        public ICommand LoadThreadsCommand
        {
            get
            {
                // Saves the current local settings before resetting them, then rereads tabs and
                // favourites from disk; it can run only while the executable exists.
                return new RelayCommand(
                    (o) =>
                    {

                        _localData.SaveThreads(IsTabSyncEnabled, IsFavSyncEnabled, TabThreads, FavThreads);
                        _localData.Init();

                        // 開いているスレッドをJaneのlogフォルダから取ってくる。
                        parseThreadsInfo();
                    }
                    ,
                    (o) =>
                    {
                        return HasValidEXE;
                    }
                    );
            }
        }

        public ICommand OpenAppDirCommand
        {
            get
            {
                return new RelayCommand(
                    (o) =>
                    {
                        // In debug mode the app's data folder is also opened, before the program's
                        // own folder.
                        if (_debug)
                        {
                            System.Diagnostics.Process.Start("EXPLORER.EXE", App.CreateFolder());
                        }


                        // Opens the folder of the running assembly when its file exists.
                        var location = Assembly.GetExecutingAssembly().Location;
                        if (File.Exists(location))
                        {
                            FileInfo execFileInfo = new FileInfo(location);
                            System.Diagnostics.Process.Start("EXPLORER.EXE", execFileInfo.Directory.FullName);
                        }
                    }, (o) =>
                    {
                        return true;
                    }
                   );
            }
        }

        public ICommand FinishCommand
        {
            get
            {
                return new RelayCommand(
                    (o) =>
                    {
                        // Shuts down without saving threads, unlike FinalizeCommand.
                        App.Current.Shutdown();
                    }, (o) =>
                    {
                        return true;
                    }
                  );
            }
        }


        public ICommand FinalizeCommand
        {
            get
            {
                return new RelayCommand(
                    (o) =>
                    {
                        // Saves the local thread settings, then starts the executable and shuts
                        // this app down.
                        _localData.SaveThreads(IsTabSyncEnabled, IsFavSyncEnabled, TabThreads, FavThreads);
                        finishAndLaunchDrarovik();
                    },
                    (o) =>
                    {
                        return HasValidEXE;
                    }
                );
            }
        }

        private void finishAndLaunchDrarovik()
        {
            // Starts the executable with the "-url" argument as its only argument when the last
            // sync kept it, then shuts this app down.
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(DrarovikStyleExePath);
            if (_shouldSetUrlArg)
            {
                info.Arguments = _restartUrl;
            }

            System.Diagnostics.Process.Start(info);

            App.Current.Shutdown();
        }

        /// <summary>
        /// タブスレッドを消す
        /// </summary>
        public ICommand DeleteTabThreadsCommand
        {
            get
            {
                return new RelayCommand(
                    (o) =>
                    {
                        // The parameter must be a sequence of threads; ToList takes a copy first,
                        // so removing items cannot disturb the sequence being enumerated.
                        IEnumerable<Thread> enumerable = (IEnumerable<Thread>)o;
                        foreach (Thread obj in enumerable.ToList())
                        {
                            TabThreads.Remove(obj);
                        }
                    }
                    );
            }
        }

        /// <summary>
        /// Janeのスレッドを同期する
        /// </summary>
        public ICommand SyncCommand
        {
            get
            {
                return new RelayCommand(
                    (o) =>
                    {
                        // CanSync is checked again on execution, since a sync may have started
                        // after the button was last enabled.
                        if (CanSync)
                        {
                            syncMain();
                        }
                    },
                    (o) =>
                    {
                        return CanSync;
                    }
                    );
            }
        }

        /// <summary>
        /// 基本設定を適用する
        /// </summary>
        public ICommand applyIdCommand
        {
            // Expects a string array of at least 15 entries: 0 Id, 1 password, 2 executable path,
            // 3 dat, 5 posts, 6 crypt, 7 crypt password, 8 proxy, 9 and 10 site dat flags, 11
            // crypt level, 12 fav-to-tab, 13 proxy host, 14 proxy port; entry 4 is not read.
            get
            {
                return new RelayCommand(
                    (o) =>
                    {
                        if (o is string[])
                        {
                            _saveData.Id = Id = ((string[])o)[0];
                            _saveData.Password = Password = ((string[])o)[1];
                            _saveData.DrarovikStyleExePath = DrarovikStyleExePath = ((string[])o)[2];
                            // Flags are true only for the exact string "true"; "True" or "1" count
                            // as false.
                            _saveData.FetchDat = FetchDat = ((string[])o)[3] == "true";
                            _saveData.SyncPosts = SyncPosts = ((string[])o)[5] == "true";
                            _saveData.UseCrypt = UseCrypt = ((string[])o)[6] == "true";
                            _saveData.CryptPass = CryptPass = ((string[])o)[7];
                            _saveData.AddFavToTab = AddFavToTab = ((string[])o)[12] == "true";



                            // TryParse writes 0 to its out value on failure, so "abc" gives index
                            // 0 (level 1), not the initial 1.
                            int tempIndex = 1;
                            int.TryParse(((string[])o)[11], out tempIndex);
                            _saveData.CryptLevelIndex = CryptLevelIndex = tempIndex;
                            UseProxy = ((string[])o)[8] == "true";
                            _saveData.ProxyEnabled = UseProxy;
                            _saveData.ProxyHost = ProxyHost = ((string[])o)[13];
                            int tempPort = 0;
                            int.TryParse(((string[])o)[14], out tempPort);
                            _saveData.ProxyPort = ProxyPort = tempPort;
                            _saveData.FetchMachi = FetchMachi = ((string[])o)[9] == "true";
                            _saveData.FetchShitaraba = FetchShitaraba = ((string[])o)[10] == "true";

                            // All values are saved to disk at once; changing the executable path
                            // here resets the log folder but does not reload the thread lists.
                            SaveData.SaveSaveData(_saveData);
                        }
                    }
                    );
            }
        }

        public ICommand CheckAllTabThreadsCommand
        {
            get
            {
                return new RelayCommand(
                    (o) =>
                    {
                        // The parameter must be a boxed bool; it is applied to every tab's sync
                        // flag.
                        foreach (Thread t in TabThreads)
                        {
                            t.IsSyncEnabled = (bool)o;
                        }
                    }
                    );
            }
        }

        public ICommand CheckAllTabThreadsLogCommand
        {
            get
            {
                return new RelayCommand(
                    (o) =>
                    {
                        // Same as above for every tab's log-sync flag.
                        foreach (Thread t in TabThreads)
                        {
                            t.IsLogSyncEnabled = (bool)o;
                        }
                    }
                    );
            }
        }

        public ICommand CheckAllFavThreadsCommand
        {
            get
            {
                return new RelayCommand(
                    (o) =>
                    {
                        // Applies the boxed bool parameter to every favourite's sync flag.
                        foreach (Thread t in FavThreads)
                        {
                            t.IsSyncEnabled = (bool)o;
                        }
                    }
                    );
            }
        }

        public ICommand CheckAllFavThreadsLogCommand
        {
            get
            {
                return new RelayCommand(
                    (o) =>
                    {
                        // Applies the boxed bool parameter to every favourite's log-sync flag.
                        foreach (Thread t in FavThreads)
                        {
                            t.IsLogSyncEnabled = (bool)o;
                        }
                    }
                    );
            }
        }
    }
}
