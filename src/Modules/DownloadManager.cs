using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Updater.Events;
using Updater.Models;

namespace Updater.Modules
{
    /// <summary>
    /// Downloads queued files one at a time, each to a random name under the given folder. A file
    /// is decompressed if flagged, then the completion events run before the next file starts.
    /// </summary>
    public class DownloadManager
    {
        #region Events

        public event EventHandler<ExceptionArgs> onException;

        public event EventHandler<EventArgs> onDownloadAborted;

        public event EventHandler<OptionArgs> onBeforeDownloadFileCompleted;

        public event EventHandler<OptionArgs> onDecompressFileStarting;

        public event EventHandler<EventArgs> onDownloadCompleted;

        public event EventHandler<OptionArgs> onDownloadFileCompleted;

        public event EventHandler<DownloadProgressChangedEventArgs> onDownloadFileProgress;

        public event EventHandler<OptionArgs> onDownloadFileStarting;

        #endregion

        protected Queue<FileDetails> DownloadQueue = new Queue<FileDetails>();

        protected WebClient Client = new WebClient();

        public FileDetails CurrentFile;

        /* Progress informations */
        public int Count = 0;
        public int Percentage = 0;
        public double BytesReceived = 0;
        public double TotalBytesReceived = 0;
        public double TotalBytes = 0;

        /* Files informations */
        public string _path;

        /* Constructor */

        public DownloadManager(string path = "")
        {
            _path = path;
        }

        /* Destructor */

        ~DownloadManager()
        {
            /* Dispose everything when the object is not used */
            if (Client != null)
                Client.Dispose();

            // Removes the temporary file of the last handled entry. File.Delete does nothing if it
            // was already moved.
            if (CurrentFile != null)
                File.Delete(CurrentFile.Path);
        }

        /* Methods */

        /// <summary>
        /// Abort the download: empty the queue, signal no completion, and signal the abort.
        /// </summary>
        public void Abort()
        {
            DownloadQueue.Clear();
            // With the handler cleared, the final completion event never fires for this instance
            // again.
            onDownloadCompleted = null;
            onDownloadAborted?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Add a file to the queue. The process won't start until you call DownloadFile()!
        /// </summary>
        /// <param name="file"></param>
        public void AddQueue(FileDetails file)
        {
            DownloadQueue.Enqueue(file);
            // Retries come back through here, so a retried file's length is added to the total
            // again.
            TotalBytes += file.Lenght;
            Count++;
        }

        /// <summary>
        /// Get file checksum. Is used intenternally to check the downloaded file and check the game files.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns>Lower md5 checksum</returns>
        public string GetMD5Checksum(string filename)
        {
            // A missing file returns an empty string instead of throwing.
            if (!File.Exists(filename))
                return (string.Empty);

            using (var stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The digest is hex without dashes in lower case, 32 characters. Patch-list
                // checksums must use the same form to match.
                return BitConverter.ToString(MD5.Create().ComputeHash(stream)).Replace("-", string.Empty).ToLower();
            }
        }

        /// <summary>
        /// Download a special json file - Made public in case a customer needs to download first a patchInfo file himself.  
        /// </summary>
        /// <param name="url"></param>
        /// <returns>Json content</returns>
        public string DownloadJson(string url)
        {
            return Client.DownloadString(url);
        }

        /// <summary>
        /// Start the download. If not file is available to be downloaded, it will send OnDownloadCompleted.
        /// </summary>
        public void DownloadFile()
        {
            if (DownloadQueue.Any())
            {
                /* Get file in the queue */
                var downloader = new WebClient();
                downloader.DownloadProgressChanged += DownloadProgressChanged;
                downloader.DownloadFileCompleted += DownloadFileCompleted;
                CurrentFile = DownloadQueue.Dequeue();

                // The link is appended to Global.Url as is, so one of them must supply the
                // separating slash.
                CurrentFile.Url = Global.Url + CurrentFile.Link;
                // A random name keeps the download apart from the file it will replace, which may
                // be in use.
                CurrentFile.Path = Path.Combine(_path, Path.GetRandomFileName());

                /* Try to download from url */
                downloader.DownloadFileAsync(new Uri(CurrentFile.Url), CurrentFile.Path);

                /* Event */
                onDownloadFileStarting?.Invoke(this, new OptionArgs(CurrentFile));
            }
            else
            {
                // With an empty queue this fires at once, so an up-to-date install goes straight
                // on to the completion handlers.
                onDownloadCompleted?.Invoke(this, new EventArgs());
            }
        }

        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            onDownloadFileProgress?.Invoke(this, e);
        }

