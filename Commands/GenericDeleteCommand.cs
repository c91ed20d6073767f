/*
 * Carries a delete of the records Filter matches for one type, with an event name and data.
 */
namespace ObvaRen.GraphQL.Commands
{
    public class GenericDeleteCommand
    {
        public string Filter { get; set; }
        public string TypeName { get; set; }
        public string TypeFullName { get; set; }
        public string EventName { get; set; }
        public string EventData { get; set; }
    }
}
