using System.Collections;

namespace Quararel.Xamarin.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The count of a collection; null for a null source or a sequence that would have to be enumerated.
        /// </summary>
        public static int? TryCount(this IEnumerable source)
        {
            return (source as ICollection)?.Count;
        }

        /// <summary>
        /// The first element of any sequence, or null when it is empty.
        /// </summary>
        public static object FirstOrDefault(this IEnumerable source)
        {
            foreach (var item in source)
                return item;

            return null;
        }
    }
}
