/*
 * Tests the CommandPrompt helpers by running commands that leave a file behind and then checking
 * that file's text.
 */
using DordaLix.Helpers;
using System;
using System.IO;
using Xunit;

namespace DordaLix.Tests
{
    // Runs on the stand-ins stubs/cmd.exe and stubs/msiexec, which the README's test command puts on PATH.
    public class CommandPromptTests
    {
        static string NewFile(string Name)
        {
            // A fresh folder per call keeps the tests from reading each other's output.
            string Folder = Path.Combine(Path.GetTempPath(), "DordaLixTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            return Path.Combine(Folder, Name);
        }

        [Fact]
        public void RunCommandRunsTheCommand()
        {
            string FilePath = NewFile("done.txt");

            CommandPrompt.RunCommand("echo done > " + FilePath);

            Assert.Equal("done", File.ReadAllText(FilePath).Trim());
        }

        [Fact]
        public void RunCommandQuietAddsNoRestartButNotForSql()
        {
            string Setup = NewFile("vc_redist.txt"), Sql = NewFile("sqlexpress.txt");

            // The redirection comes first, so any arguments the helper appends end up in the
            // echoed text. The expected contents show -quiet /norestart added, and /norestart left
            // out for the command whose path names sqlexpress.
            CommandPrompt.RunCommandQuiet("echo setup > " + Setup);
            CommandPrompt.RunCommandQuiet("echo setup > " + Sql);

            Assert.Equal("setup -quiet /norestart", File.ReadAllText(Setup).Trim());
            Assert.Equal("setup -quiet", File.ReadAllText(Sql).Trim());
        }

        [Fact]
        public void RunCommandQuietStartsTheProgramWithItsArguments()
        {
            string FilePath = NewFile("touched");

            CommandPrompt.RunCommandQuiet("touch", FilePath);

            Assert.True(File.Exists(FilePath));
        }

        [Fact]
        public void RunMsiExecQuietInstallsQuietly()
        {
            string Log = Path.Combine(Environment.CurrentDirectory, "msiexec.log");
            // Deletes any old log so that only this test's two calls appear. The expected lines
            // show /qn for the first package, and /qn+ followed by the extra arguments for the
            // second.
            File.Delete(Log);

            CommandPrompt.RunMsiExecQuiet("CRRuntime_32bit.msi", "");
            CommandPrompt.RunMsiExecQuiet("SQLSysClrTypes.msi", "IACCEPTSQLNCLILICENSETERMS=YES");

            Assert.Equal(new[] { "/qn /i CRRuntime_32bit.msi", "/qn+ /i SQLSysClrTypes.msi IACCEPTSQLNCLILICENSETERMS=YES" }, File.ReadAllLines(Log));
            File.Delete(Log);
        }
    }
}
