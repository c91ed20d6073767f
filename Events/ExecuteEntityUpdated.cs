/*
 * Holds an id, name and full name for both a root observable entity and an observable entity, plus
 * a filter, an IncQuery string, the values after an update and the latest data as a JSON object.
 * PrintUpdates prints only AfterUpdate and leaves EntityLatestData out of its text.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObvaRen.GraphQL.Events
{
    public class ExecuteEntityUpdated
    {
        public string RootObservableEntityId { get; set; }
        public string RootObservableEntityName { get; set; }
        public string RootObservableEntityFullName { get; set; }
        public string ObservableEntityId { get; set; }
        public string ObservableEntityName { get; set; }
        public string ObservableEntityFullName { get; set; }
        public string Filter { get; set; }
        public string IncQuery { get; set; }
        public Dictionary<string, object> AfterUpdate { get; set; }
        public JObject EntityLatestData { get; set; }

        public string PrintUpdates()
        {
            // A null dictionary and an empty one both return the same fixed message instead of an
            // empty string.
            if (AfterUpdate == null || AfterUpdate.Count.Equals(0))
            {
                return "No update from pds update command handler";
            }

            var build = new StringBuilder();

            foreach (var kvp in AfterUpdate)
            {
                build.AppendLine($"{kvp.Key} : {kvp.Value}");
            }
            return build.ToString();
        }

    }

}
