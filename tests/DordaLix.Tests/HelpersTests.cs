/*
 * Tests the Zip, Directories, IniFile and DataBase helpers, each in its own temporary folder. The
 * zip cases build an archive with SharpZipLib whose entries hold "data of" plus the entry name,
 * then check what ExtractAll writes, counts and reports. The folder cases check which subfolders
 * Directories.Copy skips or replaces. The INI case overwrites values and reads them back, and the
 * database case expects a refused connection.
 */
using DordaLix.Helpers;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DordaLix.Tests
{
    public class HelpersTests
    {
        static string NewFolder()
        {
            string Folder = Path.Combine(Path.GetTempPath(), "DordaLixTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            return Folder;
        }

        static string MakeZip(string Folder, params string[] Names)
        {
            string ZipPath = Path.Combine(Folder, "setup_1.0.0.2.zip");
            // Disposing the ZipOutputStream finishes the archive and closes the file, so the
            // archive is complete before the path is returned.
            using (ZipOutputStream Stream = new ZipOutputStream(File.Create(ZipPath)))
            {
                foreach (string Name in Names)
                {
                    Stream.PutNextEntry(new ZipEntry(Name));
                    byte[] Data = System.Text.Encoding.UTF8.GetBytes("data of " + Name);
                    Stream.Write(Data, 0, Data.Length);
                }
            }
            return ZipPath;
        }

        [Fact]
        public void ZipExtractAllWritesTheFilesAndCountsThem()
        {
            string Folder = NewFolder();
            string ZipPath = MakeZip(Folder, "bin/Setting.ini", "Solvirex.exe");
            string Target = Path.Combine(Folder, "SolvirexSystem");
            List<string> Seen = new List<string>();

            Zip z = new Zip();
            z.OnZipFile += Filename => Seen.Add(Filename);
            // OnZipFile receives bare file names in entry order, while the extracted files keep
            // their folders: bin/Setting.ini lands in Target\bin\Setting.ini.
            int Count = z.ExtractAll(ZipPath, "", Target);

            Assert.Equal(2, Count);
            Assert.Equal(new[] { "Setting.ini", "Solvirex.exe" }, Seen);
            Assert.Equal("data of bin/Setting.ini", File.ReadAllText(Path.Combine(Target, "bin", "Setting.ini")));
        }

        [Fact]
        public void ZipExtractAllRefusesAnEntryOutsideTheTarget()
        {
            string Folder = NewFolder();
            string ZipPath = MakeZip(Folder, "../evil.txt");

            // Assert.Throws matches the exact type, so ExtractAll must throw a plain Exception for
            // an entry whose path climbs above the target. Nothing may be written next to the
            // target.
            Exception ex = Assert.Throws<Exception>(() => new Zip().ExtractAll(ZipPath, "", Path.Combine(Folder, "Target")));

            Assert.Contains("outside the destination", ex.Message);
            Assert.False(File.Exists(Path.Combine(Folder, "evil.txt")));
        }

        [Fact]
        public void DirectoriesCopySkipsTheListedFolders()
        {
            string Source = NewFolder(), Target = Path.Combine(NewFolder(), "Other");
            Directory.CreateDirectory(Path.Combine(Source, "Crystal", "x86"));
            Directory.CreateDirectory(Path.Combine(Source, "SQLServer"));
            File.WriteAllText(Path.Combine(Source, "readme.txt"), "r");
            File.WriteAllText(Path.Combine(Source, "Crystal", "x86", "cr.msi"), "c");
            File.WriteAllText(Path.Combine(Source, "SQLServer", "setup.exe"), "s");

            // The skip list is comma-delimited with commas at both ends. SQLServer is left out,
            // while Crystal\x86 is copied with its contents.
            Directories.Copy(Source, Target, true, ",SQLServer,DotNetFramewok,Version,");

            Assert.Equal("r", File.ReadAllText(Path.Combine(Target, "readme.txt")));
            Assert.Equal("c", File.ReadAllText(Path.Combine(Target, "Crystal", "x86", "cr.msi")));
            Assert.False(Directory.Exists(Path.Combine(Target, "SQLServer")));
        }

        [Fact]
        public void DirectoriesCopyRecreatesAnExistingCrruntimeFolder()
        {
            string Source = NewFolder(), Target = Path.Combine(NewFolder(), "Other");
            Directory.CreateDirectory(Path.Combine(Source, "crruntime"));
            Directory.CreateDirectory(Path.Combine(Target, "crruntime"));
            File.WriteAllText(Path.Combine(Source, "crruntime", "cr.msi"), "new");
            File.WriteAllText(Path.Combine(Target, "crruntime", "cr.msi"), "old");
            File.WriteAllText(Path.Combine(Target, "crruntime", "stale.dll"), "s");

            // A crruntime folder that already exists in the target is replaced rather than merged,
            // so its stale file is gone and cr.msi holds the new text.
            Directories.Copy(Source, Target, true);

            Assert.Equal("new", File.ReadAllText(Path.Combine(Target, "crruntime", "cr.msi")));
            Assert.False(File.Exists(Path.Combine(Target, "crruntime", "stale.dll")));
        }

        [Fact]
        public void DirectoriesCopyThrowsWhenTheSourceIsMissing()
        {
            Assert.Throws<DirectoryNotFoundException>(() => Directories.Copy(Path.Combine(NewFolder(), "none"), NewFolder(), true));
        }

        [Fact]
        public void IniFileWritesAndReadsValues()
        {
            IniFile Ini = new IniFile(Path.Combine(NewFolder(), "Setting.ini"));

            Ini.IniWriteValue("info", "servers", "old");
            Ini.IniWriteValue("lastinfo", "User", "راهبر سیستم");
            // Writing the same key again replaces its value. A key never written reads back as
            // empty text, and non-ASCII text survives the round trip.
            Ini.IniWriteValue("info", "servers", "old,.\\FardadSystem");

            Assert.Equal("old,.\\FardadSystem", Ini.IniReadValue("info", "servers"));
            Assert.Equal("راهبر سیستم", Ini.IniReadValue("lastinfo", "User"));
            Assert.Equal("", Ini.IniReadValue("info", "DataBaseFar"));
        }

        [Fact]
        public void DataBaseCheckConnectionRefusesAClosedPort()
        {
            string Err;

            // Connection Timeout=3 keeps the failing attempt short. CheckConnection must return
            // false and fill in the error text.
            Assert.False(DataBase.CheckConnection("Data Source=127.0.0.1," + Ports.Closed() + ";User ID=sa;Password=x;Connection Timeout=3", out Err));
            Assert.NotEqual("", Err);
        }
    }
}
