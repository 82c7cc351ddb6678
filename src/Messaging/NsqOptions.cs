/*
 * Settings bound from the NSQ configuration section; without configuration there are no lookupd
 * addresses and five messages in flight.
 */
namespace VelnoFen.Worker.Messaging
{
    public class NsqOptions
    {
        public const string SectionName = "NSQ";

        public string Topic { get; set; }
        public string Channel { get; set; }
        public string[] LookupdHttpAddresses { get; set; } = Array.Empty<string>();
        public int MaxInFlight { get; set; } = 5;

        public NsqDlqOptions Dlq { get; set; }
    }
}
