/*
 * Holds one static map, shared by the whole process, from a simple type name to its EntityMeta.
 * The provider uses it to reuse entries and to end recursion on types it has already seen.
 */
using ObvaRen.GraphQL.MetaDataModels;
using System.Collections.Generic;

namespace ObvaRen.GraphQL.EntityBasedMetaData
{
    public static class PdsEntityMetaDataBuilderHelper
    {
        private static Dictionary<string, EntityMeta> EntityMetaList { get; set; } = new Dictionary<string, EntityMeta>();

        /// <summary>
        /// Throws KeyNotFoundException when the key is absent, so check HasEntityMetaListKey first.
        /// </summary>
        public static EntityMeta GetEntityMetaListValue(string key)
        {
            return EntityMetaList[key];
        }
        public static void SetEntityMetaListValue(string key, EntityMeta value)
        {
             EntityMetaList[key] = value;
        }
        public static bool HasEntityMetaListKey(string key)
        {
            return EntityMetaList.ContainsKey(key);
        }
        public static void ClearEntityMetaList()
        {
            EntityMetaList.Clear();
        }
    }
}
