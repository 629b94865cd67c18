/*
 * Pass seeds one Batch, which has a server, with files of distinct sizes and ages. It puts them in
 * Temp, in both CloudServices folders and in the shared folder, then runs the program twice and
 * keeps both outputs. xUnit builds this fixture once for every fact in PassTests. Each fact only
 * reads files and output to check one rule of the pass, so the facts can run in any order.
 */
using System;
using System.IO;
using Xunit;

namespace GalsaNor.Tests
{
    // One folder, run twice through GalsaNor.exe: every job of a pass over the inputs below.
    public sealed class Pass : IDisposable
    {
        public readonly Batch Batch = new Batch(true);
        public readonly byte[] Telemetry, Replay, Offline;
        public readonly string First, Second;

        public Pass()
        {
            var week = TimeSpan.FromDays(8);
            // The telemetry file is four full chunks plus 123 bytes. With a chunk size of 1000,
            // for example, that is 4123 bytes, sent as four full chunks and one of 123, so the
            // upload takes the partitioned path.
            Telemetry = Batch.Bytes(Batch.ChunkSize * 4 + 123);
            Replay = Batch.Bytes(3000);
            Offline = Batch.Bytes(500);
            Batch.Put("Temp/a.smkt", Telemetry);
            Batch.Put("Temp/b.smkrz", Replay);
            Batch.Put("Temp/x-1.smkt", Offline);
            // Eight days is past the seven-day limit the facts check.
            Batch.Put("Temp/viejo.smkt", Batch.Bytes(10), week);
            // Each of these extensions exercises a different rule: deletion, keeping, upload to
            // SFM, or deletion without upload.
            Batch.Put("Temp/c.smkr", Batch.Bytes(11));
            Batch.Put("Temp/d.csv", Batch.Bytes(12));
            Batch.Put("Temp/e.vrc", Batch.Bytes(13));
            Batch.Put("Temp/f.smklog", Batch.Bytes(14));
            Batch.Put("Temp/g.zip", Batch.Bytes(15));
            // Two hours old against one just written brackets the one-hour rename rule.
            Batch.Put("Data/CloudServices/old.log", Batch.Bytes(16), TimeSpan.FromHours(2));
            Batch.Put("Data/CloudServices/new.log", Batch.Bytes(17));
            // The "../" places this file in Root/Data/CloudServices, the folder above the program.
            Batch.Put("../Data/CloudServices/z.log", Batch.Bytes(18));
            Batch.Put("../Data/CloudServices/z.txt", Batch.Bytes(19));
            // These go under run/C:/Telemetry, the same place Batch.Shared points to.
            Batch.Put("C:/Telemetry/stale.csv", Batch.Bytes(20), week);
            Batch.Put("C:/Telemetry/fresh.csv", Batch.Bytes(21));
            Batch.Put("C:/Telemetry/InformesPDF/stale.pdf", Batch.Bytes(22), week);
            Batch.Put("C:/Telemetry/InformesPDF/fresh.pdf", Batch.Bytes(23));

            First = Batch.Run();
            // The offline file stays in Temp; it changes before the second run.
            Batch.Put("Temp/x-1.smkt", Batch.Bytes(501));
            // The 501 new bytes differ from Offline. The shared x-1.csv still holding Offline
            // after this run shows the existing copy was not overwritten.
            Second = Batch.Run();
        }

        public void Dispose() => Batch.Dispose();
    }

    public class PassTests : IClassFixture<Pass>
    {
        private readonly Pass pass;
        private readonly Batch batch;

        public PassTests(Pass pass)
        {
            this.pass = pass;
            batch = pass.Batch;
        }

        [Fact]
        public void TelemetryAndReplayAreUploadedWholeToSocratesAndLeaveTemp()
        {
            Assert.Contains("Terminado proceso de batch", pass.First);
            Assert.Contains("Enviando en modo particionado", pass.First);
            // Comparing the whole byte arrays shows the chunks arrived complete and in order.
            Assert.Equal(pass.Telemetry, File.ReadAllBytes(Path.Combine(batch.Socrates, "a.smkt")));
            Assert.Equal(pass.Replay, File.ReadAllBytes(Path.Combine(batch.Socrates, "b.smkrz")));
            Assert.False(File.Exists(Path.Combine(batch.Temp, "a.smkt")));
            Assert.False(File.Exists(Path.Combine(batch.Temp, "b.smkrz")));
        }

