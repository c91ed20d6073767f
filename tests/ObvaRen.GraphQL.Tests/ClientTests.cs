/*
 * Each test drives IGraphQLDataServiceClient through the shared Host as a caller would. It signs
 * in as editor-1 in role editor on the main tenant, inserts fresh Article records with GUID ids,
 * runs one client operation, and then checks three things: the stored document, read directly with
 * the Mongo driver; the ChangeLogs collection; and the messages captured by Bus. The database and
 * Bus persist from test to test. Checks therefore find their own records by id or by a
 * GUID-suffixed title, and they use Contains on Bus.Sent.
 */
using MongoDB.Driver;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.GraphQL.Events;
using ObvaRen.GraphQL.Models;
using Xunit;
using static ObvaRen.GraphQL.Tests.Host;

namespace ObvaRen.GraphQL.Tests;

/// <summary>
/// The jobs of IGraphQLDataServiceClient, as a host calls them.
/// </summary>
public class ClientTests
{
    /// <summary>
    /// Reads the raw document from the tenant's Articles collection without going through the
    /// library, so it shows fields that client projections hide; it gives null once the record is
    /// deleted.
    /// </summary>
    private static Article Stored(EntityBase record, string tenant = Main) => Articles(tenant).Find(a => a.ItemId == record.ItemId).SingleOrDefault();

    /// <summary>
    /// Logs are read from the main tenant only and matched on EntityItemId, so only this record's
    /// entries come back.
    /// </summary>
    private static List<ChangeLogs> ChangeLogsOf(EntityBase record) =>
        Mongo.GetDatabase(Main).GetCollection<ChangeLogs>("ChangeLogs").Find(l => l.EntityItemId == record.ItemId).ToList();

    [Fact]
    public async Task InsertThenQueryReturnsThePermittedFieldsOfAPage()
    {
        SignIn();
        var title = "insert-" + Guid.NewGuid();
        var records = Enumerable.Range(0, 3).Select(i => NewArticle(title)).ToList();
        // Views become 0, 1 and 2 by list position, which lets the descending sort below put them
        // in the order 2, 1, 0.
        records.ForEach(r => r.Views = records.IndexOf(r));
        foreach (var record in records.Take(2))
        {
            Assert.Empty((await Client.InsertAsync(record)).ErrorMessages);
        }
        // The third record goes through the object overload with an explicit type name, so both
        // insert paths are covered.
        Assert.Empty((await Client.InsertAsync((object)records[2], "Article")).ErrorMessages);

        // Views 2, 1, 0 sorted descending and split into pages of two put records[2] and
        // records[1] on the first page, leaving only records[0] on the second.
        var page = Client.Query<Article>(new[] { "ItemId", "Title", "Views", "Secret" }, $"{{Title: '{title}'}}", "{Views: -1}", 2, 2).ToList();

        Assert.Equal(records[0].ItemId, Assert.Single(page).ItemId);
        // Secret is requested, but the seeded column rules let only role admin read it, so it
        // comes back null for an editor.
        Assert.Null(page[0].Secret);
        // A projection that names only the forbidden column returns no records at all.
        Assert.Empty(Client.Query<Article>(new[] { "Secret" }, $"{{Title: '{title}'}}", "{}", 1, 2));
        var stored = Stored(records[0]);
        // The stored record carries the seeded default read roles, and the signed-in user's id is
        // placed in IdsAllowedToUpdate.
        Assert.Equal(new[] { "editor", "reader" }, stored.RolesAllowedToRead);
        Assert.Equal(new[] { "editor-1" }, stored.IdsAllowedToUpdate);
        Assert.Equal("Inserted", Assert.Single(ChangeLogsOf(records[0])).Action);
        Assert.Contains(Bus.Sent, s => s.Message is GraphQlDataChangeEvent e && e.EventType == "Article.Created" && e.JsonPayload.Contains(records[0].ItemId));
    }

