// Stand-in for Windows' ping.exe (a host program), for the main program's self-check: "-n COUNT
// HOST" only waits about a second per count after the first, without sending anything.
using System;
using System.Threading;

static class Program
{
    static void Main(string[] args)
    {
        int count = 4;
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "-n") count = int.Parse(args[i + 1]);
        Thread.Sleep(Math.Max(0, count - 1) * 1000);
    }
}
