/*
 * Drives the update. When the window loads, it downloads the JSON catalog from Global.UPDATER_URL,
 * stores its Domain as the download base, and queues every listed file whose local MD5 differs
 * from the catalog checksum. DownloadManager then fetches the queued files one at a time into
 * temporary files and calls back here. Progress updates the bound percentage, each file is
 * checksum-verified and then moved into place, and once the queue is empty the launcher is started
 * and this app exits. Errors reach Window_Exception, which shows them and shuts down when they are
 * critical.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Updater.Events;
using Updater.Models;

namespace Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private ViewModels.UpdateViewModel Model = new ViewModels.UpdateViewModel();

        private Modules.DownloadManager Download { get; set; }

        public MainWindow()
        {
            DataContext = Model;
            InitializeComponent();
            Loaded += MainWindow_Loaded;
        }

        #region Events
        private void Window_Exception(object sender, ExceptionArgs e)
        {
            try
            {
                // Dispatcher.Invoke runs the message box on the UI thread, so this handler can be
                // called from whichever thread raised the error. The call blocks until the box is
                // dismissed.
                Application.Current.Dispatcher.Invoke(delegate
                {
                    MessageBox.Show(e.Ex.Message, "Exception", MessageBoxButton.OK, MessageBoxImage.Error);

                    // Non-critical errors leave the application running after the message is
                    // closed.
                    if (e.Critical)
                        Application.Current.Shutdown();
                });
            }
            catch { } // Sometimes it's the main window that crasher at the same time.
        }

        /// <summary>
        /// Main Action
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                /* Start downloader */
                Download = new Modules.DownloadManager(Global.Path);
                // All handlers are attached before anything is queued or downloaded.
                Download.onException += Window_Exception;
                Download.onBeforeDownloadFileCompleted += Download_OnBeforeFileCompleted;
                Download.onDownloadFileProgress += Download_OnFileProgress;
                Download.onDownloadFileCompleted += Download_OnFileCompleted;
                Download.onDownloadCompleted += Download_onCompleted;

                string PatchJson = string.Empty;

                /* Check-up updater.json (the updater infomrations) */

                // Download file
                PatchJson = Download.DownloadJson(Global.UPDATER_URL);

                // Extract informations
                PatchInfo Info = JsonConvert.DeserializeObject<PatchInfo>(PatchJson);
                // DownloadManager prefixes this domain to each file's Link to build its download
                // URL.
                Global.Url = Info.Domain;

                // Check if files need needs to be updated
                if (Download.Count == 0)
                {
                    // Loop patch (all the folders)
                    foreach (var catalogs in Info.Patch)
                    {
                        // Loop catalogs (all the files)
                        foreach (var item in catalogs.Value)
                        {
                            // ROOT files are looked for at Global.Path\Name and FOLDER files at
                            // Global.Path\Folder\Name. CombineInside rejects both the folder and
                            // the name if they resolve outside the game folder.
                            string path = CombineInside(item.Type == FiletType.FOLDER ? CombineInside(Global.Path, item.Folder) : Global.Path, item.Name);
                            // A missing file gives an empty checksum, so it is queued. Checksums
                            // are compared as lowercase hex with ordinal string comparison, so
                            // catalog values must be lowercase to match.
                            string checksum = Download.GetMD5Checksum(path);

                            // Add to queue if the checksum is not the same
                            if (checksum != item.Checksum)
                                Download.AddQueue(item);
                        }
                    }
                }

                // Download file if there is at least 1
                Download.DownloadFile();

            }
            catch (Exception ex)
            {
                // Failures during setup, such as network errors, bad JSON or a path outside the
                // folder, are reported as critical and end the application.
                Window_Exception(this, new ExceptionArgs(ex));
            }
        }

        private void Download_OnFileProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            Modules.DownloadManager DM = sender as Modules.DownloadManager;
            // Finished files count by their catalog length, and the current file counts by its
            // bytes so far. For example, with files of 400 and 600 bytes (TotalBytes 1000), 300
            // bytes into the second file gives (400+300)/1000*100 = 70.
            int Percentage = (int)Math.Round((DM.TotalBytesReceived + e.BytesReceived) / DM.TotalBytes * 100);
            DM.BytesReceived = e.BytesReceived;
            // The value is assigned directly, without the 0–100 clamp that SetPercentage applies.
            Model.Percentage = Percentage;
        }

        /// <summary>
        /// e.Details.Path is the temporary download. The exception thrown here is caught by
        /// DownloadManager.CompletedFile and reported as critical, so the file is not moved and the
        /// rest of the queue is not downloaded.
        /// </summary>
        private void Download_OnBeforeFileCompleted(object sender, OptionArgs e)
        {
            /* Make sure the downloaded file is not corrupted */
            if (Download.GetMD5Checksum(e.Details.Path) != e.Details.Checksum)
                throw new Exception("[" + e.Details.Name + "] The downloaded file is corrupted.");
        }

        /// <summary>
        /// Moves a verified temporary file to its install location, chosen by its type.
        /// </summary>
        private void Download_OnFileCompleted(object sender, OptionArgs e)
        {
            string Path = string.Empty;
            string Folder = string.Empty;
            switch (e.Details.Type)
            {
                case FiletType.ROOT:
                    Path = CombineInside(Global.Path, e.Details.Name);

                    /* Check if itself to update and restart */
                    if (String.Compare(e.Details.Name, Global.AppName, true) == 0)
                    {
                        // Abort empties the queue and clears onDownloadCompleted. When the manager
                        // next calls DownloadFile, it finds nothing to do and raises no
                        // completion, so the launcher is not started.
                        Download.Abort();
                        // This removes any backup left by an earlier self-update, because
                        // File.Move throws when the destination already exists.
                        File.Delete(Path + ".old");
                        File.Move(Path, Path + ".old");
                        File.Move(e.Details.Path, Path);
                        // The new updater receives only the environment. "-env:Default" matches no
                        // flag in App, which leaves the environment at Default.
                        Process.Start("Updater.exe", " -env:" + Global.GetEnvironnement());
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        // The old file is deleted first because File.Move will not overwrite an
                        // existing file.
                        File.Delete(Path);
                        File.Move(e.Details.Path, Path);
                    }
                    break;
                case FiletType.FOLDER:
                    Folder = CombineInside(Global.Path, e.Details.Folder);
                    Path = CombineInside(Folder, e.Details.Name);
                    // Creates the target folder if it does not exist yet.
                    Directory.CreateDirectory(Folder);
                    File.Delete(Path);
                    File.Move(e.Details.Path, Path);
                    break;
                default:
                    // Like a checksum failure, this is caught by DownloadManager and reported as
                    // critical.
                    throw (new Exception("[" + e.Details.Name + "] Unknow or not implemented file type."));
            }
        }

        private void Download_onCompleted(object sender, EventArgs e)
        {
            // The GUID is always the first launcher argument. A full example is "<guid>
            // -env:Production -force".
            string Parameter = Guid.NewGuid().ToString();

            // Process launch environment
            if (Global.Env != Enums.Env.Default)
                Parameter += " -env:" + Global.GetEnvironnement();

            // Process force execution to "pass".
            if (Global.Force)
                Parameter += " -force";

            Process.Start("Launcher.exe", Parameter);
            Application.Current.Shutdown();
        }
        #endregion

        /// <summary>
        /// Resolves name under folder (or under the current directory if folder is empty) and
        /// returns the full path. It throws unless the result is the folder itself or lies inside
        /// it.
        /// </summary>
        private static string CombineInside(string folder, string name)
        {
            string root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            // GetFullPath resolves "..". For example, root C:\Game with "..\x.dll" gives C:\x.dll,
            // which is rejected, while "data\a.pak" gives C:\Game\data\a.pak.
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, name ?? string.Empty));
            string fullTrimmed = full.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            // The separator is appended to root so that a sibling such as C:\GameOther is not
            // accepted as lying inside C:\Game.
            if (!string.Equals(fullTrimmed, root, StringComparison.OrdinalIgnoreCase)
                && !full.StartsWith(root + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new Exception("[" + name + "] The file path is outside of the game folder.");
            return full;
        }
    }
}
