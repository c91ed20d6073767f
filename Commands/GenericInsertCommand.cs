/*
 * Carries one EntityBase record to insert, with its type's short and full names and an event name
 * and payload.
 */
using ObvaRen.Genesis.Framework.PDS.Entity;

namespace ObvaRen.GraphQL.Commands
{
    public class GenericInsertCommand
    {
        public EntityBase EntityData { get; set; }
        public string TypeName { get; set; }
        public string TypeFullName { get; set; }
        public string EventName { get; set; }
        public string EventData { get; set; }
    }
}
