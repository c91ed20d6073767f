/*
 * Carries an export request: the entity and records to take (FilterQuery, Sort, page), the
 * ProjectedFields that become columns, the value and line separators, a timezone offset, and the
 * file id and name. Most fields match the arguments of IEntityExportService.ExportAsync.
 */
namespace ObvaRen.GraphQL.Commands
{
    public class ExportEntityDataCommand
    {
        public string EntityName { get; set; }
        public string TypeName { get; set; }
        public string FilterQuery { get; set; }
        public string Sort { get; set; }
        public List<string> ProjectedFields { get; set; }
        public bool ReturnCount { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public string ColumnTemplates { get; set; }
        public int TimezoneOffset { get; set; }
        public string DataSeparator { get; set; }
        public string NewLineSeparator { get; set; }
        public string FileId { get; set; }
        public string FileNameWithExtension { get; set; }
    }
}
