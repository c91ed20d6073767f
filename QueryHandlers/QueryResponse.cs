/*
 * Result envelope returned by the query handlers: Success, TotalCount and Data on normal runs, or
 * only ValidationResult when validation fails.
 */
using System.Collections.Generic;
using FluentValidation.Results;

namespace ObvaRen.GraphQL.QueryHandlers
{
    public class QueryResponse<T>
    {
        public bool Success { get; set; }
        public IEnumerable<T> Data { get; set; }
        public IEnumerable<T> FullTextSearchData { get; set; }
        public long TotalCount { get; set; }
        public ValidationResult ValidationResult { get; set; }
        public string ErrorMessage { get; set; }
    }
}
