/*
 * Applies post-install settings. It can rename place 1 in the restored database, write server and
 * database lists into the setup's bin\Setting.ini and into a per-user ini under ApplicationData,
 * and then create a desktop shortcut. Page_Loaded copies the setup path, server, database name and
 * connection string from static members of other pages, so those values must be set before this
 * page loads. SaveSettings_Click reads the form and hands a closure to OnAction2, which runs
 * DoOtherConfig and then, if that returns true, CreateShortcut. SQL goes through ExecSQLCommand,
 * which shows errors in a message box and returns false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using DordaLix.Helpers;
using System.Net.Cache;
using System.ComponentModel;
using System.Data.SqlClient;
using IWshRuntimeLibrary;

namespace DordaLix.Pages
{
    /// <summary>
    /// Interaction logic for LockAndUserSetting.xaml
    /// </summary>
    public partial class LockAndUserSetting : Page, IPageResult
    {
        /// <summary>
        /// Filled only in Page_Loaded; each one is null until the page has loaded.
        /// </summary>
        String SetupPath;
        String Server;
        String RestoreDBName;
        String System32Path;
        String ConnectionString;

        public LockAndUserSetting()
        {
            InitializeComponent();
        }

        #region IPageResult Members

        /// <summary>
        /// Occurs when [on clicked].
        /// </summary>
        public event DoAction OnAction;
        public event DoChangeNextVisibleAndText DoChangeNextVisibleAndText;

        public event DoAction2 OnAction2;
        public event DoAction3 OnAction3;
        public event PageStatusChange OnPageStatusChanged;
        public PageStatus PageState
        {
            get { return PageStatus.Finish; }
        }

        public bool Validate()
        {
            return true;
        }

        public Action PendingJobs
        {
            get { return null; }
        }

        #endregion

        /// <summary>
        /// Result collects failures from every step, and each failure shows its own message box, so
        /// several messages can appear in one run. Result decides whether the ini files are written
        /// and whether the final success message appears. _doPrepareLock is used only in that final
        /// message check.
        /// </summary>
        protected bool DoOtherConfig(bool _doPrepareLock,
                                                    bool _doStoreNewDataBase,
                                                    bool _doRemoveOldSettings,
                                                    String _dBPersianName,
                                                    String PlaceDesc)
        {
            Boolean Result = true;

            // The database name goes into a bracketed identifier with each ] doubled, so a]b
            // becomes [a]]b], and a null name gives "use []". The description is passed as a
            // parameter and is written to both PlaceDesc and PlaceShortCut.
            if (PlaceDesc != "")
            {
                try
                {
                    // ExecSQLCommand handles its own SQL errors. This catch receives what escapes
                    // it, such as an exception from assigning an invalid connection string, which
                    // happens outside its try.
                    Result = this.ExecSQLCommand("use [" + (RestoreDBName ?? String.Empty).Replace("]", "]]") +
                                       "] Update SysPlace SET PlaceDesc = @PlaceDesc, PlaceShortCut = @PlaceDesc WHERE PlaceId = 1 ",
                                       ConnectionString,
                                       new SqlParameter("@PlaceDesc", PlaceDesc));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    Result = false;
                }
            }

            // All five checks run even after one of them fails, so the user sees every missing
            // value at once. A failure here, or a failed place update above, leaves Result false
            // and skips all ini writes.
            if (_doStoreNewDataBase)
            {
                if (SetupPath == null || SetupPath.Trim() == "")
                {
                    MessageBox.Show("مسیر نصب برنامه در تب اول وارد نشده است");
                    Result = false;
                }

                if (Server == null || Server.Trim() == "")
                {
                    MessageBox.Show("سرور انتخاب نشده است");
                    Result = false;
                }


                if (RestoreDBName == null || RestoreDBName.Trim() == "")
                {
                    MessageBox.Show("نام پایگاه داده جدید وارد نشده است");
                    Result = false;
                }


                if (_dBPersianName == null || _dBPersianName.Trim() == "")
                {
                    MessageBox.Show("نام فارسی پایگاه داده وارد نشده است");
                    Result = false;
                }

                // SetupPath is joined without a separator, so it must already end with one for
                // this path to resolve.
                if (!File.Exists(SetupPath + @"bin\Setting.ini"))
                {
                    MessageBox.Show("Setting.ini Not Found in " + SetupPath + @"bin\Setting.ini");
                    Result = false;
                }

                try
                {
                    if (Result)
                    {
                        String servers;
                        String DataBaseFar;
                        String DataBaseEng;

                        IniFile IDataBaseProfile = new IniFile(SetupPath + @"bin\Setting.ini");
                        String UserAppDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                                 @"\ArianErp\AErp.ini";
                        IniFile IDataBaseProfileInUserData = new IniFile(UserAppDataRoot);


                        // With removal on, each list holds only the new entry. Otherwise the entry
                        // is added after a comma: an existing servers value "srvA" with Server
                        // "srvB" becomes "srvA,srvB".
                        if (_doRemoveOldSettings)
                        {
                            servers = Server;
                            DataBaseFar = _dBPersianName;
                            DataBaseEng = RestoreDBName;
                        }
                        else
                        {
                            servers = IDataBaseProfile.
                                IniReadValue("info", "servers") + "," + Server;
                            DataBaseFar = IDataBaseProfile.
                                             IniReadValue("info", "DataBaseFar") +
                                         "," +
                                         _dBPersianName;
                            DataBaseEng = IDataBaseProfile.
                                             IniReadValue("info", "DataBaseEng") +
                                         "," + RestoreDBName;
                        }

                        IDataBaseProfile.IniWriteValue("info", "ShowMem", @"0");
                        IDataBaseProfile.IniWriteValue("info", "servers", servers);
                        IDataBaseProfile.IniWriteValue("info", "DataBaseFar", DataBaseFar);
                        IDataBaseProfile.IniWriteValue("info", "DataBaseEng", DataBaseEng);

                        // Recomputes the three values from the lastinfo section. The DataBaseEng
                        // variable is reused here for the Place list: in append mode it is the old
                        // lastinfo Place plus "," and PlaceDesc, and in removal mode it is
                        // RestoreDBName.
                        if (_doRemoveOldSettings)
                        {
                            servers = Server;
                            DataBaseFar = _dBPersianName;
                            DataBaseEng = RestoreDBName;
                        }
                        else
                        {
                            servers = IDataBaseProfile.IniReadValue("lastinfo", "servers") +
                                         "," + Server;
                            DataBaseFar = IDataBaseProfile.
                                             IniReadValue("lastinfo", "DataBaseFar") +
                                         "," +
                                         _dBPersianName;
                            DataBaseEng = IDataBaseProfile.
                                             IniReadValue("lastinfo", "Place") +
                                         "," + PlaceDesc;

                        }

                        IDataBaseProfile.IniWriteValue("info", "UserName", "راهبر سیستم");

                        // Both server and servers in lastinfo receive the same joined list.
                        IDataBaseProfile.IniWriteValue("lastinfo", "server", servers);
                        IDataBaseProfile.IniWriteValue("lastinfo", "servers", servers);
                        IDataBaseProfile.IniWriteValue("lastinfo", "DataBaseFar", DataBaseFar);
                        IDataBaseProfile.IniWriteValue("lastinfo", "Place", DataBaseEng);
                        IDataBaseProfile.IniWriteValue("lastinfo", "User", "راهبر سیستم");


                        // The per-user file gets a subset of the keys, and its servers and
                        // DataBaseFar values come from the lastinfo computation above. It gets no
                        // database-name or Place entries.
                        IDataBaseProfileInUserData.IniWriteValue("info", "UserName", "راهبر سیستم");
                        IDataBaseProfileInUserData.IniWriteValue("info", "ShowMem", @"0");
                        IDataBaseProfileInUserData.IniWriteValue("info", "servers", servers);
                        IDataBaseProfileInUserData.IniWriteValue("lastinfo", "server", servers);
                        IDataBaseProfileInUserData.IniWriteValue("lastinfo", "servers", servers);
                        IDataBaseProfileInUserData.IniWriteValue("lastinfo", "DataBaseFar", DataBaseFar);
                        IDataBaseProfileInUserData.IniWriteValue("lastinfo", "User", "راهبر سیستم");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    Result = false;
                }
            }
            // The caller always passes _doPrepareLock as true, so from SaveSettings_Click this
            // shows the success message exactly when Result is true.
            if (_doStoreNewDataBase || _doPrepareLock || PlaceDesc != "")
                if (Result)
                    MessageBox.Show(@"عملیات انجام شد");

            return true;
        }

        protected Boolean ExecSQLCommand(String Query, String ConnectionString)
        {
            // Passes an empty array rather than null, so the params overload adds no parameters.
            return ExecSQLCommand(Query, ConnectionString, new SqlParameter[0]);
        }

        /// <summary>
        /// Opens a new connection for each call, runs the query with a 90-second timeout and
        /// returns true once ExecuteNonQuery completes. On any exception thrown inside the try it
        /// shows the query text and the error, then returns false. The using block closes the
        /// connection on both paths.
        /// </summary>
        protected Boolean ExecSQLCommand(String Query, String ConnectionString, params SqlParameter[] Parameters)
        {
            using (SqlConnection Conn = new SqlConnection())
            {
                Conn.ConnectionString = ConnectionString;

                try
                {
                    Conn.Open();

                    using (SqlCommand Cmd = new SqlCommand(Query, Conn))
                    {
                        Cmd.CommandTimeout = 90;
                        if (Parameters != null)
                            Cmd.Parameters.AddRange(Parameters);
                        Cmd.ExecuteNonQuery();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Query: " + Query + "\r\n" + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Values are copied once, when the page loads. Changes made afterwards on the source pages
        /// are not seen unless Loaded fires again.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            SetupPath = ExtractZipFile.SetupDirPath;
            Server = DatabaseBackupSettings.SelectedServer;
            RestoreDBName = DatabaseBackupSettings.RestoreDBName;
            System32Path = ExtractZipFile.Sys32Path;
            ConnectionString = DataBaseUserSettings._MirilorErpConnectionString;
        }

        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // Form values are copied into locals before the closure is built, so the closure uses
            // the values present at the moment of the click.
            bool _doPrepareLock =
                true;
            bool _doStoreNewDataBase =
                DoStoreNewDataBaseInSettingFile.IsChecked.GetValueOrDefault();
            bool _doRemoveOldSettings =
                DoRemoveOldSettings.IsChecked.GetValueOrDefault();
            String _dBPersianName =
                DataBasePersianName.Text;
            String placeDesc =
                PlaceDesc.Text;

            Boolean res = false;

            // The closure ignores its parameter. The second argument is the caption text passed
            // along with the work.
            OnAction2(b =>
            {
                res = DoOtherConfig(_doPrepareLock,
                                          _doStoreNewDataBase,
                                          _doRemoveOldSettings,
                                          _dBPersianName,
                                          placeDesc);
                if (res)
                    CreateShortcut();
            }
                , "فرآیند تنظیمات کاربری و قفل ...");
        }

        /// <summary>
        /// Creates the shell automation object by late binding from a COM class id, then writes a
        /// desktop .lnk that points at the executable in the setup directory, with a working
        /// directory and a hotkey. Any exception is swallowed, so a failed shortcut produces no
        /// message.
        /// </summary>
        private void CreateShortcut()
        {
            try
            {
                // SpecialFolders.Item takes its key by ref as an object, so the folder name is
                // held in a local object variable.
                Object _Desktop = "Desktop";
                Type t = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));

                WshShell shell = (WshShell)Activator.CreateInstance(t);
                string lnkPath = (string)(shell.SpecialFolders.Item(ref _Desktop)) + "\\Solvirex.lnk";
                var shortcut = (IWshShortcut)shell.CreateShortcut(lnkPath);

                shortcut.Description = "Solvirex System";   // The description of the shortcut
                shortcut.Hotkey = "Ctrl+Shift+A";                  // The shortcut key combination assigned
                shortcut.WorkingDirectory = ExtractZipFile.SetupDirPath;   // The working directory of the target program
                shortcut.TargetPath = ExtractZipFile.SetupDirPath + "\\Solvirex.exe";
                // Save writes the .lnk file to disk; none of the property settings above take
                // effect until it runs.
                shortcut.Save();                                   // Save the shortcut
            }
            catch
            {
            }
        }
    }
}
