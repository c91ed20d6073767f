/*
 * Names an entity and lists its attributes; through AttributeMeta.ObjectTypeDetails these two
 * classes nest recursively.
 */
using System.Collections.Generic;

namespace ObvaRen.GraphQL.MetaDataModels;

public class EntityMeta
{
    public string EntityName { get; set; }
    public string FullName { get; set; }
    public IEnumerable<AttributeMeta> AttributeMetas { get; set; }
    public bool IsNotSupported { get; set; } = default;
}
