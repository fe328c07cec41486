// Stand-in for the separate updater program (SmartClass_Student_UPDATER.exe) that the agent starts
// with SOURCE TARGET FINISHARG: it copies SOURCE over TARGET, retrying for up to 30 s while the
// agent still holds TARGET, then starts TARGET with FINISHARG.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SmartClass_Student_UPDATER
{
    internal static class Program
    {
        private const int RETRY_SECONDS = 30;

        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: SmartClass_Student_UPDATER SOURCE TARGET FINISHARG");
                return 2;
            }

            DateTime deadline = DateTime.UtcNow.AddSeconds(RETRY_SECONDS);
            while (true)
            {
                try
                {
                    File.Copy(args[0], args[1], true);
                    break;
                }
                catch (IOException ex)
                {
                    if (DateTime.UtcNow > deadline)
                    {
                        Console.Error.WriteLine("UPDATER COPY FAILED : " + ex.Message);
                        return 1;
                    }

                    Thread.Sleep(1000);
                }
            }

            Console.WriteLine("UPDATER COPIED : " + args[0] + " -> " + args[1]);
            Process.Start(args[1], args[2]);
            return 0;
        }
    }
}
