/*
 * Supplies a fixed metadata set through the same contract as the reflection-based provider: one
 * entity, TestModel, with the attributes Id, UserName and Age. A new list is built on every call.
 */
using ObvaRen.GraphQL.MetaDataContracts;
using ObvaRen.GraphQL.MetaDataModels;
using System;
using System.Collections.Generic;

namespace ObvaRen.GraphQL.EntityBasedMetaData
{
    public class FakeEntityMetaDataProvider : IEntityMetaDataProvider
    {
        /// <summary>
        /// The recursive flag is ignored, because the single entity has only scalar attributes and
        /// no nested object details.
        /// </summary>
        public IEnumerable<EntityMeta> Get(bool recursive = false)
        {
            return new List<EntityMeta>() { new EntityMeta()
            {
                EntityName = "TestModel",
                FullName = "ObvaRen.Pds.Models.TestModel",
                AttributeMetas = new List<AttributeMeta>()
                {
                    new AttributeMeta()
                    {
                        // Data types are written here by hand, whereas the reflection-based
                        // provider takes them from Type.Name.
                        Name = "Id",
                        DataType = "Guid"
                    }
                    ,
                    new AttributeMeta()
                    {
                        Name = "UserName",
                        DataType = "String"
                    },
                    new AttributeMeta()
                    {
                        Name = "Age",
                        DataType = "int"
                    }
                }
            } };
        }
    }
}
