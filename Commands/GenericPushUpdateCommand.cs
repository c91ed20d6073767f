/*
 * Carries an update of the records Filter matches, as JSON values plus UpdateQuery, PushQuery and
 * ArrayFilter strings.
 */
using Newtonsoft.Json.Linq;

namespace ObvaRen.GraphQL.Commands
{
    public class GenericPushUpdateCommand
    {
        public string Filter { get; set; }
        public string TypeName { get; set; }
        public string TypeFullName { get; set; }
        public JObject EntityData { get; set; }
        public string UpdateQuery { get; set; }
        public string PushQuery { get; set; }
        public string ArrayFilter { get; set; }
    }
}
