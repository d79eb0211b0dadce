using System;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanleLio.Tests
{
    /// <summary>
    /// A temporary folder whose files are written and read in Shift_JIS, as the browser keeps them;
    /// read text has "\n" line ends.
    /// </summary>
    class TestFolder
    {
        public static readonly Encoding Sjis = Encoding.GetEncoding("Shift_JIS");

        public DirectoryInfo Dir { get; private set; }

        public TestFolder()
        {
            Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        }

        public string Write(string name, string text)
        {
            var path = Path.Combine(Dir.FullName, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, Sjis);
            return path;
        }

        public string Read(string name)
        {
            return File.ReadAllText(Path.Combine(Dir.FullName, name), Sjis).Replace("\r\n", "\n");
        }
    }
}
