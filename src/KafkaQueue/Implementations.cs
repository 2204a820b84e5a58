/*
 * Runs a blocking consume loop on the configured topic and passes each message's key and value to
 * the listener, one message at a time on the calling thread. Stop only clears a flag that the loop
 * checks between polls, so Start returns about a second after Stop is called.
 */
using System;
using Confluent.Kafka;
using KafkaQueue.Clients;
using KafkaQueue.Config;

namespace KafkaQueue.Implementations
{
    public class KafkaConsumerService
    {
        private readonly KafkaConfigValues configValues;
        private readonly KafkaListener listener;
        /// <summary>
        /// volatile so that the loop in Start sees a Stop called from another thread.
        /// </summary>
        private volatile bool running = true;

        public KafkaConsumerService(KafkaConfigValues configValues, KafkaListener listener)
        {
            this.configValues = configValues;
            this.listener = listener;
        }

        public void Start()
        {
            ConsumerConfig config = new ConsumerConfig();
            config.BootstrapServers = configValues.kafka_servers;
            config.GroupId = configValues.kafka_group;
            // A group with no committed offset starts at the topic's first message, so messages
            // produced before Start are still read.
            config.AutoOffsetReset = AutoOffsetReset.Earliest;

            using (IConsumer<string, string> consumer = new ConsumerBuilder<string, string>(config).Build())
            {
                consumer.Subscribe(configValues.kafka_topic);
                while (running)
                {
                    // The one-second timeout limits how long Stop waits. Null means no message
                    // arrived in that time.
                    ConsumeResult<string, string> result = consumer.Consume(TimeSpan.FromSeconds(1));
                    if (result != null)
                        listener.OnMessage(result.Message.Key, result.Message.Value);
                }
                consumer.Close();
            }
        }

        public void Stop()
        {
            running = false;
        }
    }
}
