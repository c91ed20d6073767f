/*
 * Replaces the inherited null filter and sort with empty JSON objects.
 */
namespace ObvaRen.GraphQL.Queries
{
    public class GenericMongoQuery : GenericQuery
    {
        public GenericMongoQuery()
        {
            Filter = "{}";
            Sort = "{}";
        }
    }
}
