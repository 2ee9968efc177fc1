using Android.Widget;
using Newtonsoft.Json.Linq;
using Quararel.Xamarin.Activities;
using Quararel.Xamarin.Service;
using QuararelUtilities;
using QuararelUtilities.Common;
using QuararelUtilities.Constants;
using QuararelUtilities.Interfaces;
using QuararelUtilities.Models;
using QuararelUtilities.Parameters;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace Quararel.Xamarin.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DropDownList : PrimaryControlBase
    {
    }
}
