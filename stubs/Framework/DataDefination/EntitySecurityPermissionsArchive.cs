// Stand-in for the maker's data definitions, which cannot be had here.
using ObvaRen.Genesis.Framework.PDS.Entity;

namespace ObvaRen.DataDefination.Core.PrimaryEntities.PlatformDataService
{
    /// <summary>
    /// The rights a record had before they were changed.
    /// </summary>
    public class EntitySecurityPermissionsArchive : EntityBase
    {
        public string OriginalId { get; set; }
        public string EntityName { get; set; }
        public string ReferenceId { get; set; }
    }
}
