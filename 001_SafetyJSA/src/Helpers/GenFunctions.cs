using Microsoft.Maui.Controls;

namespace SafetyJSA.Helpers
{
    public static class GenFunctions
    {
        /// <summary>
        /// The Style under key in resources (merged dictionaries included), or null when there is
        /// none.
        /// </summary>
        public static Style GetStyleFromLocalResource(ResourceDictionary resources, string key)
        {
            return resources.TryGetValue(key, out object value) ? value as Style : null;
        }
    }
}
