/*
 * Hosts a five-step installer wizard: the window keeps an array of pages, each of which must
 * implement IPageResult, and moves between them with Prior and Next. Pages drive the window
 * through events: they hand it work to run on a background thread, set the state of Next, Prior
 * and Install, and show or relabel Next. Next asks the current page to validate first, and on the
 * last page closes the window, which ends the process.
 */
using DordaLix.Pages;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace DordaLix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared with the pages: RunAction clears it before starting work, and either an exception
        /// or a page's own action can set it. The flag is read on the UI thread once the work ends.
        /// </summary>
        public static bool _HasError;
        private readonly Page[] _Pages = { new ExtractZipFile(), new DatabaseBackupSettings(), new DataBaseUserSettings(), new LockAndUserSetting(), new InstallationDone() };
        private int _Index;

        public MainWindow()
        {
            InitializeComponent();
            foreach (Page Page in _Pages)
            {
                IPageResult Result = (IPageResult)Page;
                Result.OnAction += RunAction;
                Result.OnAction2 += (Action, ProcessTitle) => RunAction(() => Action(true), ProcessTitle);
                Result.OnAction3 += DoAction3;
                // Pages also raise this from worker threads, so the change is marshalled to the UI
                // thread. Default leaves Next alone, Finish enables it and any other status
                // disables it.
                Result.OnPageStatusChanged += (p, Status) => Dispatcher.Invoke(() =>
                {
                    if (Status != PageStatus.Default)
                        Next.IsEnabled = Status == PageStatus.Finish;
                });
                Result.DoChangeNextVisibleAndText += (b, Text) => Dispatcher.Invoke(() =>
                {
                    Next.Visibility = b ? Visibility.Visible : Visibility.Collapsed;
                    Next.Content = Text;
                });
            }
            ShowPage(0);
        }

        private IPageResult CurrentPage { get { return (IPageResult)_Pages[_Index]; } }

        private void ShowPage(int Index)
        {
            _Index = Index;
            PageFrame.Navigate(_Pages[Index]);
            Prior.IsEnabled = Index > 0;
            // A page still InProgress keeps Next disabled when it is shown again.
            Next.IsEnabled = CurrentPage.PageState != PageStatus.InProgress;
        }

        private void RunAction(Action Action, string Title)
        {
            _HasError = false;
            ProcessTitle.Text = Title;
            // The work runs on a background thread so the window stays responsive, and the thread
            // does not hold the process open.
            Thread th = new Thread(() =>
            {
                string error = "";
                try
                {
                    Action();
                }
                catch (Exception ex)
                {
                    _HasError = true;
                    error = ex.Message;
                }
                Dispatcher.Invoke(() =>
                {
                    ProcessTitle.Text = "";
                    if (_HasError)
                        MessageBox.Show("انجام مرحله «" + Title + "» با خطا مواجه شد.\r\n" + error);
                });
            });
            th.IsBackground = true;
            th.Start();
        }

        private void DoAction3(Action<bool> Action, bool NextEnbl, bool PriorEnbl, bool InstallEnbl)
        {
            Dispatcher.Invoke(() =>
            {
                Next.IsEnabled = NextEnbl;
                Prior.IsEnabled = PriorEnbl;
                Install.IsEnabled = InstallEnbl;
            });
            // The buttons are set synchronously on the UI thread before the action runs on the
            // calling thread.
            if (Action != null)
                Action(true);
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (!CurrentPage.Validate())
                return;
            if (_Index == _Pages.Length - 1)
                Close();
            else
                ShowPage(_Index + 1);
        }

        private void Prior_Click(object sender, RoutedEventArgs e)
        {
            if (_Index > 0)
                ShowPage(_Index - 1);
        }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPage.PendingJobs != null)
                RunAction(CurrentPage.PendingJobs, Install.Content.ToString());
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Exit also stops any background action that is still running.
            Environment.Exit(0);
        }
    }
}
