using System;
using System.Linq;
using System.Text;
using System.IO;

namespace BelmeTia.Helpers
{
    public class LogBasePathFinder
    {
        /// <summary>
        /// Reads LogBasePath from Drarovik2ch.ini in the app folder. Returns null when the file or a
        /// non-blank value is missing.
        /// </summary>
        public static string findPath(DirectoryInfo appDir)
        {
            var fileInfo = appDir.EnumerateFiles("Drarovik2ch.ini").FirstOrDefault();
            if (fileInfo == null)
            {
                return null; //not found
            }

            using (var reader = new StreamReader(fileInfo.FullName, Encoding.GetEncoding("Shift_JIS")))
            {
                while (! reader.EndOfStream)
                {
                    var buffer = reader.ReadLine();
                    // The first non-blank LogBasePath line wins; blank ones are skipped and the
                    // search continues.
                    if (buffer != null && buffer.StartsWith("LogBasePath="))
                    {
                        var path = buffer.Substring("LogBasePath=".Length);
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            return path.Trim();
                        }
                    }
                }
            }
            
            return null;
        }
    }
}
