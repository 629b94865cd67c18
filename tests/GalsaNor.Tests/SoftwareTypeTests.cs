/*
 * Runs once with softwareType set to 18. It checks that no shared folder or backslash-named entry
 * is made under run, and that the telemetry file stays in Temp without reaching Socrates. It also
 * checks that the log file still arrives intact in SFM.
 */
using System.IO;
using Xunit;

namespace GalsaNor.Tests
{
    public class SoftwareTypeTests
    {
        [Fact]
        public void SoftwareType18SkipsSharedFolderAndTelemetryButUploadsLogs()
        {
            using var batch = new Batch(true, ("softwareType", "18"));
            batch.Put("Temp/s.smkt", Batch.Bytes(100));
            batch.Put("Temp/s.smklog", Batch.Bytes(101));

            var output = batch.Run();

            Assert.Contains("Terminado proceso de batch", output);
            Assert.False(Directory.Exists(Path.Combine(batch.Folder, "C:")));
            Assert.False(File.Exists(Path.Combine(batch.Folder, @"C:\Telemetry")));
            Assert.True(File.Exists(Path.Combine(batch.Temp, "s.smkt")));
            Assert.False(File.Exists(Path.Combine(batch.Socrates, "s.smkt")));
            // Bytes(101) regenerates s.smklog's content, because it is seeded by its count.
            Assert.Equal(Batch.Bytes(101), File.ReadAllBytes(Path.Combine(batch.Sfm, "s.smklog")));
        }
    }
}
