namespace Quararel.Maui.Models;

/// <summary>
/// One banner of the Advertisement control; ImageUrl may hold "XYZ" for the screen-width band.
/// </summary>
public class AdvertisementItem
{
	public int Position { get; set; }

	public string ImageUrl { get; set; }

	public string ActionUrl { get; set; }
}
