/*
 * Tests DownloadManager against a PatchServer on the loopback address. Each test instance gets its
 * own server and a random game folder in the temp directory, and Dispose removes both. Most tests
 * put the bytes to serve in Server.Files and call Update. Update publishes a patch description as
 * updater.json and reads it back through DownloadJson. It queues each item whose local MD5
 * differs, then blocks until onException or onDownloadCompleted releases it. The abort test wires
 * its own handlers and queues FileDetails directly.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Updater.Events;
using Updater.Models;
using Updater.Modules;
using Xunit;

/* Global is static: the tests run one at a time */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests
{
    public class DownloadManagerTests : IDisposable
    {
        /* ".min" in the game folder's name is not the extension of a compressed download */
        private readonly string Game = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".mine")).FullName;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own listener on its
        /// own port.
        /// </summary>
        private readonly PatchServer Server = new PatchServer();

        /// <summary>
        /// 100000 bytes cycling through 0 to 6; MD5Of of this array is the checksum the patch lists
        /// for readme.txt.
        /// </summary>
        private readonly byte[] Readme = Enumerable.Range(0, 100000).Select(i => (byte)(i % 7)).ToArray();

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Game, true);
        }

        /// <summary>
        /// Lowercase hex with the dashes removed: BitConverter gives "0A-FF" for bytes 0x0A, 0xFF,
        /// which becomes "0aff". Update compares it with GetMD5Checksum's output by plain string
        /// inequality.
        /// </summary>
        private static string MD5Of(byte[] bytes)
        {
            return BitConverter.ToString(MD5.Create().ComputeHash(bytes)).Replace("-", string.Empty).ToLower();
        }

        /// <summary>
        /// Item is serialized by property name, so these names are what the JSON items carry.
        /// Folder is null, and Update's completion handler moves the file straight into the game
        /// folder by Name.
        /// </summary>
        private static object Item(string name, string checksum, string link, long lenght, bool compressed = false)
        {
            return new { Name = name, Checksum = checksum, Link = link, Lenght = lenght, Type = FiletType.ROOT, Folder = (string)null, Compressed = compressed };
        }

        /// <summary>
        /// Serves the patch as updater.json and runs the update the way MainWindow_Loaded and its handlers drive DownloadManager.
        /// </summary>
        private (DownloadManager Manager, ExceptionArgs Error, int Progress) Update(params object[] items)
        {
            // The single catalog is named "Game", and Domain points back at this server, so
            // relative links resolve against it.
            Server.Files["updater.json"] = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(
                new { Domain = Server.Url, Patch = new Dictionary<string, object[]> { { "Game", items } } }));

            var Download = new DownloadManager(Game);
            var done = new ManualResetEventSlim();
            ExceptionArgs error = null;
            int progress = 0;
            // A failure releases the wait here, because the test then expects no
            // onDownloadCompleted.
            Download.onException += (s, e) => { error = e; done.Set(); };
            Download.onBeforeDownloadFileCompleted += (s, e) =>
            {
                // The exception thrown here is expected to come back through onException; the
                // corrupted-download test asserts its message.
                if (Download.GetMD5Checksum(e.Details.Path) != e.Details.Checksum)
                    throw new Exception("[" + e.Details.Name + "] The downloaded file is corrupted.");
            };
            // Interlocked is used because the handler may run on a thread other than the one that
            // reads progress afterwards.
            Download.onDownloadFileProgress += (s, e) => Interlocked.Increment(ref progress);
            Download.onDownloadFileCompleted += (s, e) =>
            {
                string path = Path.Combine(Game, e.Details.Name);
                // File.Move throws if the target exists, so any installed copy is removed first;
                // File.Delete does nothing for a missing file.
                File.Delete(path);
                File.Move(e.Details.Path, path);
            };
            Download.onDownloadCompleted += (s, e) => done.Set();

            // The patch is fetched through the manager's own DownloadJson rather than read from
            // Server.Files.
            PatchInfo Info = JsonConvert.DeserializeObject<PatchInfo>(Download.DownloadJson(Server.Url + "updater.json"));
            // Global.Url is what relative links are resolved against; it is static, hence the
            // serial test run.
            Global.Url = Info.Domain;
            foreach (var catalogs in Info.Patch)
                foreach (var item in catalogs.Value)
                    if (Download.GetMD5Checksum(Path.Combine(Game, item.Name)) != item.Checksum)
                        Download.AddQueue(item);
            Download.DownloadFile();

            // Waiting is capped at 30 seconds, so a hung update fails the test instead of blocking
            // it.
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "The update did not end.");
            return (Download, error, progress);
        }

        [Fact]
        public void ChecksDownloadsAndDecompressesThePatch()
        {
            /* The compressed file is made with ZipManager, as the patch server's files are */
            byte[] library = Enumerable.Range(0, 50000).Select(i => (byte)(i * 31 % 251)).ToArray();
            string source = Path.Combine(Game, "source");
            Directory.CreateDirectory(source);
            File.WriteAllBytes(Path.Combine(source, "data.dll"), library);
            new ZipManager().CompressFileAsync(Path.Combine(source, "data.dll"));
            byte[] packed = File.ReadAllBytes(Path.Combine(source, "data.dll.min"));
            // Only installed files must remain in the game folder for the listing checked at the
            // end.
            Directory.Delete(source, true);

            Server.Files["files/readme.txt"] = Readme;
            Server.Files["files/data.dll.min"] = packed;
            File.WriteAllText(Path.Combine(Game, "same.txt"), "up to date"); // not on the server: queuing it would fail

            var run = Update(
                Item("readme.txt", MD5Of(Readme), "files/readme.txt", Readme.Length),
                Item("data.dll", MD5Of(library), "files/data.dll.min", packed.Length, true),
                Item("same.txt", MD5Of(File.ReadAllBytes(Path.Combine(Game, "same.txt"))), "files/same.txt", 10));

            Assert.Null(run.Error);
            Assert.Equal(2, run.Manager.Count);
            Assert.True(run.Progress > 0);
            // The exact sorted listing shows that no temporary or .min file was left behind.
            Assert.Equal(new[] { "data.dll", "readme.txt", "same.txt" }, Directory.GetFiles(Game).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(Readme, File.ReadAllBytes(Path.Combine(Game, "readme.txt")));
            Assert.Equal(library, File.ReadAllBytes(Path.Combine(Game, "data.dll")));
        }

        [Fact]
        public void AMissingFileRaisesAnExceptionAndLeavesNoTemporaryFile()
        {
            // The server answers 404 for this link, and the checksum "0" differs from any MD5, so
            // the item is queued.
            var run = Update(Item("missing.txt", "0", "files/missing.txt", 10));

            Assert.Contains("[missing.txt]", run.Error.Ex.Message);
            Assert.True(run.Error.Critical);
            Assert.Empty(Directory.GetFiles(Game));
        }

        [Fact]
        public void ACorruptedDownloadRaisesAnExceptionAndLeavesNoTemporaryFile()
        {
            Server.Files["files/readme.txt"] = Readme;

            // The listed checksum belongs to a one-byte array, so the check in
            // onBeforeDownloadFileCompleted throws.
            var run = Update(Item("readme.txt", MD5Of(new byte[] { 1 }), "files/readme.txt", Readme.Length));

            Assert.Contains("[readme.txt] The downloaded file is corrupted.", run.Error.Ex.Message);
            Assert.Empty(Directory.GetFiles(Game));
        }

        [Fact]
        public void ABadGatewayIsRetriedAndLeavesOnlyTheInstalledFile()
        {
            Server.Files["files/readme.txt"] = Readme;
            // The first request for readme.txt gets a 502, and the second gets the file.
            Server.FailFirst["files/readme.txt"] = 1;

            var run = Update(Item("readme.txt", MD5Of(Readme), "files/readme.txt", Readme.Length));

            Assert.Null(run.Error);
            // The test expects one recorded retry for the single 502.
            Assert.Equal(1, run.Manager.CurrentFile.Attempt);
            Assert.Equal(new[] { Path.Combine(Game, "readme.txt") }, Directory.GetFiles(Game));
            Assert.Equal(Readme, File.ReadAllBytes(Path.Combine(Game, "readme.txt")));
        }

        [Fact]
        public void AbortOnTheUpdatersOwnFileStopsTheQueueAndTheCompletion()
        {
            Server.Files["files/Updater.exe"] = Readme;
            Server.Files["files/readme.txt"] = Readme;
            var Download = new DownloadManager(Game);
            var aborted = new ManualResetEventSlim();
            var wentOn = new ManualResetEventSlim();
            // Only readme.txt completing sets wentOn here, and Abort is called on the first
            // completion.
            Download.onDownloadFileCompleted += (s, e) =>
            {
                if (e.Details.Name != "Updater.exe")
                    wentOn.Set();
                Download.Abort(); // as MainWindow does before it restarts the new Updater.exe
                aborted.Set();
            };
            // onDownloadCompleted firing would also count as the update going on.
            Download.onDownloadCompleted += (s, e) => wentOn.Set();

            // There is no updater.json here, so the link base is set directly.
            Global.Url = Server.Url;
            // Updater.exe is queued first. With no onBeforeDownloadFileCompleted handler, no
            // checksum is checked.
            Download.AddQueue(new FileDetails { Name = "Updater.exe", Link = "files/Updater.exe", Lenght = Readme.Length });
            Download.AddQueue(new FileDetails { Name = "readme.txt", Link = "files/readme.txt", Lenght = Readme.Length });
            Download.DownloadFile();

            Assert.True(aborted.Wait(TimeSpan.FromSeconds(30)), "The updater's own file was not downloaded.");
            // A 2-second quiet period is the evidence that neither readme.txt nor the completion
            // followed.
            Assert.False(wentOn.Wait(TimeSpan.FromSeconds(2)), "The update went on after the abort.");
        }
    }
}
