/*
 * Builds one static service provider wired the way a host wires it. It seeds the root tenant list
 * and each tenant's permission and configuration collections, registers in-memory configuration
 * and the shared static security, bus and notification objects, and then calls
 * AddGraphQLDataServiceClient. Static fields initialize in declaration order, so everything that
 * Build uses is declared above Services. Tests run one at a time because they all share the static
 * security context and the same databases.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using ObvaRen.Genesis.Framework;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.GraphQL.Abstractions;
using ObvaRen.GraphQL.Extensions;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.GraphQL.Models;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ObvaRen.GraphQL.Tests;

/// <summary>
/// The library wired once as a host wires it, against the MongoDB stand-in, with two seeded
/// tenants; the second one hides records that are marked to delete.
/// </summary>
public static class Host
{
    public const string Main = "tenant-main", Marked = "tenant-marked";
    public static readonly IMongoClient Mongo = new MongoClient(Environment.GetEnvironmentVariable("MongoDbConnectionString"));
    public static readonly SecurityContextProvider Security = new();
    public static readonly ServiceClient Bus = new();
    public static readonly PushNotificationService Notifications = new();
    /// <summary>
    /// A fresh folder for each run keeps export files from earlier runs out of the checks.
    /// </summary>
    public static readonly string ExportFolder = Path.Combine(Path.GetTempPath(), "exports-" + Guid.NewGuid());
    public static readonly IServiceProvider Services = Build();
    /// <summary>
    /// Resolved from the provider on every access.
    /// </summary>
    public static IGraphQLDataServiceClient Client => Services.GetRequiredService<IGraphQLDataServiceClient>();

    private static IServiceProvider Build()
    {
        // The root database name matches RootDatabaseName below. With fixed tenant ids, InsertMany
        // fails on duplicate _id if the root database already holds these tenants.
        Mongo.GetDatabase("root").GetCollection<Tenant>("Tenants").InsertMany(new[] { new Tenant { ItemId = Main }, new Tenant { ItemId = Marked } });
        Seed(Mongo.GetDatabase(Main));
        Seed(Mongo.GetDatabase(Marked));
        // Only the Marked tenant turns on FilterIsMarkedToDelete, which makes it hide records
        // marked to delete.
        Mongo.GetDatabase(Marked).GetCollection<PdsConfig>("PdsConfigs").InsertOne(new PdsConfig { FilterIsMarkedToDelete = true });

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["MongoDbConnectionString"] = Environment.GetEnvironmentVariable("MongoDbConnectionString"),
            ["RootDatabaseName"] = "root",
            ["AssemblyRootDirectory"] = AppContext.BaseDirectory,
            ["GraphqlChangeObserverQueueName"] = "ChangeObserverQueue",
            ["ExportFolder"] = ExportFolder
        }).Build());
        // Security, Bus and Notifications are registered as the static instances, so tests can
        // change the caller and read sent messages directly.
        services.AddSingleton<ISecurityContextProvider>(Security);
        services.AddSingleton<IServiceClient>(Bus);
        services.AddSingleton<IEntityExportService, EntityExportService>();
        services.AddSingleton<IPushNotificationService>(Notifications);
        services.AddGraphQLDataServiceClient();
        return services.BuildServiceProvider();
    }

    private static void Seed(IMongoDatabase tenant)
    {
        string[] everyone = { "editor", "reader" }, editors = { "editor" };
        tenant.GetCollection<EntityDefaultPermissionSettings>("EntityDefaultPermissionSettingss").InsertOne(new EntityDefaultPermissionSettings
        {
            EntityName = nameof(Article), RolesAllowedToRead = everyone, RolesAllowedToWrite = editors, RolesAllowedToUpdate = editors, RolesAllowedToDelete = editors
        });
        // Editors and readers may read these columns. Secret is granted only to admin, and
        // UserReadableData lists the same columns without Secret.
        var columns = new[] { "ItemId", "Title", "Views", "Comments", "Tags", "Author", "OrganizationId", "IsMarkedToDelete" };
        tenant.GetCollection<EntityColumnPermisssion>("EntityColumnPermisssions").InsertOne(new EntityColumnPermisssion
        {
            EntityName = nameof(Article),
            Permissions = everyone,
            Attributes = columns.Select(c => new ColumnPermission { ColumnName = c, Permissions = everyone })
                .Append(new ColumnPermission { ColumnName = "Secret", Permissions = new[] { "admin" } }).ToList()
        });
        tenant.GetCollection<UserReadableData>("UserReadableDatas").InsertOne(new UserReadableData { EntityName = nameof(Article), UserReadableFields = columns });
        // Listing Article here is what makes queries keep to the caller's organisation.
        tenant.GetCollection<MicroservicesConfig>("MicroservicesConfigs").InsertOne(new MicroservicesConfig { OrganizationalEntites = new[] { nameof(Article) } });
        // news is valid for Article and staff for Person. rejected requires validation by the
        // named RejectingValidator type.
        tenant.GetCollection<TagValidatorEntity>("TagValidators").InsertMany(new[]
        {
            new TagValidatorEntity { ItemId = Guid.NewGuid().ToString(), TagName = "news", AppliesToEntity = nameof(Article) },
            new TagValidatorEntity { ItemId = Guid.NewGuid().ToString(), TagName = "staff", AppliesToEntity = nameof(Person) },
            new TagValidatorEntity
            {
                ItemId = Guid.NewGuid().ToString(), TagName = "rejected", AppliesToEntity = nameof(Article),
                ValidationRequire = true, ValidatorType = "TagValidators.RejectingValidator"
            }
        });
    }

    /// <summary>
    /// Sets the caller whom the next calls run as.
    /// </summary>
    public static void SignIn(string tenant = Main, string user = "editor-1", string role = "editor", string organization = null)
    {
        // Replaces the whole context, so any field not passed falls back to its default, for
        // example no organisation.
        Security.Context = new SecurityContext { TenantId = tenant, UserId = user, Roles = new[] { role }, Language = "en", OrganizationId = organization };
    }

    /// <summary>
    /// With no tags given, the record gets news, which is registered for Article; any tags passed
    /// replace it.
    /// </summary>
    public static Article NewArticle(string title, params string[] tags) => new()
    {
        ItemId = Guid.NewGuid().ToString(), Title = title, Language = "en", Tags = tags.Length > 0 ? tags : new[] { "news" }
    };

    /// <summary>
    /// An update of the given fields; an update carries the record's tags, which are validated.
    /// </summary>
    public static Dictionary<string, object> Tagged(params (string Key, object Value)[] updates) =>
        updates.Append(("Tags", new[] { "news" })).ToDictionary(u => u.Key, u => u.Value);

    /// <summary>
    /// Builds a filter string that matches the document whose _id is the record's ItemId.
    /// </summary>
    public static string ById(EntityBase record) => $"{{_id: '{record.ItemId}'}}";

    public static IMongoCollection<Article> Articles(string tenant = Main) => Mongo.GetDatabase(tenant).GetCollection<Article>("Articles");
}
