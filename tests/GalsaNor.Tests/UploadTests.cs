using System.IO;
using Xunit;

namespace GalsaNor.Tests
{
    public class UploadTests
    {
        [Fact]
        public void TelemetryAndReplayInTempAreUploadedToSocratesAndLeaveTemp()
        {
            using var batch = new Batch(true);
            var telemetry = Batch.Bytes(batch.ChunkSize * 4 + 123);
            var replay = Batch.Bytes(3000);
            batch.Put("Temp/a.smkt", telemetry);
            batch.Put("Temp/b.smkrz", replay);

            var output = batch.Run();

            Assert.Contains("Terminado proceso de batch", output);
            Assert.Equal(telemetry, File.ReadAllBytes(Path.Combine(batch.Socrates, "a.smkt")));
            Assert.Equal(replay, File.ReadAllBytes(Path.Combine(batch.Socrates, "b.smkrz")));
            Assert.False(File.Exists(Path.Combine(batch.Temp, "a.smkt")));
            Assert.False(File.Exists(Path.Combine(batch.Temp, "b.smkrz")));
        }
    }
}
