using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace GalsaNor.Tests
{
    public class RetryTests
    {
        [Fact]
        public void PendingFileKeepsTheBatchRunningWithDefaultIntervalWhenIntervalIsNotANumber()
        {
            using var batch = new Batch(false, ("batchInterval", "pronto"));
            batch.Put("Temp/p.smkt", Batch.Bytes(200));
            const string again = "El proceso se ejecutará de nuevo en 120 segundos";

            var output = new StringBuilder();
            string Text() { lock (output) return output.ToString(); }
            using var process = batch.Start(output);
            var until = DateTime.Now.AddSeconds(90);
            while (!process.HasExited && DateTime.Now < until && !Text().Contains(again))
                Thread.Sleep(200);
            Thread.Sleep(1000);
            bool running = !process.HasExited;
            if (running) process.Kill();

            Assert.Contains(again, Text());
            Assert.True(running);
            Assert.True(File.Exists(Path.Combine(batch.Temp, "p.smkt")));
        }
    }
}
