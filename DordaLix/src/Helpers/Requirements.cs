/*
 * Probes the machine for installer prerequisites: the .NET 4.x release, a named SQL Server
 * instance, 14.0 VC runtimes, report viewer and reporting runtimes, and SMO. Most checks read HKLM
 * under an explicit 32- or 64-bit registry view and turn any exception into false. The class also
 * builds the SQL Server setup configuration file from a template. It fills in placeholders, then
 * calls GetEmptyDirve, which calls GetTotalFreeSpaceMb in a loop to find a drive with enough space
 * and asks the user through WinForms dialogs when the default drive falls short.
 */
using IWshRuntimeLibrary;
using Microsoft.Win32;
using System;
using System.Data.Sql;
using System.IO;
using System.Linq;
using System.Windows;

namespace DordaLix.Helpers
{
    public static class Requirements
    {
        /// <summary>
        /// Plain string concatenation, so the result depends on BaseDirectory already ending in a
        /// separator.
        /// </summary>
        public static string SWResources { get { return AppDomain.CurrentDomain.BaseDirectory + @"Resources\"; } }
        /// <summary>
        /// Reads the registry again on every access, because it calls CheckSqlServer2017 each time.
        /// </summary>
        public static bool IsSql2012 { get { return CheckSqlServer2017(); } }

        /// <summary>
        /// Returns true only when the Release value is greater than 378389. A missing key or value
        /// throws on the dereference or the int cast, and the catch turns that into false.
        /// </summary>
        public static bool CheckDotNet45()
        {
            try
            {
                RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
                int version = (int)ndpKey.GetValue("Release");
                return version > 378389;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens HKLM in the view that matches the OS bitness, so a 32-bit process still sees
        /// 64-bit keys. Returns true when the SQL instance-names key has a value name containing a
        /// fixed instance substring, compared case-insensitively.
        /// </summary>
        public static bool CheckSqlServer2017()
        {
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    RegistryKey ndpKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", false);
                    return ndpKey != null && ndpKey.GetValueNames().Any(a => a.ToLower().Contains("fardadsystem"));
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Performs exactly the same lookup as CheckSqlServer2017.
        /// </summary>
        public static bool CheckSqlServer2008()
        {
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    RegistryKey ndpKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", false);
                    return ndpKey != null && ndpKey.GetValueNames().Any(a => a.ToLower().Contains("fardadsystem"));
                }
            }
            catch
            {
                return false;
            }
        }
        public static string CreateConfigFileForSQLServer(string dir)
        {
            string C = File.ReadAllText(dir);
            string Drive = "";

            C = C.Replace("{saPassword}", Generals.GetSA());
            C = C.Replace(@"{Domain\Username}", Environment.UserDomainName + @"\" + Environment.UserName);

            DriveInfo[] Dirves = DriveInfo.GetDrives();

            // Prefers C:\ whenever it appears in the drive list.
            for (int i = 0; i < Dirves.Length; i++)
            {
                if (Dirves[i].Name.ToLower() == "c:\\")
                    Drive = @"C:\";
            }

            // Otherwise uses the first listed drive. An empty drive list makes this index throw.
            if (Drive == "")
                Drive = Dirves[0].Name;


            // Requires at least 8000 MB free, measured in whole megabytes by GetTotalFreeSpaceMb.
            Drive = GetEmptyDirve(Drive, 8000, "جهت نصب SQLServer به حداقل 8 گیگابایت فضای خالی نیاز دارید. \r\nیک درایو دیگر را انتخاب کنید.");

            if (Drive == "")
                return "";

            C = C.Replace("{Drive}", Drive);

            // Overwrites TargetConfigurationFile.ini in the temp folder on every call.
            File.WriteAllText(Path.GetTempPath() + "TargetConfigurationFile.ini", C);
            return Path.GetTempPath() + "TargetConfigurationFile.ini";
        }

        /// <summary>
        /// Loops while Default has less free space than requiredSpace. Each time it shows
        /// ErrorMessage, then a folder browser, and takes only the root of the chosen folder:
        /// D:\Data\x becomes D:\, which matches DriveInfo.Name. Cancelling returns "". An unknown
        /// or not-ready drive reports -1, so it also fails the check and prompts again.
        /// </summary>
        static string GetEmptyDirve(string Default, long requiredSpace, string ErrorMessage)
        {
            while (true)
            {
                if (Requirements.GetTotalFreeSpaceMb(Default) < requiredSpace)
                {
                    System.Windows.Forms.MessageBox.Show(ErrorMessage, "حافظه ناکافی !", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information, System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.RtlReading);

                    using (System.Windows.Forms.FolderBrowserDialog FWD = new System.Windows.Forms.FolderBrowserDialog())
                    {
                        System.Windows.Forms.DialogResult f = FWD.ShowDialog();
                        if (f == System.Windows.Forms.DialogResult.OK)
                        {
                            Default = Path.GetPathRoot(FWD.SelectedPath);
                        }
                        else
                            return ("");
                    }
                }
                else
                    break;
            }

            return Default;
        }

        /// <summary>
        /// Matches driveName exactly and case-sensitively against names such as "C:\". Free bytes
        /// are divided down to whole MB, so 5,368,709,120 bytes gives 5120. Returns -1 when no
        /// ready drive matches.
        /// </summary>
        public static long GetTotalFreeSpaceMb(string driveName)
        {
            foreach (DriveInfo drive in System.IO.DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.Name == driveName)
                {
                    return drive.TotalFreeSpace / 1024 / 1024;
                }
            }
            return -1;
        }

        /// <summary>
        /// Enumerates SQL Server instances visible through SqlDataSourceEnumerator and compares the
        /// InstanceName column case-insensitively. A row with no instance name yields "", so
        /// passing "" matches such rows.
        /// </summary>
        public static bool CheckExistanceOfAnInstance(string InstanceName)
        {
            SqlDataSourceEnumerator instance = SqlDataSourceEnumerator.Instance;
            System.Data.DataTable dataSources = instance.GetDataSources();
            bool ret = false;
            for (int i = 0; i < dataSources.Rows.Count; i++)
            {
                if (dataSources.Rows[i]["InstanceName"].ToString().ToLower() == InstanceName.ToLower())
                    ret = true;
            }
            
            return ret;
        }

        /// <summary>
        /// First checks the debug\x64 key and returns true if it holds any value. Otherwise the
        /// WOW6432Node x64 key decides the result the same way. Any exception gives false.
        /// </summary>
        public static bool CheckVCRedistX64()
        {
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    bool Result = false;
                    RegistryKey ndpKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\debug\x64", false);
                    if (ndpKey != null)
                    {
                        Result = ndpKey.GetValueNames().Count() > 0;
                        if (Result)
                            return Result;
                    }
                    
                    ndpKey = hklm.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", false);
                    if (ndpKey != null)
                    {
                        return ndpKey.GetValueNames().Count() > 0;
                    }

                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Tries three keys in order: debug\x86 with any value, then Runtimes\x86, which also needs
        /// a value named "installed" in any case, then the WOW6432Node x86 key with any value.
        /// </summary>
        public static bool CheckVCRedistX86()
        {
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    bool Result = false;
                    RegistryKey ndpKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\debug\x86", false);
                    if (ndpKey != null)
                    {
                        Result = ndpKey.GetValueNames().Count() > 0;
                        if (Result)
                            return Result;
                    }
                    
                    ndpKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86", false);
                    if (ndpKey != null)
                    {
                        Result = ndpKey.GetValueNames().Count() > 0 && ndpKey.GetValueNames().Any(a=>a.ToLower() == "installed");
                        if (Result)
                            return Result;
                    }

                    ndpKey = hklm.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x86", false);
                    if (ndpKey != null)
                    {
                        return ndpKey.GetValueNames().Count() > 0;
                    }

                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An empty machine name opens the local HKLM. This first open sits outside the try, so an
        /// exception there propagates instead of returning false. Inside the try, the result is
        /// true if any one of the four listed subkeys exists.
        /// </summary>
        public static bool CheckReportViewer()
        {
            RegistryKey rk = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, String.Empty);
            if (rk != null)
            {
                try
                {
                    RegistryKey hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, String.Empty);
                    if (hklm != null)
                        if ((hklm.OpenSubKey(@"Software\Microsoft\ReportViewer\v2.0.50727") != null) || hklm.OpenSubKey(@"SOFTWARE\Microsoft\ReportViewer\v10.0") != null || (hklm.OpenSubKey(@"Software\Wow6432Node\Microsoft\.NETFramework\v2.0.50727\AssemblyFoldersEx\ReportViewer v10") != null) || (hklm.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\ReportViewer\v10.0") != null))
                            return true;
                        else
                            return false;
                    else
                        return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the 32-bit view when Generals.IsDemo is true or the OS is 32-bit. Returns true if
        /// the registry value name is exactly "CRRuntime32Version" (case-sensitive), or if the
        /// win32_x86 folder exists under either Program Files directory on C:.
        /// </summary>
        public static bool CheckCRRuntime32()
        {

            try
            {
                RegistryView view = !Generals.IsDemo && Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    RegistryKey ndpKey = hklm.OpenSubKey(@"SOFTWARE\SAP BusinessObjects\Crystal Reports for .NET Framework 4.0\Crystal Reports", false);
                    if (ndpKey != null)
                    {
                        if (ndpKey.GetValueNames().Any(a => a == "CRRuntime32Version"))
                            return true;
                    }

                    if (Directory.Exists(@"C:\Program Files (x86)\SAP BusinessObjects\Crystal Reports for .NET Framework 4.0\Common\SAP BusinessObjects Enterprise XI 4.0\win32_x86"))
                        return true;

                    if (Directory.Exists(@"C:\Program Files\SAP BusinessObjects\Crystal Reports for .NET Framework 4.0\Common\SAP BusinessObjects Enterprise XI 4.0\win32_x86"))
                        return true;

                    return false;
                }
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// Returns true if the key has a value named exactly "CRRuntime64Version". The fallback
        /// folder check looks only under Program Files (x86).
        /// </summary>
        public static bool CheckCRRuntime64()
        {

            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    RegistryKey ndpKey = hklm.OpenSubKey(@"SOFTWARE\SAP BusinessObjects\Crystal Reports for .NET Framework 4.0\Crystal Reports", false);
                    if (ndpKey != null)
                    {
                        if (ndpKey.GetValueNames().Any(a => a == "CRRuntime64Version"))
                            return true;
                    }

                    if (Directory.Exists(@"C:\Program Files (x86)\SAP BusinessObjects\Crystal Reports for .NET Framework 4.0\Common\SAP BusinessObjects Enterprise XI 4.0\win64_x64"))
                        return true;

                    return false;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Always reads the 32-bit registry view. Returns true when the SMO CurrentVersion key has
        /// a value named exactly "Version".
        /// </summary>
        public static bool CheckSMO32()
        {

            try
            {
                RegistryView view = RegistryView.Registry32;
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    RegistryKey ndpKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\SharedManagementObjects\CurrentVersion", false);
                    if (ndpKey != null)
                    {
                        if (ndpKey.GetValueNames().Any(a => a == "Version"))
                            return true;
                    }

                    return false;
                }
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// Same check as CheckSMO32 but always reads the 64-bit registry view.
        /// </summary>
        public static bool CheckSMO64()
        {

            try
            {
                RegistryView view = RegistryView.Registry64;
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    RegistryKey ndpKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\SharedManagementObjects\CurrentVersion", false);
                    if (ndpKey != null)
                    {
                        if (ndpKey.GetValueNames().Any(a => a == "Version"))
                            return true;
                    }

                    return false;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Reads the WOW6432Node path explicitly. Returns true only when its "Path" value exists
        /// and is not empty.
        /// </summary>
        public static bool CheckCrystalReport2008Sp3()
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                {
                    RegistryKey ndpKey = hklm.OpenSubKey(@"SOFTWARE\Wow6432Node\Business Objects\Suite 12.0\Crystal Reports", false);
                    if (ndpKey != null)
                    {
                        object o = ndpKey.GetValue("Path");
                        return o != null && o.ToString() != "";
                        }
                    return false;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Checks the DLL at fixed paths under both Program Files directories on drive C: only.
        /// </summary>
        public static bool CheckStimulReport()
        {
            string path = @"C:\Program Files (x86)\Stimulsoft Reports.Net 2012.1 Trial\Bin\Stimulsoft.Base.dll";
            string path2 = @"C:\Program Files\Stimulsoft Reports.Net 2012.1 Trial\Bin\Stimulsoft.Base.dll";
            if (File.Exists(path)) return true;
            else if (File.Exists(path2)) return true;
            else return false;
        }
    }
}
