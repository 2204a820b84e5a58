/*
 * Runs the service end to end in-process. Each test writes config.json next to the binaries with a
 * temp file as the printer port, runs the service's OnTimer on a background thread, and sends it
 * documents over HTTP or Kafka. It then checks the replies and the lines written to the file. A
 * subclass exposes OnStop, and each test waits for the service thread to end after stopping it.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Confluent.Kafka;
using Xunit;

namespace PrintingService.Tests
{
    public class LocalServiceTests
    {
        private const string Invoice = "{\"customer\": \"ACME\", \"items\": [{\"description\": \"Pen\", \"quantity\": 2, \"price\": 1.5}, {\"description\": \"Pad\", \"quantity\": 1, \"price\": 3}]}";
        private const string EmptyInvoice = "{\"customer\": \"ACME\", \"items\": []}";
        /// <summary>
        /// xUnit creates a fresh instance for each test, so each test gets its own empty file and
        /// fiscal numbering starts at 1.
        /// </summary>
        private readonly string paper = Path.GetTempFileName();

        private class TestedService : LocalService
        {
            public void StopService()
            {
                OnStop();
            }
        }

        private Thread Start(TestedService service, string config)
        {
            // The config fragment must end with a comma and a space because printer_port is
            // appended as the last field.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"), "{" + config + "\"printer_port\": \"" + paper + "\"}");
            // Background thread, so a service that never returns cannot keep the test process
            // alive.
            Thread thread = new Thread(() => service.OnTimer(null, null));
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        private static string Post(string type, string body)
        {
            // Retries while nothing is listening yet, sleeping 200 ms each time for up to 100
            // refused connections (about 20 seconds). After that the exception propagates.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new WebClient().UploadString("http://127.0.0.1:8081/" + type, body);
                }
                catch (WebException e) when (e.Status == WebExceptionStatus.ConnectFailure && attempt < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        [Fact]
        public void PrintsDocumentsOverHttp()
        {
            string config = "\"start_mode\": \"http\", \"server_host\": \"http://127.0.0.1:8081/\", ";
            TestedService service = new TestedService();
            Thread thread = Start(service, config);

            // Numbers come from counting the FISCAL NO lines already in the file, so two posts
            // give 1 and then 2.
            Assert.Equal("{\"number\":1,\"total\":6.0}", Post("invoice", Invoice));
            Assert.Equal("{\"number\":2,\"total\":6.0}", Post("invoice", Invoice));
            // The test expects an unsupported type to come back as the ErrorSender JSON rather
            // than as an HTTP failure.
            Assert.Equal("{\"error\":\"Unsupported document type \\\"refund\\\"\"}", Post("refund", Invoice));
            Assert.StartsWith("{\"error\":", Post("invoice", EmptyInvoice));

            string[] lines = File.ReadAllLines(paper);
            // Two invoices of five lines each: header, two items, TOTAL and the fiscal line. The
            // two rejected requests print nothing.
            Assert.Equal(10, lines.Length);
            Assert.Equal("FISCAL NO 1", lines[4]);
            Assert.Equal("FISCAL NO 2", lines[9]);

            service.StopService();
            Assert.True(thread.Join(TimeSpan.FromSeconds(30)));
            // The test expects a restarted service to bind the same address again and continue
            // numbering at 3 from the existing file.
            Start(new TestedService(), config);
            Assert.Equal("{\"number\":3,\"total\":6.0}", Post("invoice", Invoice));
        }

        [Fact]
        public void PrintsDocumentsFromKafka()
        {
            string servers;
            // Starts a one-broker mock cluster. servers receives its host:port.
            using (IProducer<string, string> producer = KafkaBroker.Program.StartCluster("printing", out servers))
            {
                // The empty invoice is queued first, so its failure must not keep the second one
                // from printing.
                producer.Produce("printing", new Message<string, string> { Key = "invoice", Value = EmptyInvoice });
                producer.Produce("printing", new Message<string, string> { Key = "invoice", Value = Invoice });
                producer.Flush(TimeSpan.FromSeconds(10));

                TestedService service = new TestedService();
                Thread thread = Start(service, "\"kafka_servers\": \"" + servers + "\", \"kafka_topic\": \"printing\", \"kafka_group\": \"tests\", ");
                // Polls for up to 60 seconds until the first fiscal line appears, then stops.
                for (int wait = 0; wait < 600 && !File.ReadAllText(paper).Contains("FISCAL NO"); wait++)
                    Thread.Sleep(100);
                service.StopService();
                Assert.True(thread.Join(TimeSpan.FromSeconds(30)));

                string[] lines = File.ReadAllLines(paper);
                // Only the valid invoice printed, so exactly one five-line block is expected.
                Assert.Equal(5, lines.Length);
                Assert.Equal("INVOICE ACME", lines[0]);
                Assert.Equal("FISCAL NO 1", lines[4]);
            }
        }
    }
}
