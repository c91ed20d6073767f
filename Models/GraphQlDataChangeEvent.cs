/*
 * Describes a data change as JSON payloads, with an event type, name and data.
 */
namespace ObvaRen.GraphQL.Models
{
    public class GraphQlDataChangeEvent
    {
        public string EventType { get; set; }
        public string EventTriggeredByJsonPayload { get; set; }
        public string JsonPayload { get; set; }
        public string EventName { get; set; }
        public string EventData { get; set; }
    }
}
