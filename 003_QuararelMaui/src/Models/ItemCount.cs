namespace Quararel.Maui.Models;

/// <summary>
/// A number of items, or Auto (Count is null) to let the control decide.
/// </summary>
public class ItemCount
{
	public static ItemCount Auto { get; } = new ItemCount(null);

	public int? Count { get; }

	public ItemCount(int itemCount) : this((int?)itemCount)
	{
	}

	private ItemCount(int? itemCount)
	{
		Count = itemCount;
	}
}
