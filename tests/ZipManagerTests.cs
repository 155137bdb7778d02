using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Updater.Modules;
using Xunit;

namespace Updater.Tests
{
    public class ZipManagerTests : IDisposable
    {
        private readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        private readonly byte[] Original = Enumerable.Range(0, 70000).Select(i => (byte)(i % 13)).ToArray();

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        [Fact]
        public void CompressesAndDecompressesInPlaceOnTheCallingThread()
        {
            string file = Path.Combine(Folder, "a.txt");
            File.WriteAllBytes(file, Original);

            new ZipManager().CompressFileAsync(file);
            File.Delete(file);
            new ZipManager().DecompressFileAsync(file + ".min");

            Assert.Equal(Original, File.ReadAllBytes(file));
            Assert.False(File.Exists(file + ".min"));
        }

        private static Task<RunWorkerCompletedEventArgs> Completed(ZipManager zip)
        {
            var completed = new TaskCompletionSource<RunWorkerCompletedEventArgs>();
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
            zip.CompressFile(file, packed);
            Assert.Null((await compressed).Error);

            zip = new ZipManager();
            var decompressed = Completed(zip);
            zip.DecompressFile(Path.Combine(packed, "a.txt.min"), unpacked);
            Assert.Null((await decompressed).Error);

            Assert.Equal(Original, File.ReadAllBytes(Path.Combine(unpacked, "a.txt")));
            Assert.True(File.Exists(Path.Combine(packed, "a.txt.min")));
        }
    }
}
