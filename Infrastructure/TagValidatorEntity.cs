/*
 * Stored registration that links a tag name and entity type name to a validator type, with a flag
 * saying whether that validator runs.
 */
using ObvaRen.Genesis.Framework.PDS.Entity;

namespace ObvaRen.GraphQL.Infrastructure
{
    public class TagValidatorEntity : EntityBase
    {
        public string TagName { get; set; }
        public string ValidatorType { get; set; }
        public bool ValidationRequire { get; set; }
        public string AppliesToEntity { get; set; }
    }
}
