/*
 * Declares the data-service operations a caller uses on entity records: counting and existence
 * checks, insert, delete, update with extra push or pull clauses, paged and grouped queries,
 * permission changes and single-item reads. Most operations are generic over the record type T,
 * and several also take an entity name string instead; GetEntityType maps such a name to its Type.
 * Writes return a Response, and the example host treats an empty ErrorMessages list as success.
 * Query and AggregateQuery return their results directly rather than as tasks.
 */
using ObvaRen.GraphQL.Models;

namespace ObvaRen.GraphQL.Abstractions
{
    public interface IGraphQLDataServiceClient
    {
        Task<long> CountAsync<T>(string filter);
        Task<bool> ExistsAsync<T>(string filter);
        Task<bool> ExistsAsync(string entityName, string filter);
        Task<Response> InsertAsync<T>(T record);
        Task<Response> InsertAsync(object item, string entityName = null);
        Task<Response> DeleteAsync<T>(string filter);
        Task<Response> UpdateAsync<T>(IDictionary<string, object> updates, string filter);
        Task<Response> UpdateAsync(string entityName, IDictionary<string, object> updates, string filter);
        Task<Response> PushUpdateAsync<T>(IDictionary<string, object> updates, string filter, string UpdateQuery, string PushQuery, string ArrayFilter);
        Task<Response> PullUpdateAsync<T>(IDictionary<string, object> updates, string filter, string UpdateQuery, string PushQuery, string ArrayFilter);
        IEnumerable<T> Query<T>(IEnumerable<string> fields, string filter, string sort, int pageNumber, int pageSize);
        IEnumerable<T> AggregateQuery<T>(IEnumerable<string> fields, string filter, string group, string sort, int pageNumber, int pageSize);
        Task<Response> ChangeSecurityPermissionAsync<T>(IEnumerable<string> idsAllowedToDelete, IEnumerable<string> idsAllowedToRead,
            IEnumerable<string> idsAllowedToUpdate, IEnumerable<string> rolesAllowedToDelete, IEnumerable<string> rolesAllowedToRead,
            IEnumerable<string> rolesAllowedToUpdate, string filter, string referenceId, bool isArchiveRequired);
        Type GetEntityType(string entityName);
        Task<T> GetItem<T>(string filter);
        Task<object> GetItem(string entityName, string filter);
    }
}
