/*
 * Starts external programs without a console window and blocks until each one exits. There are
 * three ways to start them: as a command string run through cmd.exe /c, as an executable started
 * directly with given arguments, or as a silent msiexec install of an MSI file. Every method
 * catches any failure and rethrows a new plain Exception that keeps only the original message, so
 * the original exception type and stack trace are lost to callers.
 */
using System;
using System.Diagnostics;

namespace DordaLix.Helpers
{
    public static class CommandPrompt
    {
         /// <summary>
         /// Wraps Command in quotes after /c, so Command `setup.exe /x` becomes `/c "setup.exe
         /// /x"`. UseShellExecute must stay false for CreateNoWindow to take effect.
         /// </summary>
         public static void RunCommand(string Command)
        {
            try
            {
                ProcessStartInfo p = new ProcessStartInfo();
                p.FileName = "cmd.exe";
                p.Arguments = "/c \"" + Command + "\"";
                p.UseShellExecute = false;

                p.CreateNoWindow = true;
                Process.Start(p).WaitForExit();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// When JustRun is false, the method appends " -quiet". It also appends " /norestart"
        /// unless the command text contains "sql", compared without regard to case. For example,
        /// "setup.exe" gives `/c "setup.exe" -quiet  /norestart`, while "SQLSetup.exe" gives `/c
        /// "SQLSetup.exe" -quiet `. When JustRun is true, it behaves exactly like RunCommand.
        /// </summary>
        public static void RunCommandQuiet(string Command, bool JustRun = false)
        {
            try
            {
                ProcessStartInfo p = new ProcessStartInfo();
                p.FileName = "cmd.exe";
                if (!JustRun)
                    p.Arguments = "/c \"" + Command + "\" -quiet " + (Command.ToLower().Contains("sql") ? "" : " /norestart");
                else
                    p.Arguments = "/c \"" + Command + "\"";
                p.UseShellExecute = false;
                p.CreateNoWindow = true;
                Process.Start(p).WaitForExit();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Starts Command itself as the executable rather than through cmd.exe, so Arguments are
        /// passed unchanged.
        /// </summary>
        public static void RunCommandQuiet(string Command, string Arguments)
        {
            try
            {
                ProcessStartInfo p = new ProcessStartInfo();
                p.FileName = Command;
                p.Arguments = Arguments;
                p.UseShellExecute = false;
                p.CreateNoWindow = true;
                Process.Start(p).WaitForExit();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Uses /qn+ when ExtraParams is not empty and /qn otherwise. For example, ("a.msi", "X=1")
        /// gives `/qn+ /i "a.msi" X=1`, and ("a.msi", "") gives `/qn /i "a.msi" `.
        /// </summary>
        public static void RunMsiExecQuiet(string Command, string ExtraParams)
        {
            try
            {
                Process myProcess = new Process();
                myProcess.StartInfo.FileName = "msiexec";
                myProcess.StartInfo.Arguments = string.Format((ExtraParams != "" ? "/qn+" : "/qn") + " /i \"{0}\" {1}", Command, ExtraParams);

                myProcess.Start();
                myProcess.WaitForExit();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }
}
