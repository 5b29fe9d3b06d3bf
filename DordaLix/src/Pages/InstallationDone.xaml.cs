/*
 * Shows the installer's closing page: it cycles the frames of finish.gif from the application
 * folder on a background thread and lets the user open finish.jpg from the same folder.
 * Page_Loaded starts the thread, and each frame change is sent to the UI thread through the
 * Dispatcher. Validate aborts that thread when the wizard moves on, so Page_Loaded must have run
 * before Validate is called. The page reports the Finish state and no pending jobs.
 */
#region using

using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Windows.Media.Animation;
using System.Threading;

#endregion using

namespace DordaLix.Pages
{
    /// <summary>
    /// Interaction logic for InstallationDone.xaml
    /// </summary>
    public partial class InstallationDone : Page, IPageResult
    {
        public InstallationDone()
        {
            InitializeComponent();
        }

        #region IPageResult Members

        /// <summary>
        /// Frame-cycling thread created in Page_Loaded and aborted in Validate; it stays null until
        /// the page has loaded.
        /// </summary>
        Thread _th;

        public event DoAction OnAction;
        public event DoChangeNextVisibleAndText DoChangeNextVisibleAndText;

        public event DoAction2 OnAction2;
        public event DoAction3 OnAction3;
        public event PageStatusChange OnPageStatusChanged;


        public Action PendingJobs
        {
            get { return null; }
        }


        public PageStatus PageState
        {
            get { return PageStatus.Finish; }
        }

        public bool Validate()
        {
            _th.Abort();
            return true;
        }


        #endregion

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var imageAddress = new Uri(AppDomain.CurrentDomain.BaseDirectory + "finish.gif", UriKind.RelativeOrAbsolute);
            GifBitmapDecoder decoder = new GifBitmapDecoder(imageAddress, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
            int frameCount = decoder.Frames.Count;

            // Loops over the frames without end and shows each one for 4000 ms, so a 3-frame GIF
            // repeats every 12 seconds. Dispatcher.Invoke is needed because image1 belongs to the
            // UI thread. Invoke waits for the assignment to finish, so the frame index is read
            // before the loop increments it.
            _th = new Thread(() =>
            {
                while (true)
                {
                    for (int i = 0; i < frameCount; i++)
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            image1.Source = decoder.Frames[i];
                        }));
                        Thread.Sleep(4000);
                    }
                }
            });
            _th.Start();
        }

        /// <summary>
        /// The OnLoad cache option makes EndInit read the whole image into memory, so the source
        /// stream is not needed after the bitmap is returned.
        /// </summary>
        public static System.Windows.Media.ImageSource BitmapFromUri(Uri source)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = source;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            return bitmap;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            // Opens the image with its default shell handler, and only when the file is present;
            // otherwise the click does nothing.
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "finish.jpg"))
                Process.Start(AppDomain.CurrentDomain.BaseDirectory + "finish.jpg");
        }
    }
}
