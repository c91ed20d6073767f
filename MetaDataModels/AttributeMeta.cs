/*
 * Carries an attribute's name, type text and collection flag, plus an EntityMeta reference so
 * metadata can nest.
 */
namespace ObvaRen.GraphQL.MetaDataModels;

public class AttributeMeta
{
    public string Name { get; set; }
    public string DataType { get; set; }
    public EntityMeta ObjectTypeDetails { get; set; }
    public bool IsCollection { get; set; } = default;
}
