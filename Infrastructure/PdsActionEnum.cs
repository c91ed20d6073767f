/*
 * Lists data actions, which the row-level filter folds into four rights.
 */
namespace ObvaRen.GraphQL.Infrastructure
{
    public enum PdsActionEnum
    {
        Read,
        Write,
        Update,
        UpdateRow,
        Delete,
        Remove,
        Export
    }
}
