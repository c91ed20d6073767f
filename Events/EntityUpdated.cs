/*
 * Holds an entity's names, a filter, an IncQuery string and the values after an update.
 * PrintUpdates turns those values into text, one "key : value" line per entry.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObvaRen.GraphQL.Events
{
    public class EntityUpdated
    {
        public string EntityName { get; set; }
        public string EntityFullName { get; set; }
        public string Filter { get; set; }
        public string IncQuery { get; set; }
        public Dictionary<string, object> AfterUpdate { get; set; }

        public string PrintUpdates()
        {
            if (AfterUpdate == null || AfterUpdate.Count.Equals(0))
            {
                return "No update from pds update command handler";
            }

            var build = new StringBuilder();

            foreach (var kvp in AfterUpdate)
            {
                // A null value is interpolated as an empty string, so its line ends after the
                // colon.
                build.AppendLine($"{kvp.Key} : {kvp.Value}");
            }
            return build.ToString();
        }
    }

}
