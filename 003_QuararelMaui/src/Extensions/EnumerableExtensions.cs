using System.Collections;

namespace Quararel.Maui.Extensions;

public static class EnumerableExtensions
{
	/// <summary>
	/// Counts any sequence: a collection gives its Count, anything else is enumerated.
	/// </summary>
	public static int TryCount(this IEnumerable source)
	{
		if (source is ICollection collection)
		{
			return collection.Count;
		}

		var count = 0;
		foreach (var _ in source)
		{
			count++;
		}
		return count;
	}
}
