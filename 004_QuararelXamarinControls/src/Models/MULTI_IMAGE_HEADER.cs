namespace Quararel.Xamarin.Models
{
    /// <summary>
    /// One image of PhotoPicker's ImageList.
    /// </summary>
    public class MULTI_IMAGE_HEADER
    {
    }
}
