/*
 * Wizard page that picks a setup zip, checks that its name holds a four-part version, lets the
 * user choose an install folder, and extracts the zip there. The chosen paths, version and SQL
 * check box state are kept in static fields and exposed through static getters, so they outlive
 * the page instance. When Generals.IsWeb is set and no local setup zip is found,
 * SetupRequirements_Click first downloads one and awaits it. Extraction then runs inside an
 * OnAction2 callback that reads the controls through their dispatchers. On success it calls
 * OnAction3 and optionally copies the Resources folder.
 */
using DordaLix.Helpers;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace DordaLix.Pages
{
    /// <summary>
    /// Interaction logic for ExtractZipFile.xaml
    /// </summary>
    public partial class ExtractZipFile : Page, IPageResult
    {
        /// <summary>
        /// Static state shared by every instance and written by the dialog, key and check box
        /// handlers below.
        /// </summary>
        private static bool _issql2012;
        private static string _setupDirPath;
        private static string _fileVersion;
        private static string _sys32Path;
        public static string DBPath { get; set; }

        public static bool IsSql2012 { get { return ExtractZipFile._issql2012; } }
        public static string SetupDirPath { get { return ExtractZipFile._setupDirPath; } }
        public static string fileVersion { get { return ExtractZipFile._fileVersion; } }
        public static string Sys32Path { get { return ExtractZipFile._sys32Path; } }

        public ExtractZipFile()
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
            return true;
        }

        public Action PendingJobs { get { return null; } }
        /// <summary>
        /// Always Finish, so this page never reports itself as in progress.
        /// </summary>
        public PageStatus PageState { get { return PageStatus.Finish; } }

        private void ExtractFileDialog_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();

            fileDialog.Filter = "zip file|*.zip";
            if (fileDialog.ShowDialog().GetValueOrDefault())
            {
                ZipFilename.Text = fileDialog.FileName;
                // Only the name without folder or extension is checked.
                CheckZipFile(Path.GetFileNameWithoutExtension(fileDialog.FileName));
            }
        }

        protected bool CheckZipFile(string filename)
        {
            filename = filename.Length >= 6 ? filename.Substring(6) : "";//skip name prefix
            string[] strs = filename.Split('.');
            if (strs == null || strs.Length != 4)
            {
                MessageBox.Show("فایل انتخاب شده ، دارای نام مناسبی نمیباشد. نام فایل باید یک ورژن برنامه باشد بصورت 1.0.0.2");
                FileVersion.Content = "";
                return false;
            }
            Int32 a;
            // Each part must parse as an Int32; the parsed value itself is not kept.
            if (!Int32.TryParse(strs[0], out a))
            {
                MessageBox.Show("فایل انتخاب شده ، دارای نام مناسبی نمیباشد. نام فایل باید یک ورژن برنامه باشد بصورت 1.0.0.2");
                FileVersion.Content = "";
                return false;
            }
            if (!Int32.TryParse(strs[1], out a))
            {
                MessageBox.Show("فایل انتخاب شده ، دارای نام مناسبی نمیباشد. نام فایل باید یک ورژن برنامه باشد بصورت 1.0.0.2");
                FileVersion.Content = "";
                return false;
            }
            if (!Int32.TryParse(strs[2], out a))
            {
                MessageBox.Show("فایل انتخاب شده ، دارای نام مناسبی نمیباشد. نام فایل باید یک ورژن برنامه باشد بصورت 1.0.0.2");
                FileVersion.Content = "";
                return false;
            }
            if (!Int32.TryParse(strs[3], out a))
            {
                MessageBox.Show("فایل انتخاب شده ، دارای نام مناسبی نمیباشد. نام فایل باید یک ورژن برنامه باشد بصورت 1.0.0.2");
                FileVersion.Content = "";
                return false;
            }
            // The label and the static version come from the validated parts; on any failure the
            // label is cleared but the static field keeps its earlier value.
            FileVersion.Content = strs[0] + "." + strs[1] + "." + strs[2] + "." + strs[3];
            _fileVersion = FileVersion.Content.ToString();
            return true;
        }

        private void SetupPathDialog_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog DialogBox = new System.Windows.Forms.FolderBrowserDialog();
            if (DialogBox.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // A backslash is added only when the chosen folder lacks one, then
                // "SolvirexSystem\" is appended. E.g. "D:\" gives "D:\SolvirexSystem\" and
                // "D:\Apps" gives "D:\Apps\SolvirexSystem\".
                SetupPath.Text = DialogBox.SelectedPath + (DialogBox.SelectedPath.Substring(DialogBox.SelectedPath.Length - 1, 1) == @"\" ? "" : @"\") + "SolvirexSystem\\";
                _setupDirPath = SetupPath.Text;
                DBPath = SetupPath.Text + "SolvirexSystemDB";
            }
        }

        private void System32Dialog_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog DialogBox = new System.Windows.Forms.FolderBrowserDialog();
            if (DialogBox.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System32Path.Text = DialogBox.SelectedPath;

                // Stored only in the static field read through Sys32Path.
                _sys32Path = System32Path.Text;
            }
        }

        private async void SetupRequirements_Click(object sender, RoutedEventArgs e)
        {
            // The two ifs nest without braces, so the download runs only when IsWeb is true and no
            // setup zip is found.
            if (Generals.IsWeb == true)
            if (Generals.GetVersionFile(Requirements.SWResources + "Version\\", "*.zip", "", "setup") == "") 
            {
                // Lets this async handler await a download that runs inside the OnAction callback,
                // which blocks on DownloadFile's Result.
                TaskCompletionSource<bool> downloaded = new TaskCompletionSource<bool>();
                OnAction(
                    () =>
                   {
                       // The file is saved under Version with a setup_ prefix, and the same folder
                       // is searched again with GetVersionFile after the await.
                       string url = "https://downloads.example/Customers/dl/Client/1.0.5.76.zip";
                       Directory.CreateDirectory(Requirements.SWResources + "Version\\");
                       downloaded.SetResult(Generals.DownloadFile(new Uri(url), Requirements.SWResources + "Version\\setup_" + System.IO.Path.GetFileName(url)).Result);
                   }, "دانلود نسخه نرم افزار");
                // After the await the handler resumes in the WPF context, so the controls below
                // are set directly.
                await downloaded.Task;
                ZipFilename.Text = Generals.GetVersionFile(Requirements.SWResources + "Version\\", "*.zip", "", "setup");
                CheckZipFile(Path.GetFileNameWithoutExtension(ZipFilename.Text));
            }

            // Re-read from the label, so the callback gets the version currently shown.
            _fileVersion = FileVersion.Content.ToString();
            bool isother = IsOtherDirectory.IsChecked == true;
            OnAction2((b) =>
            {
                string error = "";
                string _ZipFilename = "";
                string _SetupPath = "";
                bool _SQL2012ORGreater = false;
                // Each control is read through Dispatcher.Invoke, so the values are taken on the
                // UI thread whatever thread runs the callback.
                SetupPath.Dispatcher.Invoke(() =>
                {
                    _SetupPath = SetupPath.Text;
                });
                ZipFilename.Dispatcher.Invoke(() =>
                {
                    _ZipFilename = ZipFilename.Text;
                });
                SQL2012OrGreater.Dispatcher.Invoke(() =>
                {
                    _SQL2012ORGreater = SQL2012OrGreater.IsChecked.GetValueOrDefault();
                });
                // On failure the callback returns before OnAction3 and the copy.
                if (!UnZipFile(_SetupPath, _ZipFilename, error, _fileVersion, _SQL2012ORGreater))
                    return;
                OnAction3(null, true, true, true);
                try
                {
                    // Copies Resources into an Other folder under SetupDirPath; any exception only
                    // sets the shared error flag.
                    if (isother)
                        Directories.Copy(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Resources"), System.IO.Path.Combine(ExtractZipFile.SetupDirPath, @"Other"), true, @",SQLServer,DotNetFramewok,Version,");
                }
                catch { MainWindow._HasError = true; }
            }, "استخراج فایل ...");
            
        }

        /// <summary>
        /// Errors show in red and other messages in white, always through the dispatcher.
        /// </summary>
        private void ShowStatusBar(string Message,bool IsError)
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
                    ErrorMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                    ErrorMessage.Visibility = System.Windows.Visibility.Visible;
                    ErrorMessage.Text = Message;
                });
            }
        }
        private void HideStatusbar()
        {
            ErrorMessage.Visibility = System.Windows.Visibility.Hidden;
        }
        /// <summary>
        /// The three inputs are trimmed only for the empty checks. An existing target folder needs
        /// a Yes from the user to continue; otherwise the folder is created. Any exception is
        /// shown, clears the status and gives false.
        /// </summary>
        protected bool UnZipFile(string SetupPath, string ZipFilename, string System32Path, string FileVersion, bool _Sql2017OrGreater)
        {
            ShowStatusBar("... کنترل اطلاعات ورودی",false);
            #region Control data
            if (ZipFilename.Trim() == "")
            {
                MessageBox.Show("فایل فشرده انتخاب نشده است");
                return false;
            }
            if (SetupPath.Trim() == "")
            {
                MessageBox.Show("مسیر نصب برنامه انتخاب نشده است");
                return false;
            }
            if (FileVersion.Trim() == "")
            {
                MessageBox.Show("ورژن برنامه صحیح نمیباشد");
                return false;
            }
            #endregion
            try
            {
                #region exture file
                ShowStatusBar("کنترل مسیر خروجی", false);
                 if (System.IO.Directory.Exists(SetupPath))
                {
                    if (System.Windows.MessageBox.Show("مسیر خروجی برنامه وجود دارد ، آیا میخواهید در همین مسیر بازنویسی گردد؟", "تائیدیه حذف", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                        return false;
                }
                else
                {
                    ShowStatusBar("ایجاد مسیر خروجی", false);
                    System.IO.Directory.CreateDirectory(SetupPath);
                }

                ShowStatusBar("باز کردن فایل نصب در مسیر مربوطه", false);

                Zip z = new Zip();
                // Each extracted file name is passed to the status bar as the zip reports it.
                z.OnZipFile += new Zip.ZipFile((string Filename) =>
                {
                    ShowStatusBar("باز کردن : " + Filename, false);
                });
                z.ExtractAll(ZipFilename, "", SetupPath);
                #endregion
                ShowStatusBar("", false);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                ShowStatusBar("", false);
                return false;
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Demo mode hides the box and forces it off; otherwise it mirrors
            // Requirements.IsSql2012.
            if (Generals.IsDemo)
            {
                SQL2012OrGreater.Visibility = System.Windows.Visibility.Hidden;
                SQL2012OrGreater.IsEnabled = false;
                SQL2012OrGreater.IsChecked = false;
            }
            else if (Requirements.IsSql2012)
                SQL2012OrGreater.IsChecked = true;
            else SQL2012OrGreater.IsChecked = false;

            // Preloads any setup zip already in the Version folder and checks its name.
            ZipFilename.Text = Generals.GetVersionFile(Requirements.SWResources + "Version\\", "*.zip", "", "setup");
            if (ZipFilename.Text != "")
                CheckZipFile(Path.GetFileNameWithoutExtension(ZipFilename.Text));
        }

        private void System32Path_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void SQL2012OrGreater_Checked(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) state counts as false.
            _issql2012 = SQL2012OrGreater.IsChecked == true;
        }

        private void SetupPath_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Unlike the dialog, typed text gets no "SolvirexSystem\" suffix or added backslash,
            // e.g. "D:\Apps\" gives DBPath "D:\Apps\SolvirexSystemDB".
            _setupDirPath = SetupPath.Text;
            DBPath = SetupPath.Text + "SolvirexSystemDB";
        }
    }
}
