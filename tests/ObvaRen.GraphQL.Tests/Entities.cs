/*
 * Test entity types. Article mixes scalar, permission-restricted, embedded-list, nested-entity and
 * entity-list fields; Comment is a plain embedded type; Person extends the root base without
 * permission lists; Catalog holds an ArrayList and a dictionary, and the metadata tests show it
 * marked unsupported with only Notes listed.
 */
using ObvaRen.Genesis.Framework.PDS.Entity;

namespace ObvaRen.GraphQL.Tests;

public class Article : EntityBase
{
    public string Title { get; set; }
    public int Views { get; set; }
    public string Secret { get; set; }
    public string OrganizationId { get; set; }
    public List<Comment> Comments { get; set; }
    public Person Author { get; set; }
    public List<Person> Contributors { get; set; }
}

public class Comment
{
    public string Author { get; set; }
    public string Text { get; set; }
}

public class Person : BlocksRootEntityBase
{
    public string Name { get; set; }
}

/// <summary>
/// An entity whose metadata cannot be exposed.
/// </summary>
public class Catalog : EntityBase
{
    public System.Collections.ArrayList Notes { get; set; }
    public Dictionary<string, string> Extras { get; set; }
}
