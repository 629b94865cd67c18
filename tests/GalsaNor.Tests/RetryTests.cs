/*
 * Makes every upload attempt fail in one of two ways and starts the program without waiting for it
 * to end. It watches the output until the rescheduling message appears, then kills the process.
 * The facts require a fourth attempt, no fifth, a process still alive and the pending file still
 * in Temp.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace GalsaNor.Tests
{
    public class RetryTests
    {
        [Theory]
        // No server: every attempt fails to connect. A non-numeric interval falls back to 120 s.
        [InlineData(false, "batchInterval", "pronto")]
        // A transfer type other than 0 or 1 sends nothing: each attempt is incomplete.
        [InlineData(true, "FTP_TransferType", "2")]
        public void PendingFileGivesUpAfterFourAttemptsAndKeepsTheBatchRunning(bool ftpServer, string key, string value)
        {
            using var batch = new Batch(ftpServer, (key, value));
            batch.Put("Temp/p.smkt", Batch.Bytes(200));
            const string again = "El proceso se ejecutará de nuevo en 120 segundos";

            var output = new StringBuilder();
            string Text() { lock (output) return output.ToString(); }
            using var process = batch.Start(output);
            // This waits up to 90 s for the message, checking every 200 ms.
            var until = DateTime.Now.AddSeconds(90);
            while (!process.HasExited && DateTime.Now < until && !Text().Contains(again))
                Thread.Sleep(200);
            // The extra second lets any further output, such as a fifth attempt, arrive before the
            // asserts. It also shows whether the process keeps running.
            Thread.Sleep(1000);
            bool running = !process.HasExited;
            // The process is killed here because disposing the Process object does not end it.
            if (running) process.Kill();

            Assert.Contains(again, Text());
            Assert.Contains("[4/5] Enviando archivo p.smkt", Text());
            Assert.DoesNotContain("[5/5]", Text());
            Assert.True(running);
            Assert.True(File.Exists(Path.Combine(batch.Temp, "p.smkt")));
        }
    }
}
