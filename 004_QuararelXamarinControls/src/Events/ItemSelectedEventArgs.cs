/*
 * Carries the item a control reports as selected; set only at construction.
 */
namespace Quararel.Xamarin.Events
{
    public class ItemSelectedEventArgs
    {
        public object Item { get; private set; }

        public ItemSelectedEventArgs(object item)
        {
            Item = item;
        }
    }
}