        private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            // This runs on failure too, so finished bytes stay a sum of whole file lengths.
            TotalBytesReceived += CurrentFile.Lenght;

            if (e.Cancelled || e.Error != null)
            {

                try
                {
                    // For a cancellation or a non-HTTP error these casts throw. The catch then
                    // falls through to reporting the failure.
                    HttpWebResponse response = (HttpWebResponse)((WebException)e.Error).Response;

                    // Only 502 and 520 responses are retried.
                    if (response.StatusCode == HttpStatusCode.BadGateway || response.StatusCode == (HttpStatusCode)520)
                    {
                        // Attempt runs from 0 to 4 here, so a file gets at most six tries.
                        if (CurrentFile.Attempt < 5)
                        {
                            File.Delete(CurrentFile.Path);
                            CurrentFile.Attempt++;
                            // The file goes to the back of the queue, so the remaining files
                            // download before its retry.
                            AddQueue(CurrentFile);
                            DownloadFile();
                            return;
                        }
                    }
                }
                catch { } // Don't give a damn if we can't know the reason of the exception. If the apocalypse happens, we won't exist anymore for sure.

                if (e.Cancelled)
                    OnException(new Exception("[" + CurrentFile.Name + "] The download has been abandoned."));

                if (e.Error != null)
                    OnException(new Exception("[" + CurrentFile.Name + "] " + e.Error.Message));
            }
            else
            {
                /* Decompress file if required */
                if (CurrentFile.Compressed)
                {
                    DecompressFile();
                }
                else
                {
                    /* File is downloaded */
                    CompletedFile();
                }
            }
        }


        /* Decompression */
        private void DecompressFile()
        {
            ZipManager MyZip = new ZipManager();
            MyZip.onCompleted += DecompressCompleted;
            MyZip.DecompressFile(CurrentFile.Path);
            onDecompressFileStarting?.Invoke(this, new OptionArgs(CurrentFile));
        }

        private void DecompressCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled || e.Error != null)
            {
                if (e.Cancelled)
                    OnException(new Exception("[" + CurrentFile.Name + "] The decompression has been abandoned."));

                if (e.Error != null)
                    OnException(new Exception("[" + CurrentFile.Name + "] " + e.Error.Message));
            }
            else
            {
                // A path ending in ".min" has that extension dropped, which is where Decompress
                // leaves its output.
                if (Path.GetExtension(CurrentFile.Path) == ".min")
                    CurrentFile.Path = Path.ChangeExtension(CurrentFile.Path, null);
                CompletedFile();
            }
        }

        /// <summary>
        /// Runs the check handler, then the install handler, then the next download. If either
        /// handler throws, the file is reported and the queue does not continue.
        /// </summary>
        private void CompletedFile()
        {
            try
            {
                onBeforeDownloadFileCompleted?.Invoke(this, new OptionArgs(CurrentFile));
                onDownloadFileCompleted?.Invoke(this, new OptionArgs(CurrentFile));
                DownloadFile();
            }
            catch (Exception ex)
            {
                OnException(new Exception("[" + CurrentFile.Name + "] " + ex.Message));
            }
        }

        /// <summary>
        /// Deletes the current temporary file before raising the event. Errors are critical unless
        /// the caller says otherwise.
        /// </summary>
        public void OnException(Exception exception, Boolean critical = true)
        {
            File.Delete(CurrentFile.Path);
            onException?.Invoke(this, new ExceptionArgs(exception, critical));
        }
    }
}
