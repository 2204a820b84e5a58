// Stand-in for a Kafka broker: librdkafka's own mock cluster, started by a producer, serves the topic named on the
// command line. Prints the broker's host:port, then produces each line typed, "<type> <json>", with the type as key.
using System;
using Confluent.Kafka;

namespace KafkaBroker
{
    public static class Program
    {
        public static IProducer<string, string> StartCluster(string topic, out string servers)
        {
            ProducerConfig config = new ProducerConfig();
            config.Set("test.mock.num.brokers", "1");
            IProducer<string, string> producer = new ProducerBuilder<string, string>(config).Build();
            using (IAdminClient admin = new DependentAdminClientBuilder(producer.Handle).Build())
            {
                BrokerMetadata broker = admin.GetMetadata(topic, TimeSpan.FromSeconds(10)).Brokers[0];
                servers = broker.Host + ":" + broker.Port;
            }
            return producer;
        }

        private static void Main(string[] args)
        {
            string servers;
            using (IProducer<string, string> producer = StartCluster(args[0], out servers))
            {
                Console.WriteLine(servers);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] parts = line.Split(new char[] { ' ' }, 2);
                    producer.Produce(args[0], new Message<string, string> { Key = parts[0], Value = parts.Length > 1 ? parts[1] : "" });
                    producer.Flush(TimeSpan.FromSeconds(10));
                }
            }
        }
    }
}
