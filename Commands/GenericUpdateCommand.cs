/*
 * Carries an update of the records Filter matches, as JSON values plus an IncQuery string, an
 * event name and data.
 */
using Newtonsoft.Json.Linq;

namespace ObvaRen.GraphQL.Commands
{
    public class GenericUpdateCommand
    {
        public string Filter { get; set; }
        public string TypeName { get; set; }
        public string TypeFullName { get; set; }
        public JObject EntityData { get; set; }
        public string IncQuery { get; set; }
        public string EventName { get; set; }
        public string EventData { get; set; }
    }
}
