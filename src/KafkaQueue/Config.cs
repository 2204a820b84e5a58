/*
 * Holds the Kafka connection settings, filled from JSON fields whose names match these snake_case
 * members.
 */
namespace KafkaQueue.Config
{
    public class KafkaConfigValues
    {
        public string kafka_servers;
        public string kafka_topic;
        public string kafka_group;
    }
}
