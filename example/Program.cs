// A host that wires the data service and uses it, against the MongoDB stand-in:
// stubs/mongod/with-mongod.sh dotnet run --project example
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

// The tenant id is also the name of its MongoDB database, opened below as tenant, and the ItemId
// of its Tenants record.
const string tenantId = "library";
// The same connection string feeds the configuration the services read and the MongoClient that
// seeds data, so both reach one server.
var connectionString = Environment.GetEnvironmentVariable("MongoDbConnectionString");

// 1. Settings, logging, the signed-in user and the message bus.
var services = new ServiceCollection();
services.AddLogging();
services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
{
    ["MongoDbConnectionString"] = connectionString,
    ["RootDatabaseName"] = "root",
    ["AssemblyRootDirectory"] = AppContext.BaseDirectory,
    ["GraphqlChangeObserverQueueName"] = "ChangeObserverQueue"
}).Build());
// A fixed signed-in user, librarian-1 with the role librarian. The seeded default permissions
// grant exactly this role, and inserts add this user's id, so the row-level filters match the
// books it inserts.
services.AddSingleton<ISecurityContextProvider>(new SecurityContextProvider
{
    Context = new SecurityContext { TenantId = tenantId, UserId = "librarian-1", Roles = new[] { "librarian" }, Language = "en" }
});
// Kept in a variable as well as registered, so the messages sent during the run can be read from
// bus.Sent at the end.
var bus = new ServiceClient();
services.AddSingleton<IServiceClient>(bus);

// 2. The tenant and its settings for the Book entity.
var mongo = new MongoClient(connectionString);
// The tenant record goes into the database that RootDatabaseName names.
mongo.GetDatabase("root").GetCollection<Tenant>("Tenants").InsertOne(new Tenant { ItemId = tenantId });
var tenant = mongo.GetDatabase(tenantId);
var roles = new[] { "librarian" };
// Collection names are the type name plus "s", the rule ValidationRepository also uses, which
// gives the doubled s here.
tenant.GetCollection<EntityDefaultPermissionSettings>("EntityDefaultPermissionSettingss").InsertOne(new EntityDefaultPermissionSettings
{
    EntityName = nameof(Book), RolesAllowedToRead = roles, RolesAllowedToWrite = roles, RolesAllowedToUpdate = roles, RolesAllowedToDelete = roles
});
// The same column list grants column permissions and marks the user-readable fields.
var columns = new[] { "ItemId", "Title", "Author", "Pages", "Tags" };
tenant.GetCollection<EntityColumnPermisssion>("EntityColumnPermisssions").InsertOne(new EntityColumnPermisssion
{
    EntityName = nameof(Book), Permissions = roles, Attributes = columns.Select(c => new ColumnPermission { ColumnName = c, Permissions = roles }).ToList()
});
tenant.GetCollection<UserReadableData>("UserReadableDatas").InsertOne(new UserReadableData { EntityName = nameof(Book), UserReadableFields = columns });
tenant.GetCollection<MicroservicesConfig>("MicroservicesConfigs").InsertOne(new MicroservicesConfig { OrganizationalEntites = Array.Empty<string>() });
// Registers the tag fiction for Book, the tag every book inserted below carries.
tenant.GetCollection<TagValidatorEntity>("TagValidators").InsertOne(new TagValidatorEntity
{
    ItemId = Guid.NewGuid().ToString(), TagName = "fiction", AppliesToEntity = nameof(Book)
});

// 3. The data service.
services.AddGraphQLDataServiceClient();
// Resolved only after all registrations, AddGraphQLDataServiceClient included, since the provider
// is built here once.
var client = services.BuildServiceProvider().GetRequiredService<IGraphQLDataServiceClient>();
// Gives "ok" when ErrorMessages is empty, else the messages joined with "; ". ErrorMessages must
// not be null.
string Said(Response response) => response.ErrorMessages.Count == 0 ? "ok" : string.Join("; ", response.ErrorMessages);

// Each book gets a fresh ItemId, language en and the fiction tag.
foreach (var (title, author, pages) in new[] { ("Dune", "Herbert", 412), ("Emma", "Austen", 474) })
{
    var book = new Book { ItemId = Guid.NewGuid().ToString(), Title = title, Author = author, Pages = pages, Language = "en", Tags = new[] { "fiction" } };
    Console.WriteLine($"insert {title} by {author}: {Said(await client.InsertAsync(book))}");
}

var fields = new[] { "ItemId", "Title", "Author", "Pages" };
// The filter {} matches every book, and in MongoDB a sort value of 1 means ascending by Title, so
// Dune should list before Emma on page 1 of size 10.
foreach (var book in client.Query<Book>(fields, "{}", "{Title: 1}", 1, 10))
{
    Console.WriteLine($"page: {book.Title} by {book.Author}, {book.Pages} pages");
}

// Sets Pages to 500 and sends Tags with fiction again.
var update = new Dictionary<string, object> { ["Pages"] = 500, ["Tags"] = new[] { "fiction" } };
Console.WriteLine($"update Dune: {Said(await client.UpdateAsync<Book>(update, "{Title: 'Dune'}"))}");
// Single throws unless exactly one book has that title.
Console.WriteLine($"Dune now has {client.Query<Book>(fields, "{Title: 'Dune'}", "{}", 1, 1).Single().Pages} pages");
// Counting before and after deleting Emma; on a fresh database, with both inserts succeeding,
// these read 2 and then 1.
Console.WriteLine($"count: {await client.CountAsync<Book>("{}")}");
Console.WriteLine($"delete Emma: {Said(await client.DeleteAsync<Book>("{Title: 'Emma'}"))}");
Console.WriteLine($"count: {await client.CountAsync<Book>("{}")}");

// A message that is not a GraphQlDataChangeEvent, or whose EventType is null, is printed by its
// type name.
foreach (var (destination, message) in bus.Sent)
{
    Console.WriteLine($"event to {destination}: {(message as GraphQlDataChangeEvent)?.EventType ?? message.GetType().Name}");
}

/// <summary>
/// The caller's data definition.
/// </summary>
public class Book : EntityBase
{
    /// <summary>
    /// Added to what Book inherits from EntityBase, such as ItemId, Language and Tags, which the
    /// inserts above set.
    /// </summary>
    public string Title { get; set; }
    public string Author { get; set; }
    public int Pages { get; set; }
}
