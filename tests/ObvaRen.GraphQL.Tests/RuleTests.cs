/*
 * Checks the platform's access rules, validators and helpers through the shared test host, whose
 * statically imported members (SignIn, Client, Services, NewArticle, Articles, Tagged, ById)
 * supply the caller, the GraphQL client, the DI container and the stored collection. SignIn
 * switches the identity used by later calls, so each test signs in before acting and often signs
 * back in as the default caller to read the stored data and confirm that a refused change left it
 * untouched. Some tests resolve command handlers from Services so they can inspect the full
 * response, not just the client's error messages.
 */
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.GraphQL.CommandHandlers;
using ObvaRen.GraphQL.Commands;
using ObvaRen.GraphQL.EntityBasedMetaData;
using ObvaRen.GraphQL.Events;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.GraphQL.Queries;
using ObvaRen.GraphQL.Validators;
using Xunit;
using static ObvaRen.GraphQL.Tests.Host;

namespace ObvaRen.GraphQL.Tests;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
    [Fact]
    public async Task RowLevelSecurityKeepsRecordsFromCallersWithoutTheRight()
    {
        SignIn();
        // The Guid suffix keeps the title unique, so the title filter below matches this record
        // alone even when earlier runs left records behind.
        var record = NewArticle("rights-" + Guid.NewGuid());
        await Client.InsertAsync(record);
        var filter = $"{{Title: '{record.Title}'}}";

        // A guest sees nothing: both the query and the count come back empty instead of failing.
        SignIn(user: "guest-1", role: "guest");
        Assert.Empty(Client.Query<Article>(new[] { "Title" }, filter, "{}", 1, 10));
        Assert.Equal(0, await Client.CountAsync<Article>(filter));

        // A reader can see the record, but each write is refused with its own message, and
        // deleting a title that matches nothing reports that no documents were found.
        SignIn(user: "reader-1", role: "reader");
        Assert.Single(Client.Query<Article>(new[] { "Title" }, filter, "{}", 1, 10));
        var update = await Client.UpdateAsync<Article>(Tagged(("Views", 5)), filter);
        Assert.Equal("Item doesn't exist or you don't have enough permission", Assert.Single(update.ErrorMessages));
        var delete = await Client.DeleteAsync<Article>(filter);
        Assert.Equal("User does not have enough permission to perform this operation", Assert.Single(delete.ErrorMessages));
        Assert.Contains("No documents found", (await Client.DeleteAsync<Article>("{Title: 'no such title'}")).ErrorMessages);

        // Views is still 0, which proves the reader's refused update was not applied.
        SignIn();
        Assert.Equal(0, (await Client.GetItem<Article>(filter)).Views);
    }

    [Fact]
    public async Task ColumnLevelSecurityRefusesUpdatesOfColumnsTheRolesMayNotWrite()
    {
        SignIn();
        var record = NewArticle("columns");
        await Client.InsertAsync(record);
        // Resolved directly so the test can read ValidationResult, which the client's error list
        // does not expose.
        var handler = Services.GetRequiredService<GenericUpdateCommandHandler>();
        var filter = ById(record);

        var set = await handler.HandleAsync(new GenericUpdateCommand
        {
            Filter = filter, TypeName = nameof(Article), TypeFullName = typeof(Article).FullName, EntityData = Newtonsoft.Json.Linq.JObject.FromObject(Tagged(("Secret", "s")))
        });
        // The increment on Views alone would be allowed, but the fourth argument names Secret, so
        // the whole request fails on column security.
        var increment = await Client.PushUpdateAsync<Article>(Tagged(("Views", 1)), filter, null, "{Secret: 'x'}", null);

        Assert.False(set.Success);
        Assert.Equal("Column level security failed", set.ErrorMessage);
        // The column-level failure is carried in PropertyName, not ErrorMessage.
        Assert.Equal("Don't have permission to update column Secret", set.ValidationResult.Errors.Single().PropertyName);
        Assert.Equal("Column level security failed", set.ValidationResult.ToString());
        Assert.Equal("Column level security failed", Assert.Single(increment.ErrorMessages));
        // Under the guest role the pull update is refused for the whole entity, before any column
        // is checked.
        SignIn(user: "editor-1", role: "guest");
        var pull = await Services.GetRequiredService<GenericPullUpdateCommandHandler>().HandleAsync(new GenericPullUpdateCommand
        {
            Filter = filter, TypeName = nameof(Article), TypeFullName = typeof(Article).FullName, EntityData = Newtonsoft.Json.Linq.JObject.FromObject(Tagged(("Views", 1))), UpdateQuery = "{Comments: {}}"
        });
        Assert.Equal("Don't have permission to update entity", pull.ValidationResult.Errors.Single().PropertyName);
        SignIn();
        // Reads the collection directly, without row filtering, to confirm that neither Secret nor
        // Views changed.
        Assert.Equal((null, 0), (Articles().Find(a => a.ItemId == record.ItemId).Single().Secret, Articles().Find(a => a.ItemId == record.ItemId).Single().Views));
    }

    [Fact]
    public async Task InsertRefusesBadRecordsAndStoresNoneOfThem()
    {
        SignIn();
        var stored = NewArticle("first");
        await Client.InsertAsync(stored);
        var duplicate = NewArticle("duplicate");
        // Sharing the stored record's ItemId is what makes this a duplicate.
        duplicate.ItemId = stored.ItemId;
        var noLanguage = NewArticle("no language");
        noLanguage.Language = null;
        var badChild = NewArticle("bad child");
        badChild.Author = new Person { Name = "p", Tags = new[] { " staff" } };
        var afterNullChild = NewArticle("after null child");
        // The null first entry must not stop the check from reaching the bad tag on the author in
        // the second slot.
        afterNullChild.Contributors = new() { null, badChild.Author };
        // Each expected text is checked as a prefix of the single error, so messages with extra
        // trailing detail still match.
        var refusals = new (Article Record, string Message)[]
        {
            (duplicate, "Item Id already exists"),
            (noLanguage, "Language field should not be empty"),
            (NewArticle("format", "bad  tag"), "Redundant Space is no allowed for tag"),
            (NewArticle("unregistered", "unknown"), "No tag registration found for TagName: unknown that AppliesToEntity: Article in tenant: tenant-main."),
            (NewArticle("rejected", "rejected"), "Rejected by its tag validator"),
            (badChild, "Tag should not begin with space."),
            (afterNullChild, "Tag should not begin with space.")
        };

        foreach (var (record, message) in refusals)
        {
            Assert.StartsWith(message, Assert.Single((await Client.InsertAsync(record)).ErrorMessages));
        }
        // Catalog has no default permission settings, so its insert is refused on that ground
        // rather than for its tags.
        var catalog = new Catalog { ItemId = Guid.NewGuid().ToString(), Language = "en", Tags = new[] { "news" } };
        Assert.Equal("No default permission settings found for the entity", Assert.Single((await Client.InsertAsync(catalog)).ErrorMessages));

        // The duplicate is skipped because its ItemId is the stored record's, which must exist;
        // every other refused id must be absent.
        var ids = refusals.Skip(1).Select(r => r.Record.ItemId).Append(catalog.ItemId).ToList();
        Assert.Equal(0, Articles().CountDocuments(Builders<Article>.Filter.In(a => a.ItemId, ids)));
        // The title is still "first", so the duplicate insert did not overwrite the stored record.
        Assert.Equal("first", Articles().Find(a => a.ItemId == stored.ItemId).Single().Title);
    }

    [Fact]
    public async Task ChangeSecurityPermissionNeedsAModificationAndAnArchiveReference()
    {
        SignIn();
        var handler = Services.GetRequiredService<ChangeSecurityPermissionCommandHandler>();
        var none = Array.Empty<string>();
        // Archive is required but no ReferenceId is set, and all six permission lists are empty,
        // so two rules fail.
        var command = new ChangeSecurityPermissionCommand
        {
            EntityName = nameof(Article), EntityFullName = typeof(Article).FullName, Filter = "{}", IsArchiveRequired = true,
            IdsAllowedToRead = none, IdsAllowedToUpdate = none, IdsAllowedToDelete = none, RolesAllowedToRead = none, RolesAllowedToUpdate = none, RolesAllowedToDelete = none
        };

        var response = await handler.HandleAsync(command);

        Assert.False(response.Success);
        // The second error has an empty property name because it concerns the command as a whole.
        Assert.Equal(new[] { "ReferenceId", "" }, response.ValidationResult.Errors.Select(e => e.PropertyName));
        Assert.Equal("At least one modification required", response.ValidationResult.Errors[1].ErrorMessage);
    }

    [Fact]
    public void AggregateQueryValidatorNeedsAnEntityAGroupAndAPage()
    {
        // EntityName and Group are unset, PageNumber is left at its default and breaks two rules,
        // and PageSize 2000 breaks one.
        var result = new AggregateQueryValidator().Validate(new AggregateQuery { PageSize = 2000 });

        Assert.Equal(new[] { "EntityName", "Group", "PageNumber", "PageNumber", "PageSize" }, result.Errors.Select(e => e.PropertyName));
    }

    /// <summary>
    /// A null message means the tag must pass with no errors.
    /// </summary>
    [Theory]
    [InlineData("Good-tag 1", null)]
    [InlineData("", "Null or empty string can not be a valid tag")]
    [InlineData(" tag", "Tag should not begin with space.")]
    [InlineData("tag ", "Tag should not end with space.")]
    [InlineData("tag  two", "Redundant Space is no allowed for tag")]
    [InlineData("tag_two", "One ore more invalid character found in tag some of your tag names.Use only alphaneumaric English letters.")]
    [InlineData("tägg", "One ore more invalid character found in tag some of your tag names.Use only alphaneumaric English letters.")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "Tag Length should not be more than 64.")]
    public void TagFormatRules(string tag, string? message)
    {
        var errors = new TagValidator().Validate(tag).Errors;

        // SingleOrDefault also enforces that a bad tag produces at most one error.
        Assert.Equal(message, errors.SingleOrDefault()?.ErrorMessage);
    }

    [Fact]
    public void AttributeDetailsFollowArraysUnsupportedCollectionsNullablesAndClasses()
    {
        // Arrays of classes count as complex collections, while dictionaries and enums are
        // unsupported, List<string> is a simple collection, int? unwraps to Int32, and a class is
        // complex with itself as the element type.
        var array = AttributeDetailsProvider.Get(typeof(Comment[]));
        var dictionary = AttributeDetailsProvider.Get(typeof(Dictionary<string, int>));
        var list = AttributeDetailsProvider.Get(typeof(List<string>));
        var nullable = AttributeDetailsProvider.Get(typeof(int?));
        var complex = AttributeDetailsProvider.Get(typeof(Person));

        Assert.Equal((true, true, "Comment"), (array.IsCollection, array.IsComplexObject, array.ElementTypeName));
        Assert.True(dictionary.NotSupportedType);
        Assert.True(AttributeDetailsProvider.Get(typeof(DayOfWeek)).NotSupportedType);
        Assert.Equal((true, false, "String"), (list.IsCollection, list.IsComplexObject, list.ElementTypeName));
        Assert.Equal((false, false, "Int32"), (nullable.IsCollection, nullable.IsComplexObject, nullable.ElementTypeName));
        Assert.Equal((false, true, typeof(Person)), (complex.IsCollection, complex.IsComplexObject, complex.ElementType));
    }

    [Theory]
    [InlineData(PdsActionEnum.Read, "Read")]
    [InlineData(PdsActionEnum.Export, "Read")]
    [InlineData(PdsActionEnum.Write, "Write")]
    [InlineData(PdsActionEnum.Update, "Update")]
    [InlineData(PdsActionEnum.UpdateRow, "Update")]
    [InlineData(PdsActionEnum.Delete, "Delete")]
    [InlineData(PdsActionEnum.Remove, "Delete")]
    public void RowLevelSecurityFilterChecksTheActionsRights(PdsActionEnum action, string right)
    {
        var context = new SecurityContext { UserId = "u1", Roles = new[] { "editor" } };
        FilterDefinition<BsonDocument> filter = new BsonDocument("Title", "t");

        // Renders the filter to JSON text so the expected query can be compared as a string.
        string Rendered(List<string> roles) => RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, action, context, roles)
            .Render(new RenderArgs<BsonDocument>(BsonDocumentSerializer.Instance, BsonSerializer.SerializerRegistry)).ToString();

        // With no roles passed, the context's roles are used, the original Title condition is
        // kept, and an $or is added that matches either the user id or any of the roles.
        Assert.Equal($"{{ \"Title\" : \"t\", \"$or\" : [{{ \"IdsAllowedTo{right}\" : \"u1\" }}, {{ \"RolesAllowedTo{right}\" : {{ \"$in\" : [\"editor\"] }} }}] }}", Rendered(null));
        // A given role list replaces the context's roles in the $in clause.
        Assert.Contains("\"$in\" : [\"admin\"]", Rendered(new List<string> { "admin" }));
    }

    [Fact]
    public void ChangeEventsPrintOneLineAnUpdate()
    {
        // A null value still prints its line, with nothing after the colon.
        var updates = new Dictionary<string, object> { ["Title"] = "new", ["Views"] = null };
        var expected = $"Title : new{Environment.NewLine}Views : {Environment.NewLine}";

        Assert.Equal(expected, new EntityUpdated { AfterUpdate = updates }.PrintUpdates());
        Assert.Equal(expected, new ExecuteEntityUpdated { AfterUpdate = updates, EntityLatestData = new() }.PrintUpdates());
        // Empty or unset AfterUpdate yields a fixed message instead of an empty string.
        Assert.Equal("No update from pds update command handler", new EntityUpdated { AfterUpdate = new() }.PrintUpdates());
        Assert.Equal("No update from pds update command handler", new ExecuteEntityUpdated().PrintUpdates());
    }
}
