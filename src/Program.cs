/*
 * Start of niimbot-bt.exe. Without a verb it shows the check screen and menu; install, uninstall and
 * watch (the scheduled task's command) run directly. A following --pause, which the elevated relaunch
 * passes, keeps the window open until a key is pressed.
 */
using System;
using System.Linq;

namespace NiimbotBt
{
    static class Program
    {
        static int Main(string[] args)
        {
            int code;
            switch (args.FirstOrDefault())
            {
                case "install": code = Setup.Install(); break;
                case "uninstall": code = Setup.Uninstall(); break;
                case "watch": BtBridge.Watch(); code = 0; break;
                default: return Setup.Interactive();
            }
            if (args.Contains("--pause"))
            {
                Console.WriteLine(Setup.T("\nTaste drücken zum Schließen …", "\nPress any key to close …"));
                Console.ReadKey();
            }
            return code;
        }
    }
}
