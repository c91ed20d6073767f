/*
 * Deletes every record of one entity type that matches a client filter, then publishes a Deleted
 * event through the service bus. The filter is narrowed by row-level security for Delete and, for
 * types listed as organizational in the cached microservices config, by the caller's
 * OrganizationId. A change-log entry is written only when exactly one record matches; bulk deletes
 * leave no log. Validation failure returns before any data access.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.GraphQL.Commands;
using Newtonsoft.Json;
using ObvaRen.GraphQL.Validators;
using ObvaRen.GraphQL.Infrastructure;
using FluentValidation.Results;
using ObvaRen.GraphQL.Models;

namespace ObvaRen.GraphQL.CommandHandlers;

public class GenericDeleteCommandHandler : ICommandHandler<GenericDeleteCommand, GraphQlCommandResponse>
{
    public GenericDeleteCommandValidator Validator { get; set; }
    public ISecurityContextProvider SecurityDataProvider { get; set; }
    public IBlocksMongoDbDataContextProvider Repository { get; set; }
    public IRepository MainRepository { get; set; }
    public IServiceClient ZalvalorBus { get; set; }
    public IAssemblyLoaderService AssemblyLoaderService { get; set; }
    private readonly EntityCache entityCache;

    public GenericDeleteCommandHandler(GenericDeleteCommandValidator validator,
        IAssemblyLoaderService assemblyLoaderService,
        IRepository mainRepository,
        ISecurityContextProvider securityDataProvider, 
        IBlocksMongoDbDataContextProvider repository, 
        IServiceClient zalvalorBus,
        EntityCache entityCache)


    {
        Validator = validator;
        SecurityDataProvider = securityDataProvider;
        AssemblyLoaderService = assemblyLoaderService;
        Repository = repository;
        MainRepository = mainRepository;
        ZalvalorBus = zalvalorBus;
        this.entityCache = entityCache;
    }

    public async Task<GraphQlCommandResponse> HandleAsync(GenericDeleteCommand command)
    {

        ValidationResult validationResult = await Validator.ValidateAsync(command);
        if (!validationResult.IsValid)
        {
            return new GraphQlCommandResponse(validationResult);
        }
        var securityContext = SecurityDataProvider.GetSecurityContext();

        // Collection name is the type name plus "s", e.g. "Order" becomes "Orders".
        var collection = Repository.GetTenantDataContext().GetCollection<BsonDocument>($"{command.TypeName}s");

        FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
        filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, PdsActionEnum.Delete, securityContext);

        if (!string.IsNullOrEmpty(securityContext.OrganizationId))
        {
            var microservicesConfig = await entityCache.Get<MicroservicesConfig?>(nameof(MicroservicesConfig));
            // Adds the organization condition only when the config exists, has an
            // OrganizationalEntites list, and that list contains this type name.
            if (microservicesConfig is { OrganizationalEntites: not null } && microservicesConfig.OrganizationalEntites.Contains(command.TypeName))
            {
                filter &= Builders<BsonDocument>.Filter.Eq("OrganizationId", securityContext.OrganizationId);
            }
        }

        // The change log is saved synchronously before the delete, so the record's content is
        // captured while it still exists.
        if (collection.Find(filter).CountDocuments() == 1)
        {
            var entityType = AssemblyLoaderService.GetType(command.TypeFullName);
            // A second query on the same filter fetches the record, which is deserialized into the
            // runtime type named by the command.
            var entity = (EntityBase)BsonSerializer.Deserialize(collection.Find(filter).FirstOrDefault(), entityType);
            ChangeLogs changeLogs = ChangeLogs.Deleted(securityContext.TenantId, command.TypeName, entity.ItemId, command, entity, securityContext.UserId, securityContext.Language, entity, "Delete Operation");
            MainRepository.SaveAsync(changeLogs, "ChangeLogs").GetAwaiter().GetResult();
        }

        // Runs even when zero records match; the event is still published afterwards.
        await collection.DeleteManyAsync(filter);

        // The handler's result is whatever the bus returns for the GraphQlServiceExchange message.
        return ZalvalorBus.SendToExchange<GraphQlCommandResponse>("GraphQlServiceExchange",
            CreateEventData(command), securityContext);
    }

    /// <summary>
    /// Event type is the type name plus ".Deleted", e.g. "Order.Deleted"; the serialized command
    /// fills both payload fields.
    /// </summary>
    private static GraphQlDataChangeEvent CreateEventData(GenericDeleteCommand command)
    {

        return new GraphQlDataChangeEvent
        {
            EventType = $"{command.TypeName}.Deleted",
            EventTriggeredByJsonPayload = JsonConvert.SerializeObject(command),
            JsonPayload = JsonConvert.SerializeObject(command),
            EventName = command.EventName,
            EventData = command.EventData
        };
    }
}
