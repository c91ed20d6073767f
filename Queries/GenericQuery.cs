/*
 * Holds the settings for a paged entity query: projected fields, filter, sort, count and data
 * flags, search and unwind options, and type metadata.
 */
using ObvaRen.GraphQL.MetaDataModels;
using System.Collections.Generic;

namespace ObvaRen.GraphQL.Queries
{
    public class GenericQuery
    {
        public GenericQuery()
        {
            // By default data is returned and the count is not, starting at page 1 with 10 items
            // per page.
            ReturnData = true;
            PageNumber = 1;
            PageSize = 10;
        }

        public List<string> ProjectedFields { get; set; }
        public string Filter { get; set; }
        public string Sort { get; set; }
        public bool ReturnCount { get; set; }
        public bool ReturnData { get; set; }
        public bool IsFullTextSearch { get; set; }
        public bool IsCaseInsensitiveSort { get; set; }
        public string Unwind { get; set; }
        public string TypeName { get; set; }
        public string TypeFullName { get; set; }
        public EntityMeta EntityMeta { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }
}
