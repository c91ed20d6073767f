/*
 * Rewrites the read, update and delete access lists of every record in one entity collection that
 * matches a client filter, after narrowing that filter with row-level security for the update
 * action. HandleAsync validates the command, builds the security-scoped filter, optionally
 * archives the prior permissions, then issues a single UpdateMany. Archiving runs before the
 * update and uses the same filter, so the snapshot holds the permissions as they were; it is only
 * written when exactly one record matches. An invalid command returns the validation result and
 * touches no data.
 */
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.GraphQL.Commands;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.GraphQL.Validators;
using FluentValidation.Results;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;

namespace ObvaRen.GraphQL.CommandHandlers;

public class ChangeSecurityPermissionCommandHandler : ICommandHandler<ChangeSecurityPermissionCommand, GraphQlCommandResponse>
{
    private readonly DefaultValueInjection defaultValueInjection;
    private readonly IAssemblyLoaderService assemblyLoaderService;
    private readonly ISecurityContextProvider securityDataProvider;
    private readonly IBlocksMongoDbDataContextProvider mongoRepository;
    private readonly ChangeSecurityPermissionCommandValidator validator;
    private readonly RowLevelSecurityInjection rowLevelSecurityInjection;
    /// <summary>
    /// Full type name resolved through the assembly loader at archive time; archive records are
    /// deserialized into this type before insert.
    /// </summary>
    private readonly string EntitySecurityPermissionsArchiveTypeName = "ObvaRen.DataDefination.Core.PrimaryEntities.PlatformDataService.EntitySecurityPermissionsArchive";

    public ChangeSecurityPermissionCommandHandler(ChangeSecurityPermissionCommandValidator validator
                                                       , IBlocksMongoDbDataContextProvider mongoRepository
                                                       , ISecurityContextProvider securityDataProvider
                                                       , IAssemblyLoaderService assemblyLoaderService
                                                       , RowLevelSecurityInjection rowLevelSecurityInjection
                                                       , DefaultValueInjection defaultValueInjection)
    {
        this.mongoRepository = mongoRepository;
        this.validator = validator;
        this.securityDataProvider = securityDataProvider; 
        this.assemblyLoaderService = assemblyLoaderService;
        this.rowLevelSecurityInjection = rowLevelSecurityInjection;
        this.defaultValueInjection = defaultValueInjection;
    }

    public async Task<GraphQlCommandResponse> HandleAsync(ChangeSecurityPermissionCommand command)
    {
        ValidationResult validationResult = await validator.ValidateAsync(command);
        if (!validationResult.IsValid)
        {
            return new GraphQlCommandResponse(validationResult);
        }

        var authData = securityDataProvider.GetSecurityContext();
        FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
        // Adds row-level security conditions for Update to the client filter, so only records this
        // user may update are archived or changed.
        filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, PdsActionEnum.Update, authData);

        if (command.IsArchiveRequired)
        {
            // Runs synchronously before the update so the archive captures the permissions still
            // stored.
            DoArchive(command, filter);
        }
        
        // Collection names are the entity name plus "s", e.g. "Order" becomes "Orders". If the
        // tenant context is null nothing is updated, yet the response still reports success.
        var records = mongoRepository.GetTenantDataContext()?.GetCollection<BsonDocument>($"{command.EntityName}s");
        if (records != null)
        {
            var updateDocument = BuildUpdateDocument(command, authData);
            await records.UpdateManyAsync(filter, updateDocument);
        }

