/*
 * Base class for page view models that raises property-change notifications through SetProperty
 * and routes page appearing, disappearing and back-button events to virtual hooks that subclasses
 * override. On construction each instance subscribes itself to an IDataProviderObservable taken
 * from the Splat locator. Every data provider pushed through that subscription replaces
 * DataProvider and recomputes IsOnline; pushes after the first also call OnDataProviderChanged. A
 * static advertisement list is filled on page appearing and shared by every instance. Dispose ends
 * the subscription.
 */
using System.ComponentModel;
using SafetyJSA.Services;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using Quararel.Maui.Models;
using CommunityToolkit.Maui.Views;

namespace SafetyJSA.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged, IObserver<IDataProvider>, IDisposable
    {
        // backing property
        private bool _IsBusy;
        private string _Title = string.Empty;
        private IVariables _Variables;
        private bool _IsOnline;
        /// <summary>
        /// Static, so one list is shared by every instance of every derived view model, and ads
        /// loaded by one page appear on all of them.
        /// </summary>
        private static ObservableCollection<AdvertisementItem> _Advertisements;
        private IDisposable _DataProviderSubscription;

        public bool IsBusy
        {
            get => _IsBusy;
            set => SetProperty(ref _IsBusy, value);
        }

        public string Title
        {
            get => _Title;
            set => SetProperty(ref _Title, value);
        }

        public IVariables Variables
        {
            get => _Variables;
            set => SetProperty(ref _Variables, value);
        }

        public bool IsOnline
        {
            get => _IsOnline;
            private set => SetProperty(ref _IsOnline, value);
        }

        public Command PageAppearingCommand { get; }
        public Command PageDisappearingCommand { get; }
        public Command BackButtonCommand { get; }

        /// <summary>
        /// Creates the shared list on first read, so any instance may be the one that allocates it.
        /// </summary>
        public ObservableCollection<AdvertisementItem> Advertisements
        {
            get
            {
                if (_Advertisements == null)
                {
                    _Advertisements = new ObservableCollection<AdvertisementItem>();
                }
                return _Advertisements;
            }
        }

        protected IRoutingService Routing { get; }
        protected IDataProvider DataProvider { get; private set; }

        /// <summary>
        /// A null routing or variables argument falls back to the service registered in the Splat
        /// locator; the data provider subscription stays open until Dispose.
        /// </summary>
        public BaseViewModel(IRoutingService routing, IVariables variables)
        {
            PageAppearingCommand = new Command(async () => await OnPageAppearing());
            PageDisappearingCommand = new Command(async () => await OnPageDisappearing());
            BackButtonCommand = new Command(async (source) => await OnBackButton(source));

            Routing = routing ?? Splat.Locator.Current.GetService<IRoutingService>();
            Variables = variables ?? Splat.Locator.Current.GetService<IVariables>();
            _DataProviderSubscription = Splat.Locator.Current.GetService<IDataProviderObservable>().Subscribe(this);
        }

        protected virtual async Task OnPageAppearing()
        {
            await LoadAdvertisements();
        }

        /// <summary>
        /// Running an empty lambda yields a task that completes with no work; subclasses override
        /// this to act when the page disappears.
        /// </summary>
        protected virtual Task OnPageDisappearing()
        {
            return Task.Run(() => { });
        }

        /// <summary>
        /// Only a BackNavigationSource triggers navigation back; any other source, including null,
        /// is ignored.
        /// </summary>
        protected virtual async Task OnBackButton(object source)
        {
            if (source is BackNavigationSource)
            {
                await Routing.GoBack();
            }
        }

        #region INotifyPropertyChanged
        /// <summary>
        /// Starting with an empty delegate keeps the event non-null even with no subscribers.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// Compares with the default equality comparer, so strings compare by value; when equal it
        /// returns false and neither onChanged nor the event runs. On change, onChanged runs after
        /// the store and before PropertyChanged.
        /// </summary>
        protected bool SetProperty<T>(
            ref T backingStore, T value,
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "",
            Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        #endregion

        /// <summary>
        /// Fetches only while the shared list is empty, so only the first appearance after startup
        /// loads ads. A failed fetch leaves the list empty, so the next appearance tries again;
        /// items are added one at a time, raising one collection change each.
        /// </summary>
        async Task LoadAdvertisements()
        {
            // If we don't already have advertisements, get them and set them up
            if (Advertisements.Count > 0)
            {
                // We already have advertisements loaded. The list will replace itself when a new list is fetched.
                return;
            }

            var ad_provider = Splat.Locator.Current.GetService<IAdvertisementProvider>();

            try
            {
                var advertisements = await ad_provider.GetAll();
                advertisements.ForEach(x => Advertisements.Add(x));
            }
            catch
            {
            }
        }

        #region IObserver<IDataProvider>
        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        /// <summary>
        /// Meant for a using block: IsBusy goes true when the object is created and false when it
        /// is disposed, both through the overridable SetIsBusy.
        /// </summary>
        protected IDisposable ShowBusyWhileExecuting()
        {
            return new IsBusyDisposable(SetIsBusy);
        }

        protected virtual void SetIsBusy(bool newValue)
        {
            IsBusy = newValue;
        }

        /// <summary>
        /// The first push only stores the provider; later pushes also call OnDataProviderChanged.
        /// IsOnline is true only when OnlineStatus is exactly "online", case included.
        /// </summary>
        public void OnNext(IDataProvider value)
        {
            var isDataProviderInitialize = DataProvider == null;
            DataProvider = value;
            if (!isDataProviderInitialize)
            {
                OnDataProviderChanged();
            }
            IsOnline = Variables.OnlineStatus == "online";
        }

        protected virtual void OnDataProviderChanged()
        {

        }
        #endregion

        public void Dispose()
        {
            _DataProviderSubscription?.Dispose();
        }
    }

    /// <summary>
    /// Sets busy true in its constructor and false in Dispose; it keeps no count, so disposing any
    /// instance sets busy to false.
    /// </summary>
    public class IsBusyDisposable : IDisposable
    {
        private readonly Action<bool> _BusySetter;

        public IsBusyDisposable(Action<bool> busySetter)
        {
            _BusySetter = busySetter;
            _BusySetter(true);
        }

        public void Dispose()
        {
            _BusySetter(false);
        }
    }
}
