// Stand-in for the maker's framework (ObvaRen.Genesis.Framework), which cannot be had here.
// The storage and notification services are not had: EntityExportService writes the file into
// the folder named by the setting "ExportFolder"; PushNotificationService keeps what was sent.
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;

namespace ObvaRen.Genesis.Framework.Infrastructure
{
    public interface IEntityExportService
    {
        Task ExportAsync(IEnumerable<BsonDocument> data, List<string> fields, string columnTemplates, int timezoneOffset,
            string dataSeparator, string newLineSeparator, string fileId, string fileNameWithExtension);
    }

    public class EntityExportService : IEntityExportService
    {
        private readonly IConfiguration configuration;

        public EntityExportService(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public Task ExportAsync(IEnumerable<BsonDocument> data, List<string> fields, string columnTemplates, int timezoneOffset,
            string dataSeparator, string newLineSeparator, string fileId, string fileNameWithExtension)
        {
            var lines = new List<string> { string.Join(dataSeparator, fields) };
            lines.AddRange(data.Select(record => string.Join(dataSeparator,
                fields.Select(field => record.TryGetValue(field, out var value) ? value.ToString() : ""))));
            Directory.CreateDirectory(configuration["ExportFolder"]);
            return File.WriteAllTextAsync(Path.Combine(configuration["ExportFolder"], fileNameWithExtension),
                string.Join(newLineSeparator, lines) + newLineSeparator);
        }
    }

    public interface IPushNotificationService
    {
        Task NotifyAsync(object notification);
    }

    public class PushNotificationService : IPushNotificationService
    {
        public ConcurrentQueue<object> Sent { get; } = new();

        public Task NotifyAsync(object notification)
        {
            Sent.Enqueue(notification);
            return Task.CompletedTask;
        }
    }
}
