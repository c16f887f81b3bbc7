using System.Collections.Generic;

namespace PortablePals
{
    public static class Utils2
    {
        /// <summary>
        /// Adds the key, or replaces its value when it is already there.
        /// </summary>
        public static void addOrUpdateCustomData<T>(this Dictionary<string, T> customData, string key, T value)
        {
            customData[key] = value;
        }
    }
}
