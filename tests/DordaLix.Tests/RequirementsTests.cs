/*
 * Tests the Requirements checks by placing values in the LocalMachine registry for the length of
 * one assertion. It also tests the SQL Server config template filler and the free-space lookup.
 */
using DordaLix.Helpers;
using Microsoft.Win32;
using System;
using System.IO;
using Xunit;

namespace DordaLix.Tests
{
    // Runs on Mono's registry; every key a test makes, it removes.
    public class RequirementsTests
    {
        static void WithValue(string KeyPath, string Name, object Value, Action Check)
        {
            string Made = null;
            string[] Parts = KeyPath.Split('\\');
            // Finds the shallowest missing key on the path. For A\B\C where only A exists, Made
            // becomes A\B and the loop stops, so deleting that tree later removes both B and C. If
            // every key already exists, Made stays null and only the value is deleted.
            for (int i = 1; i <= Parts.Length && Made == null; i++)
                using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(string.Join("\\", Parts, 0, i)))
                    if (Key == null)
                        Made = string.Join("\\", Parts, 0, i);
            try
            {
                using (RegistryKey Key = Registry.LocalMachine.CreateSubKey(KeyPath))
                    Key.SetValue(Name, Value);
                // Runs inside try so the registry is restored even when the assertion fails.
                Check();
            }
            finally
            {
                if (Made != null)
                    Registry.LocalMachine.DeleteSubKeyTree(Made);
                else
                    using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(KeyPath, true))
                        Key.DeleteValue(Name);
            }
        }

        [Theory]
        [InlineData(461808, true)]
        [InlineData(378389, false)]
        public void CheckDotNet45WantsAReleaseAbove378389(int Release, bool Expected)
        {
            // 461808 must pass and 378389 must fail, so the release has to be strictly greater
            // than 378389.
            WithValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", Release,
                () => Assert.Equal(Expected, Requirements.CheckDotNet45()));
        }

        [Fact]
        public void CheckSqlServer2017FindsTheFardadSystemInstance()
        {
            // The check fails before the value exists. While the value exists, IsSql2012 must read
            // true.
            Assert.False(Requirements.CheckSqlServer2017());
            WithValue(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", "FARDADSYSTEM", "MSSQL14.FARDADSYSTEM",
                () => Assert.True(Requirements.IsSql2012));
        }

        [Fact]
        public void CreateConfigFileForSQLServerFillsTheTemplate()
        {
            string Template = Path.GetTempFileName();
            File.WriteAllText(Template, "SAPWD=\"{saPassword}\"\nSQLSYSADMINACCOUNTS=\"{Domain\\Username}\"\nINSTALLSHAREDDIR=\"{Drive}Program Files\"\n");

            // Each placeholder is replaced: {saPassword} by the SA setting, {Domain\Username} by
            // the current domain and user, and {Drive} by the first drive's root.
            string Config = File.ReadAllText(Requirements.CreateConfigFileForSQLServer(Template));

            Assert.Equal("SAPWD=\"" + Generals.GetSA() + "\"\nSQLSYSADMINACCOUNTS=\"" + Environment.UserDomainName + "\\" + Environment.UserName + "\"\nINSTALLSHAREDDIR=\"" + DriveInfo.GetDrives()[0].Name + "Program Files\"\n", Config);
            Assert.Equal("Sa@Solvirex1402", Generals.GetSA());
        }

        [Fact]
        public void GetTotalFreeSpaceMbOfAnUnknownDriveIsMinusOne()
        {
            Assert.Equal(-1, Requirements.GetTotalFreeSpaceMb("Q:\\"));
        }
    }
}
