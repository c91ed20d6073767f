using System.Reflection;
using Microsoft.Extensions.Logging;

namespace ObvaRen.GraphQL.Infrastructure
{
    public class TypeLoader
    {
        /// <summary>
        /// The exported types that pass the predicate, from the assemblies in the app's base
        /// directory, or else in the folders under assemblyRootDirectory whose name contains
        /// folderName. An assembly that cannot be read is logged and passed over.
        /// </summary>
        public static IEnumerable<Type> Load(string assemblyRootDirectory, string folderName, Func<Type, bool> predicate,
            ILogger<TypeLoader> logger, bool fromAppRootFolder)
        {
            var folders = fromAppRootFolder
                ? new[] { AppContext.BaseDirectory }
                : Directory.GetDirectories(assemblyRootDirectory).Where(folder => Path.GetFileName(folder).Contains(folderName));
            var types = new List<Type>();
            foreach (var file in folders.SelectMany(folder => Directory.GetFiles(folder, "*.dll")))
            {
                try
                {
                    types.AddRange(Assembly.LoadFrom(file).GetExportedTypes().Where(predicate));
                }
                catch (Exception ex)
                {
                    logger.LogDebug("Assembly {File} is not loaded - {Message}", file, ex.Message);
                }
            }
            return types;
        }
    }
}