    [Fact]
    public async Task UpdateSetsTheFieldsOfTheMatchedRecordAndLogsIt()
    {
        SignIn();
        var record = NewArticle("update");
        await Client.InsertAsync(record);

        // Tagged appends the tags field that an update must carry; ById turns the record's id into
        // the filter string.
        var response = await Client.UpdateAsync<Article>(Tagged(("ItemId", record.ItemId), ("Title", "updated"), ("Views", 7)), ById(record));

        Assert.Empty(response.ErrorMessages);
        // Besides the new values, LastUpdatedBy is stamped with the signed-in user.
        Assert.Equal(("updated", 7, "editor-1"), (Stored(record).Title, Stored(record).Views, Stored(record).LastUpdatedBy));
        Assert.Contains(ChangeLogsOf(record), l => l.Action == "Updated" && l.CommandString.Contains("updated"));
        // The EntityUpdated message goes to the queue named by GraphqlChangeObserverQueueName and
        // carries the same filter string and the new field values.
        Assert.Contains(Bus.Sent, s => s.Destination == "ChangeObserverQueue" && s.Message is EntityUpdated e && e.Filter == ById(record) && e.AfterUpdate["Title"].Equals("updated"));
        Assert.Contains(Bus.Sent, s => s.Message is GraphQlDataChangeEvent e && e.EventType == "Article.Updated" && e.EventTriggeredByJsonPayload.Contains(record.ItemId));

        Assert.Empty((await Client.UpdateAsync("Article", Tagged(("Title", "by name")), ById(record))).ErrorMessages);
        // The command handler is called directly so that the command can carry IncQuery: {Views:
        // 3} adds 3 to the stored 7, giving 10, while the empty Tagged() only resends the tags.
        var handler = Services.GetService(typeof(CommandHandlers.GenericUpdateCommandHandler)) as CommandHandlers.GenericUpdateCommandHandler;
        var increment = await handler.HandleAsync(new Commands.GenericUpdateCommand
        {
            Filter = ById(record), TypeName = "Article", TypeFullName = typeof(Article).FullName,
            EntityData = Newtonsoft.Json.Linq.JObject.FromObject(Tagged()), IncQuery = "{Views: 3}"
        });
        Assert.True(increment.Success);
        Assert.Equal(("by name", 10), (Stored(record).Title, Stored(record).Views));
    }

    [Fact]
    public async Task PushAddsToTheArrayAndSetsItsMatchedElements()
    {
        SignIn();
        var record = NewArticle("push");
        record.Comments = new() { new Comment { Author = "ann", Text = "first" } };
        await Client.InsertAsync(record);

        // The first call pushes bob's comment. The second sets Text only on the array elements
        // that the array filter c.Author = 'ann' binds to the $[c] placeholder, which leaves
        // ann:edited and bob:second.
        var pushed = await Client.PushUpdateAsync<Article>(Tagged(("ItemId", record.ItemId)), ById(record), null, "{Comments: {Author: 'bob', Text: 'second'}}", null);
        var edited = await Client.PushUpdateAsync<Article>(Tagged(), ById(record), "{'Comments.$[c].Text': 'edited'}", null, "{'c.Author': 'ann'}");

        Assert.Empty(pushed.ErrorMessages.Concat(edited.ErrorMessages));
        Assert.Equal(new[] { "ann:edited", "bob:second" }, Stored(record).Comments.Select(c => $"{c.Author}:{c.Text}"));
    }

    [Fact]
    public async Task PullRemovesTheMatchingArrayElements()
    {
        SignIn();
        var record = NewArticle("pull");
        record.Comments = new() { new Comment { Author = "ann" }, new Comment { Author = "bob" } };
        await Client.InsertAsync(record);

        // One call both pulls ann's comment and sets Views to 4 from the data dictionary, stamping
        // LastUpdatedBy as well.
        var response = await Client.PullUpdateAsync<Article>(Tagged(("ItemId", record.ItemId), ("Views", 4)), ById(record), "{Comments: {Author: 'ann'}}", null, null);

        Assert.Empty(response.ErrorMessages);
        Assert.Equal("bob", Assert.Single(Stored(record).Comments).Author);
        Assert.Equal((4, "editor-1"), (Stored(record).Views, Stored(record).LastUpdatedBy));
    }

