/*
 * Tests ZipManager round trips in a random temp folder that Dispose deletes. The *Async methods
 * are used as if they finish before returning, since results are read right after the call.
 * CompressFile and DecompressFile report through onCompleted with RunWorkerCompletedEventArgs.
 * Compression writes the file name plus ".min", and decompression drops that suffix.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Updater.Modules;
using Xunit;

namespace Updater.Tests
{
    public class ZipManagerTests : IDisposable
    {
        private readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        /// <summary>
        /// 70000 bytes cycling through 0 to 12.
        /// </summary>
        private readonly byte[] Original = Enumerable.Range(0, 70000).Select(i => (byte)(i % 13)).ToArray();

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        [Fact]
        public void CompressesAndDecompressesInPlaceOnTheCallingThread()
        {
            /* ".min" in a folder's name is no extension, and the decompressed file replaces the installed one */
            string file = Path.Combine(Directory.CreateDirectory(Path.Combine(Folder, "game.mine")).FullName, "a.txt");
            File.WriteAllBytes(file, Original);

            new ZipManager().CompressFileAsync(file);
            // Overwriting the file proves the decompressed copy replaces it rather than the file
            // surviving untouched.
            File.WriteAllText(file, "installed");
            new ZipManager().DecompressFileAsync(file + ".min");

            Assert.Equal(Original, File.ReadAllBytes(file));
            Assert.False(File.Exists(file + ".min"));
        }

        [Fact]
        public void OneInstanceTakesFilesInARowEachInItsOwnFolder()
        {
            string[] files = new[] { "a", "b", "c" }.Select(n => Path.Combine(Directory.CreateDirectory(Path.Combine(Folder, n)).FullName, n + ".txt")).ToArray();
            var zip = new ZipManager();
            foreach (string file in files)
            {
                File.WriteAllBytes(file, Original);
                // Only a.txt.min, b.txt.min and c.txt.min remain once each original is deleted.
                zip.CompressFileAsync(file);
                File.Delete(file);
            }

            // The count starts at 3 and is signalled only on completions without an error, so any
            // failure leaves it short until the 10-second wait fails.
            var completed = new CountdownEvent(files.Length);
            zip.onCompleted += (s, e) => { if (e.Error == null) completed.Signal(); };
            foreach (string file in files)
                zip.DecompressFile(file + ".min");

            Assert.True(completed.Wait(TimeSpan.FromSeconds(10)), "A file failed to decompress.");
            foreach (string file in files)
                Assert.Equal(Original, File.ReadAllBytes(file));
        }

        private static Task<RunWorkerCompletedEventArgs> Completed(ZipManager zip)
        {
            var completed = new TaskCompletionSource<RunWorkerCompletedEventArgs>();
            // A second onCompleted on the same instance would make SetResult throw, so each
            // instance is awaited once.
            zip.onCompleted += (s, e) => completed.SetResult(e);
            return completed.Task;
        }

        [Fact]
        public async Task CompressesAndDecompressesIntoGivenFoldersInTheBackground()
        {
            string file = Path.Combine(Folder, "a.txt");
            string packed = Path.Combine(Folder, "packed");
            string unpacked = Path.Combine(Folder, "unpacked");
            File.WriteAllBytes(file, Original);

            var zip = new ZipManager();
            var compressed = Completed(zip);
            // With a folder given, the archive is written as packed/a.txt.min.
            zip.CompressFile(file, packed);
            Assert.Null((await compressed).Error);

            // A fresh instance is used, because the first one's handler has already completed its
            // task.
            zip = new ZipManager();
            var decompressed = Completed(zip);
            zip.DecompressFile(Path.Combine(packed, "a.txt.min"), unpacked);
            Assert.Null((await decompressed).Error);

            Assert.Equal(Original, File.ReadAllBytes(Path.Combine(unpacked, "a.txt")));
            // When output goes to another folder, the archive is expected to stay.
            Assert.True(File.Exists(Path.Combine(packed, "a.txt.min")));
        }
    }
}