        [Fact]
        public void TempFileOlderThanSevenDaysIsDeletedWithoutUpload()
        {
            Assert.False(File.Exists(Path.Combine(batch.Temp, "viejo.smkt")));
            Assert.False(File.Exists(Path.Combine(batch.Socrates, "viejo.smkt")));
        }

        [Fact]
        public void OfflineSessionFileIsNotUploadedAndStaysInTemp()
        {
            Assert.True(File.Exists(Path.Combine(batch.Temp, "x-1.smkt")));
            Assert.False(File.Exists(Path.Combine(batch.Socrates, "x-1.smkt")));
        }

        [Fact]
        public void SmkrAndCsvAreClearedFromTempButVrcStays()
        {
            Assert.False(File.Exists(Path.Combine(batch.Temp, "c.smkr")));
            Assert.False(File.Exists(Path.Combine(batch.Temp, "d.csv")));
            Assert.True(File.Exists(Path.Combine(batch.Temp, "e.vrc")));
        }

        [Fact]
        public void LauncherCloudServicesLogsAreDeletedOtherFilesStay()
        {
            var launcher = Path.Combine(batch.Root, "Data", "CloudServices");
            Assert.False(File.Exists(Path.Combine(launcher, "z.log")));
            Assert.True(File.Exists(Path.Combine(launcher, "z.txt")));
        }

        [Fact]
        public void SmklogIsUploadedDirectToSfmAndZipIsDeletedWithoutUpload()
        {
            Assert.Contains("Enviando en modo direct", pass.First);
            // Bytes(14) regenerates f.smklog's exact content, because it is seeded by its count.
            Assert.Equal(Batch.Bytes(14), File.ReadAllBytes(Path.Combine(batch.Sfm, "f.smklog")));
            Assert.False(File.Exists(Path.Combine(batch.Temp, "f.smklog")));
            Assert.False(File.Exists(Path.Combine(batch.Temp, "g.zip")));
            Assert.False(File.Exists(Path.Combine(batch.Sfm, "g.zip")));
        }

        [Fact]
        public void CloudServicesLogOlderThanAnHourIsRenamedToCsLogYoungerStays()
        {
            var cloud = Path.Combine(batch.Folder, "Data", "CloudServices");
            Assert.Contains("Renombrado archivo a", pass.First);
            // The expected name joins the machine name, an underscore and the base name with a
            // .csLog extension, so old.log becomes MACHINE_old.csLog.
            Assert.Contains(Environment.MachineName + "_old.csLog", pass.First);
            Assert.False(File.Exists(Path.Combine(cloud, "old.log")));
            Assert.True(File.Exists(Path.Combine(cloud, "new.log")));
        }

        [Fact]
        public void SharedFoldersLoseFilesOlderThanSevenDaysAndKeepRecentOnes()
        {
            var pdf = Path.Combine(batch.Shared, "InformesPDF");
            Assert.False(File.Exists(Path.Combine(batch.Shared, "stale.csv")));
            Assert.True(File.Exists(Path.Combine(batch.Shared, "fresh.csv")));
            Assert.False(File.Exists(Path.Combine(pdf, "stale.pdf")));
            Assert.True(File.Exists(Path.Combine(pdf, "fresh.pdf")));
        }

        [Fact]
        public void SessionFilesAreCopiedToSharedFolderTelemetryAsCsv()
        {
            // a.smkt appears in the shared folder as a.csv, while b.smkrz keeps its extension.
            Assert.Equal(pass.Telemetry, File.ReadAllBytes(Path.Combine(batch.Shared, "a.csv")));
            Assert.Equal(pass.Replay, File.ReadAllBytes(Path.Combine(batch.Shared, "b.smkrz")));
        }

        [Fact]
        public void SecondRunDoesNotCopyOverAFileAlreadyInSharedFolder()
        {
            Assert.Contains("ya existe en el directorio de destino", pass.Second);
            Assert.Equal(pass.Offline, File.ReadAllBytes(Path.Combine(batch.Shared, "x-1.csv")));
        }
    }
}