        return new GraphQlCommandResponse();
    }

    /// <summary>
    /// Builds the update operators: a list is only written when the command supplies at least one
    /// entry, so an empty list leaves the stored value untouched rather than clearing it.
    /// LastUpdateDate and LastUpdatedBy are always stamped.
    /// </summary>
    private static BsonDocument BuildUpdateDocument(ChangeSecurityPermissionCommand command, SecurityContext authData)
    {
        // Passing true allows duplicate element names, so each Add below appends another "$set"
        // element instead of throwing on the repeated key.
        var updateDocument = new BsonDocument(true);

        if (command.IdsAllowedToDelete.Any())
        {
            updateDocument.Add("$set", new BsonDocument("IdsAllowedToDelete", BsonValue.Create(command.IdsAllowedToDelete)));
        }

        if (command.IdsAllowedToRead.Any())
        {
            updateDocument.Add("$set", new BsonDocument("IdsAllowedToRead", BsonValue.Create(command.IdsAllowedToRead)));
        }

        if (command.IdsAllowedToUpdate.Any())
        {
            updateDocument.Add("$set", new BsonDocument("IdsAllowedToUpdate", BsonValue.Create(command.IdsAllowedToUpdate)));
        }

        if (command.RolesAllowedToDelete.Any())
        {
            updateDocument.Add("$set", new BsonDocument("RolesAllowedToDelete", BsonValue.Create(command.RolesAllowedToDelete)));
        }

        if (command.RolesAllowedToUpdate.Any())
        {
             updateDocument.Add("$set", new BsonDocument("RolesAllowedToUpdate", BsonValue.Create(command.RolesAllowedToUpdate)));
        }

        if (command.RolesAllowedToRead.Any())
        {
            updateDocument.Add("$set", new BsonDocument("RolesAllowedToRead", BsonValue.Create(command.RolesAllowedToRead)));
        }

        // Stamps the UTC time of the change and the acting user's id as a string.
        updateDocument.Add("$set", new BsonDocument("LastUpdateDate", BsonValue.Create(DateTime.UtcNow)));
        updateDocument.Add("$set", new BsonDocument("LastUpdatedBy", BsonValue.Create(authData.UserId.ToString())));

        return updateDocument;
    }

    /// <summary>
    /// Snapshots the current read, write, update and delete id and role lists of the matched record
    /// into the archive collection. Nothing is archived when the filter matches zero or several
    /// records.
    /// </summary>
    private void DoArchive(ChangeSecurityPermissionCommand command, FilterDefinition<BsonDocument> filter)
    {
        var collection = mongoRepository.GetTenantDataContext().GetCollection<BsonDocument>($"{command.EntityName}s");
        var entityDataList = collection.Find(filter).ToList();
        var archiveType = assemblyLoaderService.GetType(EntitySecurityPermissionsArchiveTypeName);
        if (entityDataList.Count == 1)
        {
            var entityType = assemblyLoaderService.GetType(command.EntityFullName);
            // Deserialized into the concrete entity type named by the command so the permission
            // properties on EntityBase can be read.
            var entity = (EntityBase)BsonSerializer.Deserialize(entityDataList[0], entityType);

            // OriginalId keeps the source record's ItemId while the archive row gets a fresh Guid
            // as its own ItemId; ReferenceId is copied from the command.
            var archiveObject = new
            {
                IdsAllowedToRead = entity.IdsAllowedToRead,
                IdsAllowedToWrite = entity.IdsAllowedToWrite,
                IdsAllowedToUpdate = entity.IdsAllowedToUpdate,
                IdsAllowedToDelete = entity.IdsAllowedToDelete,
                RolesAllowedToRead = entity.RolesAllowedToRead,
                RolesAllowedToWrite = entity.RolesAllowedToWrite,
                RolesAllowedToUpdate = entity.RolesAllowedToUpdate,
                RolesAllowedToDelete = entity.RolesAllowedToDelete,
                OriginalId = entity.ItemId,
                EntityName = command.EntityName,
                ReferenceId = command.ReferenceId,
                ItemId = Guid.NewGuid().ToString()
            };

            // Round-trips through JSON to turn the anonymous object into an instance of the
            // archive type loaded at runtime; properties are matched by name.
            var data = JsonConvert.SerializeObject(archiveObject);
            var record = (EntityBase)JsonConvert.DeserializeObject(data, archiveType);

            // Fills default fields and row-level security lists on the archive record itself
            // before it is inserted.
            defaultValueInjection.Inject(record);
            rowLevelSecurityInjection.Inject(record);

            var archiveCollection = mongoRepository.GetTenantDataContext().GetCollection<EntityBase>("EntitySecurityPermissionsArchives");
            archiveCollection.InsertOne(record);
        }
    }
}
