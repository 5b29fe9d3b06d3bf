/*
 * Wizard page that restores a SQL Server backup into a new database. The server name, the database
 * name and a connection string for master are captured into static fields when the user restores
 * or moves on, so they outlive this page. Restore first tests the connection on the UI thread,
 * then hands the restore to the window's background runner. Success is reported by raising Finish,
 * and failure through MainWindow._HasError and the red status text.
 */
using DordaLix.Helpers;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace DordaLix.Pages
{
    /// <summary>
    /// Interaction logic for DatabaseBackupSettings.xaml
    /// </summary>
    public partial class DatabaseBackupSettings : Page, IPageResult
    {
        /// <summary>
        /// Null until SetValues first runs.
        /// </summary>
        private static string _selectedServer;
        private static string _connectionString;
        private static string _restoreDBName;

        public static string SelectedServer { get { return DatabaseBackupSettings._selectedServer; } }
        public static string ConnectionString { get { return DatabaseBackupSettings._connectionString; } }
        public static string RestoreDBName { get { return DatabaseBackupSettings._restoreDBName; } }

        public DatabaseBackupSettings()
        {
            InitializeComponent();
        }

        public event DoAction OnAction;
        public event DoChangeNextVisibleAndText DoChangeNextVisibleAndText;
        public event DoAction2 OnAction2;
        public event DoAction3 OnAction3;
        public event PageStatusChange OnPageStatusChanged;

        public bool Validate()
        {
            SetValues();
            return true;
        }

        /// <summary>
        /// With no pending jobs Install does nothing here, and the Finish state leaves Next
        /// enabled.
        /// </summary>
        public Action PendingJobs { get { return null; } }
        public PageStatus PageState { get { return PageStatus.Finish; } }

        private void SetValues()
        {
            _selectedServer = ServerName.Text;
            _restoreDBName = NewDataBaseName.Text;
            // Uses Windows authentication, or login sa with the configured SA value. The catalog
            // is master because the target database does not exist yet. Example: server Srv with
            // Windows authentication gives Integrated Security=True;Persist Security
            // Info=True;Connection Timeout =4;Initial Catalog=master;Data Source=Srv.
            _connectionString = (WindowsAuthentication.IsChecked.GetValueOrDefault() ? "Integrated Security=True" : "Password=" + Generals.GetSA() + ";User ID=sa") +
                ";Persist Security Info=True;Connection Timeout =4;Initial Catalog=master;Data Source=" + _selectedServer;
        }

        private void BackupFileDialog_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();

            fileDialog.Filter = "backup file|*.bak";
            if (fileDialog.ShowDialog().GetValueOrDefault())
                BackupFilename.Text = fileDialog.FileName;
        }

        private void DoRestore_Click(object sender, RoutedEventArgs e)
        {
            SetValues();
            // The values are copied into locals on the UI thread, because the worker thread that
            // runs the restore can't read WPF controls.
            string ConnectionString = _connectionString;
            string BackupFile = BackupFilename.Text;
            string DBName = _restoreDBName;
            string error = "";
            if (!DataBase.CheckConnection(ConnectionString, out error))
            {
                ShowStatusBar("اتصال به پایگاه داده برقرار نیست.\r\n" + error);
                return;
            }
            // Runs on the window's background thread. On failure the flag makes the window show
            // its error box after the status text is set.
            OnAction2(res =>
            {
                if (RestoreDataBase(BackupFile, DBName, ExtractZipFile.DBPath, ConnectionString))
                    OnPageStatusChanged(this, PageStatus.Finish);
                else
                {
                    MainWindow._HasError = true;
                    ShowStatusBar("بازیابی پایگاه داده با خطا مواجه شد.");
                }
            }, "بازیابی پایگاه داده ...");
        }

        protected bool RestoreDataBase(string BackupFile, string DBName, string DBPath, string ConnectionString)
        {
            using (SqlConnection Con = new SqlConnection())
            {
                Con.ConnectionString = ConnectionString;
                try
                {
                    Directory.CreateDirectory(DBPath);
                    Con.Open();
                    using (DataTable Files = new DataTable())
                    using (SqlCommand Cmd = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @BackupFile", Con))
                    {
                        Cmd.Parameters.AddWithValue("@BackupFile", BackupFile);
                        using (SqlDataAdapter Adapter = new SqlDataAdapter(Cmd))
                            Adapter.Fill(Files);

                        string Move = "";
                        // Each row that FILELISTONLY returns is one file in the backup, and each
                        // gets a numbered MOVE clause that places it in DBPath. The new name is
                        // the database name, an underscore, the logical name and the original
                        // extension: database Sales with logical name Main_Data from x.mdf gives
                        // DBPath\Sales_Main_Data.mdf.
                        for (int i = 0; i < Files.Rows.Count; i++)
                        {
                            string LogicalName = (string)Files.Rows[i]["LogicalName"];
                            Move += ", MOVE @LogicalName" + i + " TO @PhysicalName" + i;
                            Cmd.Parameters.AddWithValue("@LogicalName" + i, LogicalName);
                            Cmd.Parameters.AddWithValue("@PhysicalName" + i, Path.Combine(DBPath, DBName + "_" + LogicalName + Path.GetExtension((string)Files.Rows[i]["PhysicalName"])));
                        }
                        // The database name can't be a parameter, so it is bracketed with any ]
                        // doubled, and the same command keeps @BackupFile and the MOVE parameters.
                        // Two files give ... WITH RECOVERY, MOVE @LogicalName0 TO @PhysicalName0,
                        // MOVE @LogicalName1 TO @PhysicalName1.
                        Cmd.CommandText = "RESTORE DATABASE [" + DBName.Replace("]", "]]") + "] FROM DISK = @BackupFile WITH RECOVERY" + Move;
                        // Zero removes the time limit, since a large restore can run long.
                        Cmd.CommandTimeout = 0;
                        Cmd.ExecuteNonQuery();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // When reached through DoRestore_Click, this box is shown from the worker
                    // thread.
                    MessageBox.Show(ex.Message);
                    return false;
                }
            }
        }

        private void ShowStatusBar(string Message)
        {
            ErrorMessage.Dispatcher.Invoke(() =>
            {
                ErrorMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                ErrorMessage.Visibility = System.Windows.Visibility.Visible;
                ErrorMessage.Text = Message;
            });
        }
    }
}
