using System.Collections.Generic;
using System.Linq;
using log4net;

namespace AldeLix.Walls.Helpers
{
    /// <summary>
    /// Logs a registry key or list that is missing; the callers go on with null-safe calls.
    /// </summary>
    public static class ValidationHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ValidationHelper));

        public static void ValidateDoesItemIsNotNull(object item, string message, string methodName)
        {
            if (item == null)
            {
                _logger.Error($"{methodName}: {message}");
            }
        }

        public static void ValidateCollectionFromRegistryIsNullOrEmpty<T>(IEnumerable<T> collection, string collectionName, string methodName)
        {
            if (collection == null || !collection.Any())
            {
                _logger.Error($"{methodName}: {collectionName} is empty in the registry");
            }
        }
    }
}