    [Fact]
    public async Task DeleteRemovesTheRecordLogsItAndSaysSo()
    {
        SignIn();
        var record = NewArticle("delete");
        await Client.InsertAsync(record);

        var response = await Client.DeleteAsync<Article>(ById(record));

        Assert.Empty(response.ErrorMessages);
        Assert.Null(Stored(record));
        Assert.Contains(ChangeLogsOf(record), l => l.Action == "Deleted" && l.Description == "Delete Operation");
        Assert.Contains(Bus.Sent, s => s.Message is GraphQlDataChangeEvent e && e.EventType == "Article.Deleted" && e.JsonPayload.Contains(record.ItemId));
        // An empty filter is refused with a single error message instead of deleting anything.
        Assert.Equal("Filter cannot be empty", Assert.Single((await Client.DeleteAsync<Article>("")).ErrorMessages));
    }

    [Fact]
    public async Task ChangeSecurityPermissionRewritesTheRightsAndArchivesTheOldOnes()
    {
        SignIn();
        var record = NewArticle("rights");
        await Client.InsertAsync(record);
        var none = Array.Empty<string>();

        // The call sets new read lists. RolesAllowedToUpdate keeps its seeded editor role. The
        // former read roles are copied into EntitySecurityPermissionsArchives under the reference
        // id and the entity name.
        var response = await Client.ChangeSecurityPermissionAsync<Article>(none, new[] { "user-9" }, none, none, new[] { "auditor" }, none, ById(record), "ref-1", true);

        Assert.Empty(response.ErrorMessages);
        var stored = Stored(record);
        Assert.Equal(new[] { "user-9" }, stored.IdsAllowedToRead);
        Assert.Equal(new[] { "auditor" }, stored.RolesAllowedToRead);
        Assert.Equal(new[] { "editor" }, stored.RolesAllowedToUpdate);
        var archive = Mongo.GetDatabase(Main).GetCollection<DataDefination.Core.PrimaryEntities.PlatformDataService.EntitySecurityPermissionsArchive>("EntitySecurityPermissionsArchives")
            .Find(a => a.OriginalId == record.ItemId).Single();
        Assert.Equal(("ref-1", "Article"), (archive.ReferenceId, archive.EntityName));
        Assert.Equal(new[] { "editor", "reader" }, archive.RolesAllowedToRead);
    }

    [Fact]
    public async Task AggregateQueryGroupsTheReadableRecordsAndPagesTheGroups()
    {
        SignIn();
        var (first, second) = ("group-a-" + Guid.NewGuid(), "group-b-" + Guid.NewGuid());
        foreach (var (title, views) in new[] { (first, 1), (first, 2), (second, 5) })
        {
            var record = NewArticle(title);
            record.Views = views;
            await Client.InsertAsync(record);
        }

        // The groups sum to first = 1 + 2 = 3 and second = 5. Sorted descending that gives second,
        // then first; with pages of one, the second page holds only first, whose group _id is
        // mapped to ItemId.
        var groups = Client.AggregateQuery<Article>(null, $"{{Title: {{$in: ['{first}', '{second}']}}}}", "{_id: '$Title', Views: {$sum: '$Views'}}", "{Views: -1}", 2, 1).ToList();

        Assert.Equal((first, 3), (Assert.Single(groups).ItemId, groups[0].Views));
    }

    [Fact]
    public async Task CountExistsAndGetItemSeeTheReadableRecord()
    {
        SignIn();
        var record = NewArticle("count-" + Guid.NewGuid());
        await Client.InsertAsync(record);
        var filter = $"{{Title: '{record.Title}'}}";

        // The title is unique to this test, so exactly one record matches.
        Assert.Equal(1, await Client.CountAsync<Article>(filter));
        Assert.True(await Client.ExistsAsync<Article>(filter));
        Assert.True(await Client.ExistsAsync("Article", filter));
        Assert.False(await Client.ExistsAsync("Article", "{Title: 'no such title'}"));
        Assert.Equal(record.ItemId, (await Client.GetItem<Article>(filter)).ItemId);
        Assert.Equal(record.Title, ((Article)await Client.GetItem("Article", filter)).Title);
        Assert.Null(await Client.GetItem<Article>("{Title: 'no such title'}"));
        Assert.Null(await Client.GetItem("Article", "{Title: 'no such title'}"));
        // The type name resolves to the loaded Article class.
        Assert.Equal(typeof(Article), Client.GetEntityType("Article"));
    }
}
