/*
 * Keeps a thread's on-disk state in step with its Thread object. Each thread maps to the folder
 * _logBaseFolder\Logs\2ch\<category>\<board>, which openBoardDir resolves and creates along the
 * way. _applyIdxInfo reads <Id>.abn and <Id>.idx into the Thread. Write stores it back in three
 * steps: a row in qmerge3.db if that file exists under Logs\2ch, otherwise in the board's
 * BoardDB.db; then, optionally, the .abn bytes; then a rewritten .idx. setLogBaseFolder has to run
 * first, because until then the folder lookups fail inside their try blocks and every read or
 * write does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data.SQLite;
using BelmeTia;

namespace BelmeTia.Helpers
{
    class IdxManager
    {
        /// <summary>
        /// Root folder set by setLogBaseFolder. While it is null, openBoardDir and
        /// openXenoThreadSql throw inside their try blocks and return null.
        /// </summary>
        private static DirectoryInfo _logBaseFolder;

        /// <summary>
        /// Returns the thread's &lt;Id&gt;.dat file, whether or not it exists yet, or null when the
        /// board folder can't be resolved. Resolving the folder may create the whole folder tree as
        /// a side effect.
        /// </summary>
        public static FileInfo getDatFile(Thread thread)
        {
            DirectoryInfo dir = openBoardDir(thread);
            return openDatFile(thread, dir);
        }

        /// <summary>
        /// Same as _applyIdxInfo, except that any exception is turned into a false result.
        /// </summary>
        public static bool applyIdxInfo(Thread thread)
        {
            try
            {
                return _applyIdxInfo(thread);
            }
            catch
            {
                //ignore
            }
            return false;
        }

        /// <summary>
        /// Fills the thread from its .abn and .idx files. Returns false when the board folder can't
        /// be resolved or no .idx exists, even if the .abn was already applied. Returns true
        /// otherwise, including for an .idx too short to hold the fields. Exceptions are not caught
        /// here and reach the caller.
        /// </summary>
        public static bool _applyIdxInfo(Thread thread)
        {

            DirectoryInfo dir = openBoardDir(thread);
            if (dir == null)
            {
                return false;
            }


            FileInfo abnFile = openAbnFile(thread, dir);
            if (abnFile != null && abnFile.Exists)
            {
                using (FileStream stream = abnFile.OpenRead())
                {
                    byte[] lines = new byte[stream.Length];
                    stream.Read(lines, 0, lines.Length);

                    // AbnList keeps the raw bytes so that writeAbnInfo can write them back
                    // unchanged.
                    thread.AbnList = new List<byte>(lines.ToList());
                    int i = 0;
                    foreach (byte b in lines)
                    {
                        // i is incremented before the test, so positions are 1-based: the bytes 00
                        // 08 00 08 add 2 and 4 to Posts. Entries are appended to Posts without
                        // clearing it first.
                        i++;
                        if (b == 0x08)
                        {
                            thread.Posts.Add(i);
                        }
                    }
                }
            }

            FileInfo idxFile = openIdxFile(thread, dir);

            if (idxFile == null)
            {
                return false;
            }

            if (!idxFile.Exists)
            {
                return false;
            }

            bool readMarkCorrected = false;
            using (FileStream stream = idxFile.OpenRead())
            {
                using (StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("Shift_JIS")))
                {
                    List<string> lines = new List<string>();
                    while (!reader.EndOfStream)
                    {
                        lines.Add(reader.ReadLine());
                    }

                    // All raw lines are kept on the thread, however many there are.
                    thread.idxLines = lines;

                    if (lines.Count > 11)
                    {
                        thread.LastFetch = lines[11];
                    }

                    if (lines.Count > 7)
                    {
                        thread.Title = lines[0];
                        int i = 0;
                        // An unparsable count becomes -1, which later stops
                        // writeThreadInfoToBoardDB and writeThreadInfoToQmergeDB from touching
                        // the database.
                        if (int.TryParse(lines[2], out i))
                        {
                            thread.LocalCount = i;
                        }
                        else
                        {
                            thread.LocalCount = -1;
                        }

                        thread.LastModified = lines[1];

                        if (int.TryParse(lines[3], out i))
                        {
                            thread.CurrentPosition = i;
                        }
                        else
                        {
                            thread.CurrentPosition = -1;
                        }

                        // An unparsable state leaves the previous State in place.
                        if (int.TryParse(lines[6], out i))
                        {
                            thread.State = i;
                        }

                        if (int.TryParse(lines[7], out i))
                        {
                            thread.LastReadPosition = thread.LocalCount - i;
                        }
                        else
                        {
                            // A value of -1 makes both database writers return early. However, the
                            // check below lifts it to CurrentPosition whenever CurrentPosition is
                            // larger.
                            thread.LastReadPosition = -1;
                        }

                        // The read mark is never allowed to fall behind the viewed position; when
                        // it has, the corrected value is written back once the .idx is closed.
                        // That write takes App.SyncObject, so a caller already holding that lock
                        // is re-entered on the same thread, which Monitor allows.
                        if (thread.LastReadPosition < thread.CurrentPosition)
                        {
                            // Example: LocalCount 120 with 50 new gives a mark of 70. With
                            // CurrentPosition 90, the mark becomes 90 and the rewritten .idx
                            // stores 30 new posts.
                            thread.LastReadPosition = thread.CurrentPosition;
                            readMarkCorrected = true;
                        }
                    }
                }
            }

            if (readMarkCorrected)
            {
                // Write also refreshes the database row, not only the .idx.
                IdxManager.Write(thread, false);
            }
            return true;
        }



        /// <summary>
        /// Entry point for saving. The lock keeps concurrent saves of the .idx, .abn and database
        /// from interleaving. The .abn is only rewritten when writeAbn is true.
        /// </summary>
        public static void Write(Thread thread, bool writeAbn = false)
        {
            lock (App.SyncObject)
            {
                writeInLock(thread, writeAbn);
            }
        }

        /// <summary>
        /// Steps run in this order: database row, then the optional .abn, then the .idx. If the
        /// board folder can't be resolved, all three are skipped. The database writers may lower
        /// LastReadPosition to LocalCount on the thread before the .idx is written, so the .idx
        /// sees the clamped value.
        /// </summary>
        private static void writeInLock(Thread thread, bool writeAbn)
        {
            DirectoryInfo dir = openBoardDir(thread);
            if (dir == null)
            {
                return;
            }

            // qmerge3.db takes precedence over BoardDB.db, and only one of the two is updated per
            // call.
            FileInfo xenoSqlFile = openXenoThreadSql(thread);
            if (xenoSqlFile == null ||
                (! xenoSqlFile.Exists)
                )
            {
                // write thread info to BoardDB.db
                writeThreadInfoToBoardDB(thread, dir);
            }
            else
            {
                // write thread info to qmerge3.db
                writeThreadInfoToQmergeDB(thread, xenoSqlFile);
            }


            if (writeAbn)
            {
                FileInfo abnFile = openAbnFile(thread, dir);
                if (abnFile == null)
                {
                    return;
                }

                writeAbnInfo(abnFile, thread);


            }



            FileInfo idxFile = openIdxFile(thread, dir);
            if (idxFile == null)
            {
                return;
            }

            // An existing .idx is truncated and a missing one is created, so the file ends up
            // holding just the 13 lines written below.
            FileStream idxStream = idxFile.Exists ? File.Open(idxFile.FullName, FileMode.Truncate, FileAccess.Write) : idxFile.Create();

            idxStream.Seek(0, SeekOrigin.Begin);

            using (StreamWriter idxWriter = new StreamWriter(idxStream, Encoding.GetEncoding("Shift_JIS")))
            {
                // The unread count is stored and is never negative: LocalCount 100 with
                // LastReadPosition 110 writes 0.
                var newCount = thread.LocalCount - thread.LastReadPosition;
                if (newCount < 0)
                {
                    newCount = 0;
                }
                idxWriter.WriteLine(thread.Title);//0
                idxWriter.WriteLine(thread.LastModified);//1
                idxWriter.WriteLine(thread.LocalCount);//2
                idxWriter.WriteLine(thread.CurrentPosition);//3
                idxWriter.WriteLine("");//4
                idxWriter.WriteLine("http://" + (thread.Board == null ? "" : thread.Board.Host) + "/" + thread.BoardId);//5
                idxWriter.WriteLine(thread.State);//6
                idxWriter.WriteLine(newCount);//7
                idxWriter.WriteLine("");//8
                idxWriter.WriteLine("");//9
                idxWriter.WriteLine(0);//10
                idxWriter.WriteLine(thread.LastFetch);//11
                idxWriter.WriteLine("0");//12


                idxWriter.Close();
            }

        }

        /// <summary>
        /// Replaces this thread's row in the thread table of qmerge3.db. Board and Category are
        /// non-null here because writeInLock only reaches this call after openBoardDir succeeded.
        /// If no board row matches the name, nothing is written. Any exception, including one from
        /// a null Title, is swallowed.
        /// </summary>
        private static void writeThreadInfoToQmergeDB(Thread thread, FileInfo xenoSqlFile)
        {
            if (thread.LastReadPosition == -1)
            {
                return;
            }
            // The clamp changes the thread itself, which keeps new_lines from going negative. For
            // example, 100 posts with a mark of 105 becomes a mark of 100 and 0 new lines.
            if (thread.LocalCount < thread.LastReadPosition)
            {
                thread.LastReadPosition = thread.LocalCount;
            }

            string xenoSql = xenoSqlFile.FullName;
            if (! (new FileInfo(xenoSql).Exists))
            {
                return;
            }

            //db
            try
            {
                using (SQLiteConnection sqlite = new SQLiteConnection("Data Source=" + xenoSql))
                {

                    sqlite.Open();

                    int board_id = -1;

                    using (SQLiteCommand sqliteCmd = sqlite.CreateCommand())
                    {
                        sqliteCmd.CommandText = "select board_id from board where board_name=@board_name";
                        // The board is looked up by the name "<category>\<board>", the same pair
                        // of names used for the folder path.
                        sqliteCmd.Parameters.AddWithValue("@board_name", thread.Board.Category.Name + "\\" + thread.Board.Name);
                        using (SQLiteDataReader reader = sqliteCmd.ExecuteReader())
                        {
                            // If several board rows share the name, the last one read wins.
                            while (reader.Read())
                            {
                                board_id = reader.GetInt32(0);
                            }
                        }
                    }


                    if (board_id == -1)
                    {
                        return;
                    }

                    // Uncommitted, the delete is rolled back when the connection closes.
                    SQLiteTransaction transaction = sqlite.BeginTransaction();

                    using (SQLiteCommand sqliteCmd = sqlite.CreateCommand())
                    {
                        // The delete followed by an insert in the same transaction replaces any
                        // existing row for this dat name on this board.
                        sqliteCmd.CommandText = "delete from thread where board_id=@board_id and datname=@datname";
                        sqliteCmd.Parameters.AddWithValue("@board_id", board_id.ToString());
                        sqliteCmd.Parameters.AddWithValue("@datname", thread.Id);
                        sqliteCmd.ExecuteNonQuery();
                    }


                    using (SQLiteCommand sqliteCmd = sqlite.CreateCommand())
                    {

                        sqliteCmd.CommandText = "insert INTO thread (datname, title, lines, view_pos, new_lines, last_modified, state, read_pos, board_id) VALUES(@datname, @title, @lines, @view_pos, @new_lines, @last_modified, @state, @read_pos, @board_id)";
                        sqliteCmd.Parameters.AddWithValue("@datname", thread.Id);
                        // Ampersands in titles are stored escaped as &amp;.
                        sqliteCmd.Parameters.AddWithValue("@title", thread.Title.Replace("&", "&amp;"));
                        sqliteCmd.Parameters.AddWithValue("@lines", thread.LocalCount.ToString());
                        sqliteCmd.Parameters.AddWithValue("@view_pos", thread.CurrentPosition.ToString());
                        // For example, LocalCount 120 and LastReadPosition 100 store 20 new lines.
                        sqliteCmd.Parameters.AddWithValue("@new_lines", (thread.LocalCount - thread.LastReadPosition).ToString());
                        sqliteCmd.Parameters.AddWithValue("@last_modified", thread.LastModified);
                        sqliteCmd.Parameters.AddWithValue("@state", thread.State.ToString());
                        // read_pos is always stored as 0; the read mark is carried by new_lines
                        // instead.
                        sqliteCmd.Parameters.AddWithValue("@read_pos", "0");
                        sqliteCmd.Parameters.AddWithValue("@board_id", board_id.ToString());
                        sqliteCmd.ExecuteNonQuery();
                        Console.WriteLine(thread.Title + ":" + thread.CurrentPosition + ", " + (thread.LocalCount - thread.LastReadPosition));
                    }
                    transaction.Commit();
                }

            }
            catch (Exception)
            {
                //ignore
            }

        }

        /// <summary>
        /// Writes AbnList back as raw bytes. A null list, or a failure to open the file, ends the
        /// call without writing. Write errors are ignored, and the stream is closed in every case
        /// once it has been opened.
        /// </summary>
        private static void writeAbnInfo(FileInfo abnFileInfo, Thread thread)
        {
            if (thread.AbnList == null)
            {
                return;
            }

            FileStream stream = null;
            try
            {
                stream = !abnFileInfo.Exists ? abnFileInfo.Create() : abnFileInfo.OpenWrite();
            }
            catch
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            if (stream == null)
            {
                return;
            }

            try
            {
                if (thread.AbnList != null)
                {
                    byte[] abnLines = thread.AbnList.ToArray();
                    stream.Write(abnLines, 0, abnLines.Length);
                }
            }
            catch
            {
                //ignore
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Finds Logs\2ch\qmerge3.db under _logBaseFolder, creating the Logs and 2ch folders if
        /// they are missing but never the database itself. Returns null when the database doesn't
        /// exist or on any exception.
        /// </summary>
        private static FileInfo openXenoThreadSql(Thread thread)
        {
            if (thread == null)
            {
                return null;
            }

            FileInfo ret = null;

            try
            {
                var logs = _logBaseFolder.GetDirectories("Logs").FirstOrDefault();
                if (logs == null || !logs.Exists)
                {
                    logs = new DirectoryInfo(_logBaseFolder.FullName + "\\Logs");
                    logs.Create();
                }

                if (logs == null)
                {
                    return null;
                }

                var ch2 = logs.GetDirectories("2ch").FirstOrDefault();
                if (ch2 == null || !ch2.Exists)
                {
                    ch2 = new DirectoryInfo(logs.FullName + "\\2ch");
                    ch2.Create();
                }

                if (ch2 == null)
                {
                    return null;
                }

                var xenoSqlFile = new FileInfo(ch2.FullName + "\\qmerge3.db");
                if (!xenoSqlFile.Exists)
                {
                    return null;
                }

                ret = xenoSqlFile;
            }
            catch (Exception)
            {
                Console.WriteLine("error in openBoardDir");
            }
            return ret;
        }

        /// <summary>
        /// Resolves _logBaseFolder\Logs\2ch\&lt;category&gt;\&lt;board&gt;, creating each missing
        /// level. Returns null when the thread, its board, the board name, the category or the
        /// category name is null, or when an exception is thrown before ret is assigned.
        /// </summary>
        private static DirectoryInfo openBoardDir(Thread thread)
        {
            if (thread == null || thread.Board == null || thread.Board.Name == null || thread.Board.Category == null || thread.Board.Category.Name == null)
            {
                return null;
            }

            DirectoryInfo ret = null;

            try
            {
                var logs = _logBaseFolder.GetDirectories("Logs").FirstOrDefault();
                if (logs == null || !logs.Exists)
                {
                    logs = new DirectoryInfo(_logBaseFolder.FullName + "\\Logs");
                    logs.Create();
                }

                if (logs == null)
                {
                    return null;
                }

                var ch2 = logs.GetDirectories("2ch").FirstOrDefault();
                if (ch2 == null || !ch2.Exists)
                {
                    ch2 = new DirectoryInfo(logs.FullName + "\\2ch");
                    ch2.Create();
                }

                if (ch2 == null)
                {
                    return null;
                }

                // '/' is replaced by "$Slash" so a name can't add extra folder levels. For
                // example, category "a/b" becomes the folder "a$Slashb"; the board name below is
                // treated the same way.
                var category = new DirectoryInfo(ch2.FullName + "\\" + thread.Board.Category.Name.Replace("/", "$Slash"));
                if (!category.Exists)
                {
                    category.Create();
                }

                if (!category.Exists)
                {
                    return null;
                }

                ret = new DirectoryInfo(category.FullName + "\\" + thread.Board.Name.Replace("/", "$Slash"));

                if (!ret.Exists)
                {
                    ret.Create();
                }
            }
            catch (Exception)
            {
                Console.WriteLine("error in openBoardDir");
            }
            return ret;
        }


        /// <summary>
        /// Returns the existing &lt;Id&gt;.dat in the board folder, or a FileInfo for the path
        /// where it would be. Returns null only when boardDir is null.
        /// </summary>
        private static FileInfo openDatFile(Thread thread, DirectoryInfo boardDir)
        {
            if (boardDir == null)
            {
                return null;
            }

            var file = boardDir.GetFiles(thread.Id + ".dat").FirstOrDefault();
            if (file != null)
            {
                return file;
            }

            return new FileInfo(boardDir.FullName + "\\" + thread.Id + ".dat");
        }

        /// <summary>
        /// Works like openDatFile, but for &lt;Id&gt;.abn.
        /// </summary>
        private static FileInfo openAbnFile(Thread thread, DirectoryInfo boardDir)
        {
            if (boardDir == null)
            {
                return null;
            }

            var file = boardDir.GetFiles(thread.Id + ".abn").FirstOrDefault();
            if (file != null)
            {
                return file;
            }

            return new FileInfo(boardDir.FullName + "\\" + thread.Id + ".abn");
        }

        /// <summary>
        /// Works like openDatFile, but for &lt;Id&gt;.idx.
        /// </summary>
        private static FileInfo openIdxFile(Thread thread, DirectoryInfo boardDir)
        {
            if (boardDir == null)
            {
                return null;
            }

            var file = boardDir.GetFiles(thread.Id + ".idx").FirstOrDefault();
            if (file != null)
            {
                return file;
            }

            return new FileInfo(boardDir.FullName + "\\" + thread.Id + ".idx");
        }

        /// <summary>
        /// Inserts or replaces the thread's idxlist row in the board's BoardDB.db. Skips when
        /// LastReadPosition is -1 or the database file doesn't exist, since the database is never
        /// created here. Like the qmerge3.db writer, it clamps the read mark to LocalCount on the
        /// thread itself and swallows every exception.
        /// </summary>
        private static void writeThreadInfoToBoardDB(Thread thread, DirectoryInfo boardDir )
        {
            if (thread.LastReadPosition == -1)
            {
                return;
            }
            if (thread.LocalCount < thread.LastReadPosition)
            {
                thread.LastReadPosition = thread.LocalCount;
            }

            string boardDB = boardDir.FullName + "\\BoardDB.db";
            if (! (new FileInfo(boardDB).Exists))
            {
                return;
            }

            //db
            try
            {
                using (SQLiteConnection sqlite = new SQLiteConnection("Data Source=" + boardDB))
                using (SQLiteCommand sqliteCmd = sqlite.CreateCommand())
                {

                    sqlite.Open();
                    sqliteCmd.CommandText = "insert or replace INTO idxlist (datname, title, lines, view_pos, new_lines, last_modified, state, read_pos) VALUES(@datname, @title, @lines, @view_pos, @new_lines, @last_modified, @state, @read_pos)";
                    sqliteCmd.Parameters.AddWithValue("@datname", thread.Id);
                    sqliteCmd.Parameters.AddWithValue("@title", thread.Title.Replace("&", "&amp;"));
                    sqliteCmd.Parameters.AddWithValue("@lines", thread.LocalCount.ToString());
                    sqliteCmd.Parameters.AddWithValue("@view_pos", thread.CurrentPosition.ToString());
                    sqliteCmd.Parameters.AddWithValue("@new_lines", (thread.LocalCount - thread.LastReadPosition).ToString());
                    sqliteCmd.Parameters.AddWithValue("@last_modified", thread.LastModified);
                    sqliteCmd.Parameters.AddWithValue("@state", thread.State.ToString());
                    // As in the qmerge3.db writer, read_pos is always 0 and the read mark is
                    // carried by new_lines.
                    sqliteCmd.Parameters.AddWithValue("@read_pos", "0");
                    sqliteCmd.ExecuteNonQuery();
                    Console.WriteLine(thread.Title + ":" + thread.CurrentPosition + ", " + (thread.LocalCount - thread.LastReadPosition));
                }

            }
            catch (Exception)
            {
                //ignore
            }

        }

        /// <summary>
        /// Must be called before any other member that touches files, because all folder lookups
        /// start from this value.
        /// </summary>
        internal static void setLogBaseFolder(DirectoryInfo logBaseFolder)
        {
            _logBaseFolder = logBaseFolder;
        }
    }
}
