/*
 * Gzip-compresses or decompresses one file, writing the result beside it or into a given folder.
 * Every public method first stores the file and folder in CurrentFile and CurrentDirectory. The
 * *Async overloads then do the work directly on the caller's thread. The CompressFile and
 * DecompressFile overloads hand a shallow copy of the instance to a new BackgroundWorker and
 * report through onCompleted when it finishes. Compression appends Extension to the file name, and
 * decompression removes it again.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;

namespace Updater.Modules
{
    public class ZipManager
    {
        #region Variables
        /// <summary>
        /// A new worker is created for each background call, and this field refers only to the most
        /// recent one.
        /// </summary>
        private BackgroundWorker BackgroundWorker;
        private String CurrentFile;
        /// <summary>
        /// Null means the output goes to the source file's own folder. This is resolved when the
        /// work runs.
        /// </summary>
        private String CurrentDirectory;
        /// <summary>
        /// Compression appends this suffix, files already ending in it are not compressed again,
        /// and decompression strips it.
        /// </summary>
        public readonly String Extension = ".min";
        #endregion

        #region Events
        /// <summary>
        /// Raised only on the background-worker paths, with the worker as sender. Exceptions thrown
        /// by the work arrive in e.Error.
        /// </summary>
        public event EventHandler<RunWorkerCompletedEventArgs> onCompleted;
        #endregion

        #region Functions

        #region compressing
        /// <summary> 
        /// Compress a file on main thread 
        /// </summary> 
        /// <param name="fileToCompress"></param> 
        public void CompressFileAsync(string fileToCompress)
        {
            DoWorkEventArgs e = new DoWorkEventArgs(new object());
            CurrentFile = fileToCompress;
            CurrentDirectory = null;
            // Compress runs to completion before this method returns, so onCompleted is not raised
            // for this call.
            Compress(this, e);
        }

        /// <summary> 
        /// Compress a file on main thread and specify a folder 
        /// </summary> 
        /// <param name="fileToCompress"></param>
        /// <param name="directory"></param>
        public void CompressFileAsync(string fileToCompress, string directory)
        {
            DoWorkEventArgs e = new DoWorkEventArgs(new object());
            CurrentFile = fileToCompress;
            // The output goes into this folder, which is created if missing.
            CurrentDirectory = directory;
            Compress(this, e);
        }

        /// <summary> 
        /// Compress a file
        /// </summary> 
        /// <param name="fileToCompress"></param> 
        public void CompressFile(string fileToCompress)
        {
            CurrentFile = fileToCompress;
            CurrentDirectory = null;
            // Starts the work on a background thread and returns at once.
            CompressFile();
        }

        /// <summary> 
        /// Compress a file and specify a folder 
        /// </summary> 
        /// <param name="fileToCompress"></param>
        /// <param name="directory"></param>
        public void CompressFile(string fileToCompress, string directory)
        {
            CurrentFile = fileToCompress;
            CurrentDirectory = directory;
            CompressFile();
        }

        /// <summary> 
        /// Compress a file
        /// </summary> 
        private void CompressFile()
        {
            BackgroundWorker = new BackgroundWorker();
            BackgroundWorker.DoWork += ((ZipManager)MemberwiseClone()).Compress; // the worker keeps this call's file and folder
            // Completion is bound to this instance rather than to its copy, so results are
            // reported through this instance's handler.
            BackgroundWorker.RunWorkerCompleted += CompressCompleted;
            BackgroundWorker.RunWorkerAsync();
        }

        /// <summary> 
        /// Compress file 
        /// </summary> 
        /// <param name="sender"></param> 
        /// <param name="e"></param> 
        private void Compress(object sender, DoWorkEventArgs e)
        {
            FileInfo fileToCompress = new FileInfo(CurrentFile);
            // For C:\d\a.txt with no folder given, the output is C:\d\a.txt.min.
            if (CurrentDirectory == null) CurrentDirectory = fileToCompress.DirectoryName;
            if (!Directory.Exists(CurrentDirectory)) Directory.CreateDirectory(CurrentDirectory);
            // Opening the source throws if the file does not exist, before any output is created.
            using (FileStream originalFileStream = fileToCompress.OpenRead())
            {
                // Hidden files and files already ending in Extension are skipped, and no output is
                // written for them. The extension comparison is case-sensitive.
                if (((File.GetAttributes(fileToCompress.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden) & fileToCompress.Extension != Extension)
                {
                    // An existing output file of the same name is overwritten.
                    using (FileStream compressedFileStream = File.Create(Path.Combine(CurrentDirectory, fileToCompress.Name + Extension)))
                    {
                        // The gzip stream is disposed before its file stream, which writes the
                        // gzip trailer before the file is closed.
                        using (GZipStream compressionStream = new GZipStream(compressedFileStream, CompressionMode.Compress))
                        {
                            originalFileStream.CopyTo(compressionStream);
                        }
                    }
                }
            }
        }


        private void CompressCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Passes the worker's arguments through unchanged, including any error or
            // cancellation.
            onCompleted?.Invoke(sender, e);
        }

        #endregion

        #region Decompressing 

        /// <summary> 
        /// Decompress a file on main thread 
        /// </summary> 
        /// <param name="fileToDecompress"></param> 
        public void DecompressFileAsync(string fileToDecompress)
        {
            DoWorkEventArgs e = new DoWorkEventArgs(new object());
            CurrentFile = fileToDecompress;
            CurrentDirectory = null;
            // Decompress runs on the caller's thread, and onCompleted is not raised.
            Decompress(this, e);
        }

        /// <summary> 
        /// Decompress a file on main thread and specify a folder 
        /// </summary> 
        /// <param name="fileToDecompress"></param>
        /// <param name="directory"></param>
        public void DecompressFileAsync(string fileToDecompress, string directory)
        {
            DoWorkEventArgs e = new DoWorkEventArgs(new object());
            CurrentFile = fileToDecompress;
            CurrentDirectory = directory;
            Decompress(this, e);
        }

        /// <summary> 
        /// Decompress a file 
        /// </summary> 
        /// <param name="fileToDecompress"></param> 
        public void DecompressFile(string fileToDecompress)
        {
            CurrentFile = fileToDecompress;
            CurrentDirectory = null;
            // Starts decompression on a background thread and returns at once.
            DecompressFile();
        }

        /// <summary> 
        /// Decompress a file and specify a folder 
        /// </summary> 
        /// <param name="fileToDecompress"></param> 
        /// <param name="directory"></param>
        public void DecompressFile(string fileToDecompress, string directory)
        {
            CurrentFile = fileToDecompress;
            CurrentDirectory = directory;
            DecompressFile();
        }

        /// <summary> 
        /// Decompress a file 
        /// </summary> 
        private void DecompressFile()
        {
            BackgroundWorker = new BackgroundWorker();
            BackgroundWorker.DoWork += ((ZipManager)MemberwiseClone()).Decompress; // the worker keeps this call's file and folder
            // Completion is reported through this instance, not through the worker's copy.
            BackgroundWorker.RunWorkerCompleted += DecompressCompleted;
            BackgroundWorker.RunWorkerAsync();
        }

        /// <summary> 
        /// Decompress file 
        /// </summary> 
        /// <param name="sender"></param> 
        /// <param name="e"></param> 
        private void Decompress(object sender, DoWorkEventArgs e)
        {
            FileInfo fileToDecompress = new FileInfo(CurrentFile);
            // With no folder given, the output path is the same as the input path.
            if (CurrentDirectory == null) CurrentDirectory = fileToDecompress.DirectoryName;
            if (!Directory.Exists(CurrentDirectory)) Directory.CreateDirectory(CurrentDirectory);
            // The output keeps the compressed file's name, for example C:\d\a.pak.min, and is
            // renamed afterwards.
            String decompressedFile = Path.Combine(CurrentDirectory, fileToDecompress.Name);
            // The whole compressed file is read into memory first, so File.Create can truncate the
            // same path without losing the input.
            using (MemoryStream originalFileStream = new MemoryStream(File.ReadAllBytes(CurrentFile)))
            {
                using (FileStream decompressedFileStream = File.Create(decompressedFile))
                {
                    using (GZipStream decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
                    {
                        byte[] buffer = new byte[2048];
                        byte[] temp = new byte[4];
                        int read = 0;

                        /* Read the expected file length from the gzip footer */
                        originalFileStream.Seek(-4, SeekOrigin.End);
                        // The gzip format stores the uncompressed length, modulo 2^32, in its last
                        // four bytes.
                        temp[0] = (byte)originalFileStream.ReadByte();
                        temp[1] = (byte)originalFileStream.ReadByte();
                        temp[2] = (byte)originalFileStream.ReadByte();
                        temp[3] = (byte)originalFileStream.ReadByte();
                        // The stream is rewound so that the GZipStream starts reading at the gzip
                        // header rather than at the trailer.
                        originalFileStream.Seek(0, SeekOrigin.Begin);
                        long expectedSize = BitConverter.ToInt32(temp, 0);

                        // Copies the data in 2048-byte chunks until Read returns 0 at the end of
                        // the data.
                        while ((read = decompressionStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            decompressedFileStream.Write(buffer, 0, read);
                            int Percentage = (int)(decompressedFileStream.Position * 100 / expectedSize);
                        }
                    }
                }
            }
            // When the input ended in Extension, the output loses that suffix. For example,
            // a.pak.min becomes a.pak, and any existing a.pak is deleted first because File.Move
            // does not overwrite.
            if (fileToDecompress.Extension == Extension)
            {
                String fileName = Path.ChangeExtension(decompressedFile, null);
                File.Delete(fileName);
                File.Move(decompressedFile, fileName);
            }
        }

        private void DecompressCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // DownloadManager relies on this event to continue once a decompression finishes.
            onCompleted?.Invoke(sender, e);
        }
        #endregion

        #endregion
    }
}
