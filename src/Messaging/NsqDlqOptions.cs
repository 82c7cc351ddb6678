/*
 * Holds the dead-letter topic, the producer address, and the attempt limit and backoff bounds used
 * when retrying failed messages.
 */
namespace VelnoFen.Worker.Messaging
{
    public class NsqDlqOptions
    {
        public string DlqTopic { get; set; }
        public int MaxAttempts { get; set; }
        public int BaseBackoffSeconds { get; set; }
        public int MaxBackoffSeconds { get; set; }
        public string ProducerNsqdTcpAddress { get; set; }
    }
}
