/*
 * These tests call the library's handlers, validators and providers directly. Objects come from
 * Host.Services or from ActivatorUtilities.CreateInstance, which lets a test pass extra
 * constructor arguments. Query wraps a GenericMongoQuery over Article that always projects Secret
 * and asks for a total count; Titles then reads the titles of the page. The checks cover
 * registration scanning, text-search ranking, sorting, organisation scoping, marked-to-delete
 * filtering, aggregation, CSV export with its validator, metadata building, and batch update
 * validation. Several tests change Security.Context, so each one signs in again first.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.GraphQL.CommandHandlers;
using ObvaRen.GraphQL.Commands;
using ObvaRen.GraphQL.EntityBasedMetaData;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.GraphQL.MetaDataModels;
using ObvaRen.GraphQL.Queries;
using ObvaRen.GraphQL.QueryHandlers;
using ObvaRen.GraphQL.Validators;
using Xunit;
using static ObvaRen.GraphQL.Tests.Host;

namespace ObvaRen.GraphQL.Tests;

/// <summary>
/// The jobs that a host runs through the library's handlers and providers.
/// </summary>
public class HandlerTests
{
    /// <summary>
    /// An empty IAppSettings handed explicitly to ActivatorUtilities when the update-with-filter
    /// validator is built.
    /// </summary>
    private class AppSettings : IAppSettings
    {
    }

    /// <summary>
    /// Builds the metadata through a new provider on each call and picks Article by entity name;
    /// Single throws if none or several match.
    /// </summary>
    private static EntityMeta ArticleMeta() =>
        ActivatorUtilities.CreateInstance<PdsEntityMetaDataProvider>(Services).Get().Single(m => m.EntityName == nameof(Article));

    private static async Task<List<Article>> Insert(params Article[] records)
    {
        foreach (var record in records)
        {
            Assert.Empty((await Client.InsertAsync(record)).ErrorMessages);
        }
        return records.ToList();
    }

    /// <summary>
    /// Secret is always projected so that tests can show the column rules leave it null;
    /// ReturnCount asks for TotalCount alongside the page.
    /// </summary>
    private static async Task<QueryResponse<object>> Query(string filter, string sort = "{}", bool fullText = false, bool caseInsensitive = false)
    {
        var query = new GenericMongoQuery
        {
            TypeName = nameof(Article), EntityMeta = ArticleMeta(), ProjectedFields = new() { "ItemId", "Title", "OrganizationId", "Secret" },
            Filter = filter, Sort = sort, IsFullTextSearch = fullText, IsCaseInsensitiveSort = caseInsensitive, ReturnCount = true
        };
        return (QueryResponse<object>)await Services.GetRequiredService<GenericMongoQueryHandler>().HandleAsync(query);
    }

    private static IEnumerable<string> Titles(QueryResponse<object> response) => response.Data.Cast<Article>().Select(a => a.Title);

    [Fact]
    public async Task RegistrationScansTypesAndValidatorsAndBootsTheTenantsCache()
    {
        SignIn();

        Assert.Equal(typeof(Article), Services.GetRequiredService<IAssemblyLoaderService>().GetEntityType(nameof(Article)));
        // RejectingValidator is the type that the seeded tag "rejected" names as its validator.
        Assert.NotNull(Services.GetService(typeof(TagValidators.RejectingValidator)));
        // Article's default permissions and column permissions are already in the caches, and both
        // carry the seeded editor and reader roles.
        Assert.Equal(new[] { "editor", "reader" }, (await Services.GetRequiredService<EntityCache>().Get<Models.EntityDefaultPermissionSettings>(nameof(Article))).RolesAllowedToRead);
        Assert.Equal(new[] { "editor", "reader" }, (await Services.GetRequiredService<IRedisCacheStorage>().Get<Models.EntityColumnPermisssion>(nameof(Article))).Permissions);
        var children = new ServiceCollection();
        // Scans the base directory into a fresh collection with a no-op logger, so the
        // registrations it adds can be inspected on their own.
        AssemblyLoaderService.ScanChildTagValidators(children, AppContext.BaseDirectory, Microsoft.Extensions.Logging.Abstractions.NullLogger<TypeLoader>.Instance);
        Assert.Contains(children, d => d.ServiceType == typeof(ZalvalorRootEntityBaseValidator));
    }

    [Fact]
    public async Task GenericQuerySearchesTheTextCountsAndRanksByScore()
    {
        SignIn();
        var word = "w" + Guid.NewGuid().ToString("N");
        // Two titles contain the word and one contains it twice. The text score therefore ranks
        // that title first, and the count is 2.
        await Insert(NewArticle($"one {word}"), NewArticle($"{word} two {word}"), NewArticle("three"));

        var response = await Query($"{{$text: {{$search: '{word}'}}}}", fullText: true);

        Assert.True(response.Success);
        Assert.Equal(2, response.TotalCount);
        Assert.Equal(new[] { $"{word} two {word}", $"one {word}" }, Titles(response));
        Assert.All(response.Data.Cast<Article>(), a => Assert.Null(a.Secret));
        // A query without EntityMeta fails validation, and the error names that property instead
        // of the query running.
        var invalid = (QueryResponse<object>)await Services.GetRequiredService<GenericMongoQueryHandler>().HandleAsync(new GenericMongoQuery { TypeName = nameof(Article) });
        Assert.False(invalid.Success);
        Assert.Contains(invalid.ValidationResult.Errors, e => e.PropertyName == nameof(GenericQuery.EntityMeta));
    }

    [Fact]
    public async Task GenericQuerySortsWithoutCaseAndKeepsToTheCallersOrganisation()
    {
        SignIn();
        var word = "w" + Guid.NewGuid().ToString("N");
        var records = new[] { NewArticle($"banana {word}"), NewArticle($"Apple {word}"), NewArticle($"cherry {word}") };
        records[1].OrganizationId = "org-2";
        records[0].OrganizationId = records[2].OrganizationId = "org-1";
        await Insert(records);
        var filter = $"{{Title: {{$regex: '{word}'}}}}";

        // With a case-insensitive sort on Title the order is Apple, banana, cherry across both
        // organisations.
        Assert.Equal(new[] { $"Apple {word}", $"banana {word}", $"cherry {word}" }, Titles(await Query(filter, "{Title: 1}", caseInsensitive: true)));
        // Article is listed in the seeded OrganizationalEntites. A caller in org-1 therefore sees
        // only the two org-1 records.
        SignIn(organization: "org-1");
        Assert.Equal(new[] { $"banana {word}", $"cherry {word}" }, Titles(await Query(filter, "{Title: 1}")));
    }

    [Fact]
    public async Task MarkedToDeleteSettingHidesMarkedRecordsFromQueriesAndDeletes()
    {
        // The Marked tenant's PdsConfig sets FilterIsMarkedToDelete, so records flagged
        // IsMarkedToDelete drop out of queries.
        SignIn(Marked);
        var title = "marked-" + Guid.NewGuid();
        var records = new[] { NewArticle(title), NewArticle(title) };
        records[1].IsMarkedToDelete = true;
        await Insert(records);

        var response = await Query($"{{Title: '{title}'}}");

        Assert.Equal(1, response.TotalCount);
        Assert.Equal(records[0].ItemId, response.Data.Cast<Article>().Single().ItemId);
        // Deleting the marked record finds nothing to delete and reports "No documents found".
        Assert.Contains("No documents found", (await Client.DeleteAsync<Article>(ById(records[1]))).ErrorMessages);
    }

    [Fact]
    public async Task AggregateHandlerUnwindsGroupsSortsCountsAndPages()
    {
        SignIn();
        var title = "comments-" + Guid.NewGuid();
        var first = NewArticle(title);
        first.Comments = new() { new Comment { Author = "ann" }, new Comment { Author = "bob" } };
        var second = NewArticle(title);
        second.Comments = new() { new Comment { Author = "ann" } };
        await Insert(first, second, NewArticle("other"));
        // The title filter drops the "other" record. Unwinding Comments gives three rows: ann, bob
        // and ann. Grouping by author gives ann:2 and bob:1, so TotalCount is 2. The sort on
        // count, descending, with page 1 of size 1, keeps only ann with a count of 2.
        var query = new AggregateQuery
        {
            EntityName = nameof(Article), Filter = $"{{Title: '{title}'}}", Unwind = "Comments", Group = "{_id: '$Comments.Author', count: {$sum: 1}}",
            Sort = "{count: -1}", ReturnData = true, ReturnCount = true, PageNumber = 1, PageSize = 1
        };

        var response = (QueryResponse<object>)await Services.GetRequiredService<AggregateQueryHandler>().HandleAsync(query);

        Assert.True(response.Success);
        Assert.Equal(2, response.TotalCount);
        Assert.Equal("{\"_id\":\"ann\",\"count\":2}", JsonConvert.SerializeObject(Assert.Single(response.Data)));
    }

    [Fact]
    public async Task ExportWritesThePermittedColumnsOfAPageAndNotifies()
    {
        SignIn();
        var title = "export-" + Guid.NewGuid();
        var records = Enumerable.Range(1, 3).Select(i => NewArticle(title)).ToList();
        // Views become 0, 1 and 2. Sorting them ascending with page 1 of size 2 exports records[0]
        // and records[1].
        records.ForEach(r => r.Views = records.IndexOf(r));
        await Insert(records.ToArray());
        var fileId = Guid.NewGuid().ToString();
        ExportEntityDataCommand Command(params string[] fields) => new()
        {
            EntityName = nameof(Article), TypeName = nameof(Article), FilterQuery = $"{{Title: '{title}'}}", Sort = "{Views: 1}",
            ProjectedFields = fields.ToList(), PageNumber = 1, PageSize = 2, DataSeparator = ";", NewLineSeparator = "\n",
            FileId = fileId, FileNameWithExtension = fileId + ".csv"
        };
        var validator = ActivatorUtilities.CreateInstance<EntityExportCommandValidator>(Services);
        Assert.True((await validator.ValidateAsync(Command("ItemId", "Title", "Views"))).IsValid);

        // Secret is requested, but the header and rows written to the file hold only ItemId, Title
        // and Views, since only admin may read Secret.
        var response = await ActivatorUtilities.CreateInstance<ExportEntityDataCommandHandler>(Services).HandleAsync(Command("ItemId", "Title", "Views", "Secret"));

        Assert.Equal(GenericQueryResponseStatusEnum.Ok, response.StatusCode);
        Assert.Equal($"ItemId;Title;Views\n{records[0].ItemId};{title};0\n{records[1].ItemId};{title};1\n", File.ReadAllText(Path.Combine(ExportFolder, fileId + ".csv")));
        // The notification carries its result as JSON inside a string. Serializing it again
        // escapes the quotes, so the expected text holds backslash-quote pairs.
        Assert.Contains(Notifications.Sent, n => JsonConvert.SerializeObject(n).Contains($"\\\"fileId\\\":\\\"{fileId}\\\",\\\"errorMessage\\\":null,\\\"success\\\":true"));
        var refusal = Command("Title", "Secret");
        // Secret is not among the seeded readable fields, and a page size of 500 is over the limit
        // of 100, so the validator reports two errors.
        refusal.PageSize = 500;
        var errors = (await validator.ValidateAsync(refusal)).Errors.Select(e => e.ErrorMessage).ToList();
        Assert.Contains("Failed to qualify UserReadableDatas", errors);
        Assert.Contains("PageSize should not be greater than 100", errors);
        // Clearing the roles fails the permissions check in the validator, yet the handler called
        // on its own still answers Ok.
        Security.Context.Roles = null;
        Assert.Contains("Failed to qualify EntityPermissions", (await validator.ValidateAsync(Command("Title"))).Errors.Select(e => e.ErrorMessage));
        Assert.Equal(GenericQueryResponseStatusEnum.Ok, (await ActivatorUtilities.CreateInstance<ExportEntityDataCommandHandler>(Services).HandleAsync(Command("Title"))).StatusCode);
    }

    [Fact]
    public void MetadataDescribesNestedCollectionAndUnsupportedTypes()
    {
        PdsEntityMetaDataBuilderHelper.ClearEntityMetaList();

        // Catalog is expected to be flagged unsupported with Notes as its only attribute, while
        // the dictionary Extras is not listed.
        var metas = ActivatorUtilities.CreateInstance<PdsEntityMetaDataProvider>(Services).Get(true).ToList();

        var article = metas.Single(m => m.EntityName == nameof(Article));
        Assert.Equal("String", article.AttributeMetas.Single(a => a.Name == nameof(Article.Title)).DataType);
        var comments = article.AttributeMetas.Single(a => a.Name == nameof(Article.Comments));
        Assert.True(comments.IsCollection);
        Assert.Equal(new[] { "Author", "Text" }, comments.ObjectTypeDetails.AttributeMetas.Select(a => a.Name));
        Assert.Contains(article.AttributeMetas.Single(a => a.Name == nameof(Article.Author)).ObjectTypeDetails.AttributeMetas, a => a.Name == nameof(Person.Name));
        var catalog = metas.Single(m => m.EntityName == nameof(Catalog));
        Assert.True(catalog.IsNotSupported);
        Assert.Equal("Notes", Assert.Single(catalog.AttributeMetas).Name);
        Assert.Contains(metas, m => m.EntityName == nameof(Connection));
        // The fake provider yields one entity with fixed attributes Id, UserName and Age.
        Assert.Equal(new[] { "Id", "UserName", "Age" }, new FakeEntityMetaDataProvider().Get().Single().AttributeMetas.Select(a => a.Name));
    }

    [Fact]
    public async Task UpdateWithFilterValidatorChecksLanguageTagsAndRights()
    {
        SignIn();
        // mine is stored, unknown is never inserted, and bad carries a tag with a double space.
        var (mine, unknown, bad) = (NewArticle("batch"), NewArticle("not stored"), NewArticle("batch", "bad  tag"));
        await Insert(mine);
        var validator = ActivatorUtilities.CreateInstance<UpdateWithFilterValidator>(Services, new AppSettings());

        Assert.True(validator.IsSatisfiedby(new EntityBase[] { mine }).IsValid);
        // A batch that includes a record missing from the database fails as an update-permission
        // error, not as a missing record.
        Assert.Equal("Current user does not have permission to update the entity", validator.IsSatisfiedby(new EntityBase[] { mine, unknown }).Errors.Single().ErrorMessage);
        Assert.Equal("Redundant Space is no allowed for tag", validator.IsSatisfiedby(new EntityBase[] { bad }).Errors[0].ErrorMessage);
        var unregistered = (await Insert(NewArticle("batch")))[0];
        unregistered.Tags = new[] { "unknown" };
        // A tag with no registration in the tenant's TagValidators is refused by name.
        Assert.StartsWith("No tag registration found for TagName: unknown", validator.IsSatisfiedby(new EntityBase[] { mine, unregistered }).Errors.Single().ErrorMessage);
        mine.Language = "";
        Assert.Equal("Language field should not be empty", validator.IsSatisfiedby(new EntityBase[] { mine }).Errors.Single().ErrorMessage);
        // An empty batch returns null, not a result, so callers must check for null before reading
        // IsValid.
        Assert.Null(validator.IsSatisfiedby(Array.Empty<EntityBase>()));
    }
}
