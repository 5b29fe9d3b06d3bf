/*
 * Settings page that prepares SQL Server logins, database users and roles for a chosen database.
 * Page_Loaded copies the server connection string from DatabaseBackupSettings and builds the
 * static MirilorERP connection string. GetDataBases_Click fills the database list through GetDBs
 * inside an OnAction2 callback. DoSetting_Click checks the connection, raises Finish, and runs
 * SQLSetting in another OnAction2 callback. SQLSetting sends a fixed sequence of T-SQL batches
 * through ExecSQLCommand, each on its own connection, and stops at the first batch that fails.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System;
using System.Data.SqlClient;

namespace DordaLix.Pages
{
    /// <summary>
    /// Interaction logic for DataBaseUserSettings.xaml
    /// </summary>
    public partial class DataBaseUserSettings : Page, IPageResult
    {
        /// <summary>
        /// Built by GetConnectionString; the last step of SQLSetting uses it, so that step runs as
        /// the MirilorERP login rather than over the admin connection.
        /// </summary>
        public static string _MirilorErpConnectionString = "";
        private string _CurrentServer;
        private string _SAPassword;
        /// <summary>
        /// Empty until Page_Loaded copies it; both click handlers copy it into a local before
        /// handing work to OnAction2.
        /// </summary>
        private string _ConnectionString = "";
        public Action PendingJobs { get { return null; } }
        public event DoAction OnAction;
        public event DoChangeNextVisibleAndText DoChangeNextVisibleAndText;
        public event DoAction2 OnAction2;
        public event DoAction3 OnAction3;
        public event PageStatusChange OnPageStatusChanged;
        /// <summary>
        /// Always InProgress; completion is signalled instead by raising OnPageStatusChanged with
        /// Finish in DoSetting_Click.
        /// </summary>
        public PageStatus PageState { get { return PageStatus.InProgress; } }



        public bool Validate()
        {
            return true;
        }

        public DataBaseUserSettings()
        {
            InitializeComponent();
        }

        private void DoSetting_Click(object sender, RoutedEventArgs e)
        {
            // Control values are read here into locals, so the callback given to OnAction2 needs
            // no control access.
            String CurrentDatabase;
            string ConnectionString = _ConnectionString;
            bool IsCreateUserOnServer = CreateUserOnServer.IsChecked.GetValueOrDefault();
            bool IsCreateUserOnDataBase = CreateUserOnDataBase.IsChecked.GetValueOrDefault();
            string error = "";
            // The connection is checked first; on failure the red status shows the returned error
            // text and no status change is raised.
            if (!DordaLix.Helpers.DataBase.CheckConnection(ConnectionString, out error))
            {
                ShowStatusBar("اتصال به پایگاه داده برقرار نیست.\r\n" + error,true);
                return;
            }
            // Raised before SQLSetting runs, whatever its outcome.
            OnPageStatusChanged(this, PageStatus.Finish);
            CurrentDatabase = CurrentDatabases.Text;
            OnAction2(res =>
            {
                // ChangeSaPass is passed as false, so the sa password branch of SQLSetting is
                // never taken from this handler.
                if (!SQLSetting(false, CurrentDatabase, Generals.GetAR(), Generals.GetSUP(), Generals.GetAD(), IsCreateUserOnServer, _SAPassword, IsCreateUserOnDataBase, ConnectionString))
                {
                    ShowStatusBar("انجام عملیات با خطا مواجه شد.",true);
                }
            }, "اعمال تنظیمات ...");
        }

        
        /// <summary>
        /// Both branches go through ErrorMessage.Dispatcher.Invoke, so it can be called from the
        /// worker callback; errors show in red, other messages in black, and an empty message
        /// leaves the bar visible but blank.
        /// </summary>
        private void ShowStatusBar(string Message, bool IsError)
        {
            if (IsError)
            {
                ErrorMessage.Dispatcher.Invoke(() =>
                {
                    ErrorMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    ErrorMessage.Visibility = System.Windows.Visibility.Visible;
                    ErrorMessage.Text = Message;
                });
            }

            else
            {
                ErrorMessage.Dispatcher.Invoke(() =>
                {
                    ErrorMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                    ErrorMessage.Visibility = System.Windows.Visibility.Visible;
                    ErrorMessage.Text = Message;
                });
            }
        }
        private void HideStatusbar()
        {
            // Sets the control directly without the dispatcher, so it must run on the UI thread.
            ErrorMessage.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Doubles closing brackets so the value can sit inside a [ ] delimited identifier, e.g.
        /// "a]b" becomes "a]]b"; null becomes an empty name.
        /// </summary>
        private static string EscapeName(string Value)
        {
            return (Value ?? "").Replace("]", "]]");
        }

        /// <summary>
        /// Doubles single quotes for a quoted T-SQL literal, e.g. "O'Neil" becomes "O''Neil"; null
        /// becomes an empty literal.
        /// </summary>
        private static string EscapeLiteral(string Value)
        {
            return (Value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Steps run in a fixed order, each as a separate batch on a new connection with no
        /// enclosing transaction, so a false result leaves every earlier step applied.
        /// </summary>
        protected bool SQLSetting(bool ChangeSaPass,string CurrentDatabases, string AR, string SUP, string AD, bool CreateMirilorUserToServer, string SA, bool CreateMirilorUserToDataBase, string ConnectionString)
        {
            // Clears the status text before the first step.
            ShowStatusBar("", false);

            if (ChangeSaPass)
            {
                ShowStatusBar("تغیر پسورد sa", false);
                if (!ExecSQLCommand("USE [master] ALTER LOGIN [sa] WITH PASSWORD=N'" + EscapeLiteral(SA) + "' ,CHECK_EXPIRATION=OFF, CHECK_POLICY=OFF", ConnectionString))
                    return false;
            }

            // Creates the MirilorERP login with sysadmin, then the mirilor_spexecutor role in the
            // chosen database, then the AS, sup and Admin logins with matching users there. The
            // role must exist before AS and sup are added to it. In the AS step, && means the
            // rename batch runs only when both creation batches succeed.
            if (CreateMirilorUserToServer)
            {
                //creat arianerp user

                ShowStatusBar("ایجاد کاربر MirilorERP در سرور", false);

                // IF NOT EXISTS makes a rerun skip the creation, so an existing login keeps its
                // old password.
                if (!ExecSQLCommand(@"USE [master] 
                                    IF NOT EXISTS (SELECT * FROM sys.syslogins WHERE NAME = 'MirilorERP')
                                        CREATE LOGIN [MirilorERP] WITH PASSWORD=N'" + EscapeLiteral(AR) + "', DEFAULT_DATABASE=[master], CHECK_EXPIRATION=OFF, CHECK_POLICY=OFF ", ConnectionString))
                    return false;

                // The sysadmin membership is added on every run, not only when the login was just
                // created.
                if (!ExecSQLCommand(@" EXEC master..sp_addsrvrolemember @loginame = N'MirilorERP', @rolename = N'sysadmin' ", ConnectionString))
                    return false;

                // The role and its database-wide EXECUTE grant are created only when no SQL role
                // of that name exists in the chosen database.
                if (!ExecSQLCommand(@"USE[" + EscapeName(CurrentDatabases) + @"]
                                    IF NOT EXISTS(SELECT * FROM sysusers WHERE issqlrole = 1 AND NAME = 'mirilor_spexecutor')
                                    BEGIN
                                        CREATE ROLE mirilor_spexecutor
                                        GRANT EXECUTE TO mirilor_spexecutor
                                    END ", ConnectionString))
                    return false;

                //Create AS user
                if (!(ExecSQLCommand(@"USE [master] 
                                        IF NOT EXISTS (SELECT * FROM sys.syslogins WHERE NAME = 'AS')
                                            CREATE LOGIN [AS] WITH PASSWORD = " + Generals.GetAS() + @" HASHED ,DEFAULT_DATABASE =[master], CHECK_EXPIRATION = OFF, CHECK_POLICY = OFF ", ConnectionString)
                    && ExecSQLCommand(@" USE[" + EscapeName(CurrentDatabases) + @"]
                                    IF NOT EXISTS(SELECT * FROM sysusers where  NAME = 'AS')
                                        CREATE USER [AS] FOR LOGIN [AS]
                    
                                    EXEC sp_addrolemember N'db_backupoperator', N'AS'
                                    EXEC sp_addrolemember N'db_datareader', N'AS'
                                    EXEC sp_addrolemember N'db_datawriter', N'AS'
                                    EXEC sp_addrolemember N'mirilor_spexecutor', N'AS'
                                    EXEC sp_addrolemember N'db_ddladmin', N'AS'
                                    EXEC master..sp_addsrvrolemember @loginame = N'AS', @rolename = N'bulkadmin'
                                    EXEC master..sp_addsrvrolemember @loginame = N'AS', @rolename = N'dbcreator'

                                    EXEC('USE MASTER GRANT VIEW SERVER STATE TO[AS]')  ", ConnectionString))
                   || !ExecSQLCommand(@" USE[" + EscapeName(CurrentDatabases) + @"]
                                     ALTER LOGIN [as] WITH NAME = [as];
                                     ALTER USER[as] WITH NAME = [as];
                                     ALTER USER[as] WITH Login = [as];", ConnectionString))
                    return false;

                //create sup user
                if (!ExecSQLCommand(@" USE [master] 
                                     IF NOT EXISTS (SELECT * FROM sys.syslogins WHERE NAME = 'sup')
                                         CREATE LOGIN [sup] WITH PASSWORD=N'" + EscapeLiteral(SUP) + "', DEFAULT_DATABASE=[master], CHECK_EXPIRATION=OFF, CHECK_POLICY=OFF ", ConnectionString)
                    || !ExecSQLCommand(@"USE[" + EscapeName(CurrentDatabases) + @"]
                                      IF NOT EXISTS(SELECT * FROM sysusers where  NAME = 'sup')
                                          CREATE USER [sup] FOR LOGIN [sup]
                                       EXEC sp_addrolemember N'db_datareader', N'sup'
                                       EXEC sp_addrolemember N'db_datawriter', N'sup'
                                       EXEC sp_addrolemember N'mirilor_spexecutor', N'sup' ", ConnectionString))
                    return false;

                //create Admin
                if (!ExecSQLCommand(@"USE [master] 
                                    IF NOT EXISTS (SELECT * FROM sys.syslogins WHERE NAME = 'Admin')
                                        CREATE LOGIN [Admin] WITH PASSWORD=N'" + EscapeLiteral(AD) + "', DEFAULT_DATABASE=[master], CHECK_EXPIRATION=OFF, CHECK_POLICY=OFF ", ConnectionString)
                    || !ExecSQLCommand(@"USE[" + EscapeName(CurrentDatabases) + @"]
                                     IF NOT EXISTS(SELECT * FROM sysusers where  NAME = 'Admin')
                                          CREATE USER[Admin] FOR LOGIN[Admin]
                                    EXEC master..sp_addsrvrolemember @loginame = N'Admin', @rolename = N'sysadmin' ", ConnectionString))
                    return false;
            }

            // A cursor walks every database in master..sysdatabases. In each one holding a user
            // table named SysFlowsEntity and no MirilorErp user, it creates that user with dbo
            // schema and db_owner. This needs the MirilorERP login to exist, from the branch above
            // or a previous run. The second batch then runs the ALTER statements on that login and
            // user in the chosen database.
            if (CreateMirilorUserToDataBase)
            {
                ShowStatusBar("ایجاد کاربر MirilorERP در دیتابیس ها", false);
                //create MirilorErp user on all datbase with dbo access
                if (!ExecSQLCommand(@"Declare @DBName nvarchar(100) Declare DBCursor cursor For   SELECT name   FROM master..sysdatabases  Open DBCursor  Fetch Next From DBCursor into  @DBName  While @@FETCH_STATUS = 0  Begin   exec('  if exists(select * from ['+@DBName+'].dbo.Sysobjects where xtype = ''U'' and name = ''SysFlowsEntity'' ) BEGIN IF not exists(select * from ['+@DBName+'].dbo.sysusers where name = ''MirilorErp'') BEGIN use ['+@DBName+'] CREATE USER [MirilorErp] FOR LOGIN [MirilorErp] WITH DEFAULT_SCHEMA=[dbo] EXEC sp_addrolemember N''db_owner'', N''MirilorErp''END	END ')  Fetch Next From DBCursor into   @DBName  End Close DBCursor Deallocate DBCursor ", ConnectionString)
                    || !ExecSQLCommand(@" USE[" + EscapeName(CurrentDatabases) + @"]
                                     ALTER LOGIN MirilorERP WITH NAME = MirilorERP;
                                     ALTER USER MirilorERP WITH NAME = MirilorERP;
                                     ALTER USER MirilorERP WITH Login = MirilorERP;", ConnectionString))
                    return false;
            }

            if (CreateMirilorUserToServer)
            {
                // Runs last, through _MirilorErpConnectionString, and disables sa only when a
                // database with the chosen name exists.
                if (!ExecSQLCommand(@"USE [master] 
                if exists(select * from sysdatabases where name = '" + EscapeLiteral(CurrentDatabases) + @"')
                    ALTER LOGIN[sa] DISABLE", _MirilorErpConnectionString))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Stores the result in the static field instead of returning it. E.g. AR "p", database
        /// "Sales", server "SRV" gives "Password=p;Persist Security Info=True;User
        /// ID=MirilorERP;Connection Timeout =4;Initial Catalog=Sales;Data Source=SRV".
        /// </summary>
        public void GetConnectionString(string CurrentDatabases, string AR)
        {
            _MirilorErpConnectionString = "Password=" + AR + ";Persist Security Info=True;User ID=MirilorERP;Connection Timeout =4;Initial Catalog=" + CurrentDatabases + ";Data Source=" + DatabaseBackupSettings.SelectedServer;
        }

        /// <summary>
        /// Sends the whole text as one batch, so a leading USE switches the database for the rest
        /// of that batch. Any exception from opening or executing is shown in a message box and
        /// turned into false.
        /// </summary>
        protected bool ExecSQLCommand(string Query, string ConnectionString)
        {

            // The using block closes and disposes the connection on every path, including the
            // early returns.
            using (SqlConnection Con = new SqlConnection())
            {
                Con.ConnectionString = ConnectionString;
                try
                {
                    Con.Open();
                    using (SqlCommand Cmd = new SqlCommand(Query, Con))
                    {
                        Cmd.ExecuteNonQuery();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return false;
                }
            }
        }

        protected string[] GetDBs(string ConnectionString)
        {


            using (SqlConnection Con = new SqlConnection())
            {
                Con.ConnectionString = ConnectionString;
                try
                {
                    Con.Open();
                    // dbid > 4 skips the four system databases (master, tempdb, model, msdb);
                    // names come back sorted.
                    using (SqlCommand Cmd = new SqlCommand("select name from sysdatabases where dbId > 4 order by name", Con))
                    {
                        using (SqlDataAdapter Adapter = new SqlDataAdapter(Cmd))
                        {
                            using (DataTable Table = new DataTable())
                            {
                                Adapter.Fill(Table);
                                if (Table == null)
                                    return null;

                                // The array matches the row count, so a server with no user
                                // databases yields an empty array, not null.
                                string[] Result = new string[Table.Rows.Count];
                                for (int i = 0; i < Table.Rows.Count; i++)
                                    Result[i] = (string)Table.Rows[i]["name"];
                                return Result;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    // Null is the error signal that GetDataBases_Click checks for.
                    return null;
                }
            }
        }

        private void GetDataBases_Click(object sender, RoutedEventArgs e)
        {
            // Cleared on the UI thread before the callback starts adding items.
            CurrentDatabases.Items.Clear();
            string ConnectionString = _ConnectionString;
            OnAction2(res =>
            {
                string[] DataBases;
                DataBases = GetDBs(ConnectionString);
                if (DataBases == null)
                {
                    // On a failed query the shared error flag is set and the list stays empty.
                    MainWindow._HasError = true;
                    return;
                }
                for (int i = 0; i < DataBases.Length; i++)
                {
                    // Dispatcher.Invoke waits for the delegate to finish, so the captured loop
                    // variable i is read before the loop advances it.
                    CurrentDatabases.Dispatcher.Invoke(() =>
                    {
                        CurrentDatabases.Items.Add(DataBases[i]);
                    });
                }
                // The first entry is selected only when at least one database was found.
                if (DataBases.Length != 0)
                    CurrentDatabases.Dispatcher.Invoke(() =>
                    {
                        CurrentDatabases.SelectedIndex = 0;
                    });
            }, "بازیابی اطلاعات پایگاه داده ...");

            // Called right after OnAction2 returns.
            OnAction3(null, true, true, false);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // These copies must happen before GetConnectionString, which reads
            // DatabaseBackupSettings.SelectedServer itself.
            _CurrentServer = DatabaseBackupSettings.SelectedServer;
            _ConnectionString = DatabaseBackupSettings.ConnectionString;
            // Uses whatever text the database box holds when the page loads.
            GetConnectionString(CurrentDatabases.Text, Generals.GetAR());
        }
    }
}
