using MongoDB.Driver;
using ObvaRen.GraphQL.Models;
using Xunit;
using static ObvaRen.GraphQL.Tests.Host;

namespace ObvaRen.GraphQL.Tests;

public class ClientTests
{
    [Fact]
    public async Task InsertThenQueryReturnsThePermittedFieldsOfAPage()
    {
        SignIn();
        var title = "insert-" + Guid.NewGuid();
        var records = Enumerable.Range(1, 3).Select(i => NewArticle(title)).ToList();
        records.ForEach(r => r.Views = records.IndexOf(r));
        foreach (var record in records)
        {
            Assert.Empty((await Client.InsertAsync(record)).ErrorMessages);
        }

        var page = Client.Query<Article>(new[] { "ItemId", "Title", "Views", "Secret" }, $"{{Title: '{title}'}}", "{Views: -1}", 2, 2).ToList();

        Assert.Equal(records[0].ItemId, Assert.Single(page).ItemId);
        Assert.Null(page[0].Secret);
        var stored = Articles().Find(a => a.ItemId == records[0].ItemId).Single();
        Assert.Equal(new[] { "editor", "reader" }, stored.RolesAllowedToRead);
        Assert.Equal(new[] { "editor-1" }, stored.IdsAllowedToUpdate);
        Assert.Contains(Bus.Sent, s => s.Message is GraphQlDataChangeEvent e && e.EventType == "Article.Created" && e.JsonPayload.Contains(records[0].ItemId));
    }
}
