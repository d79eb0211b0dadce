// Stand-in for drarovik2ch.exe, the program of the Drarovik Style browser, which can't be had
// here. LanleLio starts it (with the thread URL to open) and waits at its own start while it runs;
// this one prints the arguments it was given and exits when Enter is pressed. The browser's files
// beside it are a small installation for LanleLio to read and write.
using System;

namespace DrarovikStyle
{
    static class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("drarovik2ch.exe " + string.Join(" ", args));
            Console.WriteLine("Enterで終了します。");
            Console.ReadLine();
        }
    }
}
