// Stand-in for Windows' ping.exe (a host program), for the main program's self-check: "-n COUNT
// HOST" prints a reply line and waits about a second per count, without sending anything.
using System;
using System.Threading;

static class Program
{
    static void Main(string[] args)
    {
        int count = 4;
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "-n") count = int.Parse(args[i + 1]);
        string host = args.Length > 0 ? args[args.Length - 1] : "127.0.0.1";
        for (int i = 0; i < count; i++)
        {
            Console.WriteLine("Reply from " + host + ": bytes=32 time<1ms TTL=128");
            if (i + 1 < count) Thread.Sleep(1000);
        }
    }
}
