/*
 * Lists entity metadata as EntityMeta values, recursively if asked.
 */
using ObvaRen.GraphQL.MetaDataModels;

namespace ObvaRen.GraphQL.MetaDataContracts
{
    public interface IEntityMetaDataProvider
    {
        IEnumerable<EntityMeta> Get(bool recursive = false);
    }
}
