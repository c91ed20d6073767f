/*
 * Registers the data service's components as singletons in a dependency injection collection:
 * query and command handlers, validators, security injection, caching, tenants and the
 * Mongo-backed repository. After registration it scans an assembly root folder, read from
 * configuration, for primary entities and tag validators. It then builds a provider from the
 * filled collection and blocks until a cached data loader has booted for the given tenant IDs. The
 * order matters: scanning and cache boot both depend on the registrations made first.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ObvaRen.GraphQL.Abstractions;
using ObvaRen.GraphQL.CommandHandlers;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.GraphQL.QueryHandlers;
using ObvaRen.GraphQL.Validators;
using ObvaRen.Genesis.Framework.PDS.TagValidator;
using ObvaRen.Genesis.Framework;
using ObvaRen.Genesis.Framework.Infrastructure;
namespace ObvaRen.GraphQL.Extensions;

public static class GraphQLDataServiceClientExtension
{
    /// <summary>
    /// EntityTypes and fromAppRootFolder feed assembly scanning, and TenantIds is handed unchanged
    /// to the cache loader's Boot call.
    /// </summary>
    public static void AddGraphQLDataServiceClient(this IServiceCollection container,       
       [System.ComponentModel.DefaultValue(null)] List<Type>? EntityTypes = null,
       [System.ComponentModel.DefaultValue(null)] List<Type>? TagValidatorTypes = null, 
       [System.ComponentModel.DefaultValue(null)] IEnumerable<string> TenantIds = null!,
       [System.ComponentModel.DefaultValue(true)] bool fromAppRootFolder = true)
    {
        // Every service here is a singleton, so each handler and validator is one shared instance
        // for the container's lifetime.
        container.AddSingleton<IGraphQLDataServiceClient, GraphQLDataServiceClient>();

        container.AddSingleton<GenericMongoQueryHandler>();

        container.AddSingleton<GenericInsertCommandHandler>();
        container.AddSingleton<GenericDeleteCommandHandler>();
        container.AddSingleton<GenericUpdateCommandHandler>();
        container.AddSingleton<GenericPushUpdateCommandHandler>();        
        container.AddSingleton<ChangeSecurityPermissionCommandHandler>();
        container.AddSingleton<GenericPullUpdateCommandHandler>();
        container.AddSingleton<IAssemblyLoaderService, AssemblyLoaderService>();
        container.AddSingleton<KeyBuilder>();
        container.AddSingleton<EntityCache>();
        container.AddSingleton<IRedisCacheStorage, RedisCacheStorage>();

        container.AddSingleton<AggregateQueryValidator>();
        container.AddSingleton<GenericQueryValidator>();
        container.AddSingleton<AggregateQueryHandler>();

        container.AddSingleton<DefaultValueInjection>();
        container.AddSingleton<RoleInterpretor>();
        container.AddSingleton<RowLevelSecurityInjection>();

        container.AddSingleton<IBaseEntityValidator, BaseEntityValidator>();
        container.AddSingleton<IValidationRepository, ValidationRepository>();
        container.AddSingleton<TagValidator>();
        container.AddSingleton<ITagBasedValidationEngine, TagBasedValidationEngine>();
        container.AddSingleton<ITagValidatorRegistry, TagValidatorRegistry>();

        container.AddSingleton<RowLevelSecurityValidator>();
        container.AddSingleton<GenericDeleteCommandValidator>();
        container.AddSingleton<ChangeSecurityPermissionCommandValidator>();
        container.AddSingleton<AggregateQueryValidator>();
        container.AddSingleton<GenericQueryValidator>();
        container.AddSingleton<IKeyStore, KeyStore>();
        container.AddSingleton<ITenants, Tenants>();
        container.AddSingleton<IBlocksMongoDbDataContextProvider, BlocksMongoDbDataContextProvider>();
        container.AddSingleton<IRepository, MongoDbRepository>();
        container.AddSingleton<AccessTokenProvider>();

        container.AddSingleton<ITagRootValidationEngine, TagRootValidationEngine>();
        container.AddSingleton<IZalvalorRootEntityBaseValidator, ZalvalorRootEntityBaseValidator>();

        // Scanning runs after all registrations and before the provider is built, so anything it
        // adds to the collection is included in that provider.
        LoadTypes(container, EntityTypes!, TagValidatorTypes!, fromAppRootFolder);

        // BuildServiceProvider snapshots the descriptors registered so far, and singletons
        // resolved from it are separate instances from those in the host's own provider.
        var cacheLoader = new CachedDataLoader(container.BuildServiceProvider());
        // GetAwaiter().GetResult() blocks registration until boot finishes and rethrows its
        // exception directly rather than wrapped in an AggregateException.
        cacheLoader.Boot(TenantIds).GetAwaiter().GetResult();

    }
    /// <summary>
    /// Builds a throwaway provider only to resolve a logger and IConfiguration, so both must
    /// already be registered before this extension runs.
    /// </summary>
    private static void LoadTypes(IServiceCollection container, List<Type>? EntityTypes, List<Type>? TagValidatorTypes, bool fromAppRootFolder = true)
    {
        var provider = container.BuildServiceProvider();
        var logger = provider.GetService<ILogger<TypeLoader>>()!;
        var configuration = provider.GetService<IConfiguration>();
        // The indexer yields null when the key is absent, and the null-forgiving operators below
        // only silence warnings.
        var assemblyRootDirectory = configuration!["AssemblyRootDirectory"];
        AssemblyLoaderService.ScanPrimaryEntities(assemblyRootDirectory!, logger, EntityTypes, fromAppRootFolder);
        // Unlike the entity scan, this call receives the service collection itself.
        AssemblyLoaderService.ScanTagValidators(container, assemblyRootDirectory!, logger, null, fromAppRootFolder);
    }
}
