/*
 * Holds the settings for an aggregation over a named entity: grouping, filter, unwind, sort,
 * paging, and whether data or a count comes back.
 */
namespace ObvaRen.GraphQL.Queries
{
    public class AggregateQuery
    {
        public AggregateQuery()
        {
            // Filter starts as an empty JSON object rather than null.
            Filter = "{}";
        }

        public string EntityName { get; set; }
        public string Group { get; set; }
        public string Filter { get; set; }
        public string Unwind { get; set; }
        public string Sort { get; set; }
        public bool ReturnData { get; set; }
        public bool ReturnCount { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }
}
