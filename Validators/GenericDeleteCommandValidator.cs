/*
 * Validates a generic delete command by counting matches in MongoDB. Once the filter and type
 * names are present, the raw filter JSON is run against the tenant collection named after the type
 * plus an "s". At least one document must match, and the row-level security filter for removal
 * must not hide any of those matches. When the tenant config enables it, documents already marked
 * for deletion are left out of every count.
 */
using FluentValidation;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.GraphQL.Commands;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.GraphQL.Models;
using System.Linq;

namespace ObvaRen.GraphQL.Validators
{
    /// <summary>
    /// Validators for GenericDeleteCommand
    /// </summary>
    public class GenericDeleteCommandValidator : AbstractValidator<GenericDeleteCommand>
    {
        private readonly IBlocksMongoDbDataContextProvider _mongoRepository;
        private readonly ISecurityContextProvider _securityDataProvider;

        /// <summary>
        /// GenericDeleteCommandValidator Constructor
        /// </summary>
        /// <param name="mongoRepository"></param>
        /// <param name="securityDataProvider"></param>
        public GenericDeleteCommandValidator(IBlocksMongoDbDataContextProvider mongoRepository, ISecurityContextProvider securityDataProvider)
        {
            _mongoRepository = mongoRepository;
            _securityDataProvider = securityDataProvider;

            RuleFor(p => p.Filter).NotEmpty()
                .WithMessage("Filter cannot be empty");
            RuleFor(p => p.TypeFullName).NotEmpty();
            RuleFor(p => p.TypeName).NotEmpty();

            // Both database checks are chained on one rule and run only for a non-empty filter,
            // since that filter string is parsed as a BSON document.
            RuleFor(p => p)
                .Must(HaveDocumentsToDelete)
                .WithMessage("No documents found")
                .Must(HavePermissionToDelete)
                .WithMessage("User does not have enough permission to perform this operation")
                .When(p => !string.IsNullOrEmpty(p.Filter));
        }

        private bool HaveDocumentsToDelete(GenericDeleteCommand command)
        {
            // The collection name is the type name with "s" appended; for example, TypeName Order
            // reads the Orders collection.
            var blocksMongoCollection = _mongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(command.TypeName + "s");
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);

            if (CheckConfigIfFilterIsMarkedToDeleteEnable())
            {
                // ANDs IsMarkedToDelete false onto the caller's filter so documents already marked
                // for deletion do not count as matches.
                filter &= BsonSerializer.Deserialize<BsonDocument>("{'IsMarkedToDelete' : false}");
            }

            long totalRecords = blocksMongoCollection.CountDocuments(filter);

            // Zero matching documents fails with "No documents found".
            return totalRecords > 0;
        }

        private bool HavePermissionToDelete(GenericDeleteCommand command)
        {
            var blocksMongoCollection = _mongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(command.TypeName + "s");

            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
            if (CheckConfigIfFilterIsMarkedToDeleteEnable())
            {

                filter &= BsonSerializer.Deserialize<BsonDocument>("{'IsMarkedToDelete' : false}");
            }

            // This unsecured count is the baseline that the secured count below must equal.
            var totalRecords = blocksMongoCollection.CountDocuments(filter);

            // The same filter is narrowed by the row-level security filter for the Remove action,
            // using the caller's security context and roles, and then counted again.
            filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, PdsActionEnum.Remove, _securityDataProvider.GetSecurityContext(), _securityDataProvider.GetSecurityContext().Roles.ToList());
            long filteredRecords = blocksMongoCollection.CountDocuments(filter);

            // Any difference means the caller cannot remove some matched documents; for example,
            // 10 matched but only 7 visible under security fails the rule.
            if (totalRecords != filteredRecords)
                return false;

            return true;
        }

        private bool CheckConfigIfFilterIsMarkedToDeleteEnable()
        {
            var configFilter = Builders<PdsConfig>.Filter.Empty;
            // Reads the first document in PdsConfigs with an empty filter; each of the two checks
            // calls this, so the config is queried again every time.
            var config = _mongoRepository.GetTenantDataContext().GetCollection<PdsConfig>("PdsConfigs").Find(configFilter).FirstOrDefault();

            // With no config document, the marked-to-delete exclusion stays off.
            return config != null && config.FilterIsMarkedToDelete;
        }
    }
}
