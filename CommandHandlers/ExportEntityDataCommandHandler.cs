/*
 * Exports one page of an entity collection to a file and then pushes a completion notice to
 * clients subscribed to that file id. HandleAsync narrows the client filter with row-level
 * security for the Export action and the user's roles, then trims the requested columns to those
 * the user's roles may see, using column permissions cached in Redis. The trimmed list drives both
 * the MongoDB projection and the columns passed to the export service, so both agree. If the
 * tenant collection is unavailable, an error is set and no notification is sent.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using ObvaRen.GraphQL.Commands;
using ObvaRen.GraphQL.Models;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.Genesis.Framework.Infrastructure;
using System.Linq;

namespace ObvaRen.GraphQL.CommandHandlers;

public class ExportEntityDataCommandHandler : ICommandHandler<ExportEntityDataCommand, CommandResponse>
{
    private readonly IEntityExportService entityExportService;
    private readonly IPushNotificationService pushNotificationService;
    private readonly ISecurityContextProvider securityContextProvider;
    public IBlocksMongoDbDataContextProvider MongoRepository { get; set; }
    private IRedisCacheStorage RedisCacheStorage { get; set; }

    public ExportEntityDataCommandHandler(IEntityExportService entityExportService,
        IRedisCacheStorage redisCacheStorage,
        IBlocksMongoDbDataContextProvider mongoRepository,
        IPushNotificationService pushNotificationService, ISecurityContextProvider securityContextProvider
        )
    {
        this.entityExportService = entityExportService;
        this.pushNotificationService = pushNotificationService;
        this.MongoRepository = mongoRepository;
        this.RedisCacheStorage = redisCacheStorage;
        this.securityContextProvider = securityContextProvider;
    }

    public async Task<CommandResponse> HandleAsync(ExportEntityDataCommand command)
    {
        CommandResponse commandResponse = new();

        FilterDefinition<BsonDocument> filterQuery = BsonSerializer.Deserialize<BsonDocument>(command.FilterQuery);

        var sort = BsonSerializer.Deserialize<BsonDocument>(command.Sort);
        // A null filter becomes an empty filter, which matches every document before row-level
        // security narrows it.
        if (filterQuery == null)
        {
            filterQuery = Builders<BsonDocument>.Filter.Empty;
        }

        filterQuery = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filterQuery, PdsActionEnum.Export,
            securityContextProvider.GetSecurityContext(), securityContextProvider.GetSecurityContext().Roles?.ToList());

        // Overwrites the command's own field list, so every later step sees only permitted
        // columns.
        command.ProjectedFields =
            InjectColumnLevelSecurity(command, securityContextProvider.GetSecurityContext().Roles?.ToList());
        // Converts the one-based page number into documents to skip, e.g. page 3 with size 50
        // skips 100; page 0 or below would go negative and is clamped to 0.
        var skip = Math.Max(0, (command.PageNumber - 1) * command.PageSize);
        // Includes each permitted field, suppresses _id, and re-exposes _id under the name ItemId;
        // any requested ItemId inclusion is removed first so the key is not duplicated.
        BsonDocument project = new BsonDocument(command.ProjectedFields.Select(field => new KeyValuePair<string, object>(field, 1)));
        project.Add(new BsonElement("_id", 0));
        project.Remove("ItemId");
        project.Add(new BsonElement("ItemId", "$_id"));

        var collection = MongoRepository.GetTenantDataContext()?.GetCollection<BsonDocument>($"{command.EntityName}s");
        if (collection != null)
        {
            // Pipeline order matters: match, then sort, then skip and limit, so paging applies to
            // the sorted, filtered set; results stream lazily into the exporter.
            var entityDataList = collection
            .Aggregate()
            .Match(filterQuery)
            .Sort(sort)
            .Skip(skip)
            .Limit(command.PageSize)
            .Project(project)
            .ToEnumerable();

            await entityExportService.ExportAsync(entityDataList, command.ProjectedFields.ToList(),
                command.ColumnTemplates, command.TimezoneOffset, command.DataSeparator, command.NewLineSeparator,
                command.FileId, command.FileNameWithExtension);

            // Success is reported when the response status code is 0, along with the first error
            // message or null.
            await NotifyToClientAsync(command.FileId, commandResponse.StatusCode.Equals(0),
                commandResponse.ErrorMessages.FirstOrDefault());
        }
        else
        {
            commandResponse.SetError("collection", "collection is null here!");
        }

        return commandResponse;
    }

    /// <summary>
    /// Keeps only requested fields whose cached column entry lists a permission equal to one of the
    /// roles, e.g. roles [admin], Name allowed for admin and Salary for hr, request [Name, Salary]
    /// gives [Name]. No cached attributes or null roles yield an empty list. Blocks on the Redis
    /// call.
    /// </summary>
    public virtual List<string> InjectColumnLevelSecurity(ExportEntityDataCommand query, List<string> roles)
    {
        var fieldLevelPermission = RedisCacheStorage.Get<EntityColumnPermisssion>(query.TypeName, "").GetAwaiter()
            .GetResult();
        if (fieldLevelPermission.Attributes == null)
        {
            return new List<string>();
        }

        var permittedFields = fieldLevelPermission.Attributes
            .Where(a => a.Permissions != null && roles != null && a.Permissions.Any(p => roles.Contains(p))).ToList();
        return query.ProjectedFields.Where(f => permittedFields.Any(p => p.ColumnName == f)).ToList();
    }

    private Task NotifyToClientAsync(string fileId, bool success, string errorMessage)
    {
        // Targets receivers whose subscription matches context ExportEntityData, action Export and
        // this file id; ResponseValue carries the error message while DenormalizedPayload omits
        // it.
        var exportEntityDataFinishedEvent = new
        {
            NotificationType = "FilterSpecificReceiverType",
            SubscriptionFilters = new[] { new { Context = "ExportEntityData", ActionName = "Export", Value = fileId } },
            ResponseKey = "ExportEntityData",
            ResponseValue = JsonConvert.SerializeObject(new { fileId, errorMessage, success }),
            DenormalizedPayload = JsonConvert.SerializeObject(new { fileId, success })
        };

        return pushNotificationService.NotifyAsync(exportEntityDataFinishedEvent);
    }
}
