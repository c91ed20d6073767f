using MongoDB.Bson;
using MongoDB.Driver;
using ObvaRen.Genesis.Framework.Infrastructure;

namespace ObvaRen.GraphQL.Infrastructure
{
    public static class RowLevelSecurityFilterInjection
    {
        /// <summary>
        /// Keeps the records whose rights for the action name the user's id or one of the roles,
        /// the context's roles when none are given; with no roles at all only the id counts.
        /// </summary>
        public static FilterDefinition<BsonDocument> InjectRowLevelSecurityFilter(FilterDefinition<BsonDocument> filter,
            PdsActionEnum action, SecurityContext context, List<string> roles = null)
        {
            var right = action switch
            {
                PdsActionEnum.Read or PdsActionEnum.Export => "Read",
                PdsActionEnum.Write => "Write",
                PdsActionEnum.Update or PdsActionEnum.UpdateRow => "Update",
                _ => "Delete"
            };
            var builder = Builders<BsonDocument>.Filter;
            return filter & builder.Or(builder.AnyEq("IdsAllowedTo" + right, context.UserId),
                builder.AnyIn("RolesAllowedTo" + right, roles ?? context.Roles ?? Enumerable.Empty<string>()));
        }
    }
}
