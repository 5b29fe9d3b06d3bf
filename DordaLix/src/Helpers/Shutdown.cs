/*
 * Runs the Windows shutdown command through a hidden cmd /C, either to force a restart or
 * power-off after 5 seconds or to log off at once. Process.Start returns without waiting for the
 * command to finish.
 */
using System.Diagnostics;

namespace DordaLix.Helpers
{
    public static  class Shutdown
    {
        public static void Restart()
        {
            StartShutDown("-f -r -t 5");
        }

        public static void LogOff()
        {
            StartShutDown("-l");
        }

        public static void Shut()
        {
            StartShutDown("-f -s -t 5");
        }

        private static void StartShutDown(string param)
        {
            ProcessStartInfo proc = new ProcessStartInfo();
            proc.FileName = "cmd";
            proc.WindowStyle = ProcessWindowStyle.Hidden;
            proc.Arguments = "/C shutdown " + param;
            Process.Start(proc);
        }
    }
}
