// Stand-in for the platform half of Xamarin.Forms (Forms.Init on Android or iOS): Device.PlatformServices with a main
// thread, timers and a working animation ticker; the system resources that Application asks for; the application's
// main page on screen; and the alerts it shows, each answered with its cancel button as a user would dismiss it.
// No screen, so nothing has a native size.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Headless
{
    public static class HeadlessPlatform
    {
        static readonly object s_lock = new object();
        static readonly MainThread s_main = new MainThread();
        static readonly List<AlertArguments> s_alerts = new List<AlertArguments>();
        static bool s_initialized;

        /// <summary>The alerts pages have shown, oldest first.</summary>
        public static IReadOnlyList<AlertArguments> Alerts { get { lock (s_lock) return s_alerts.ToArray(); } }

        /// <summary>Installs the platform once, as a phone.</summary>
        public static void Init()
        {
            lock (s_lock)
            {
                if (s_initialized)
                    return;
                s_initialized = true;
                Device.PlatformServices = new Services();
                Device.SetIdiom(TargetIdiom.Phone);
                DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                MessagingCenter.Subscribe<Page, AlertArguments>(s_alerts, Page.AlertSignalName, (page, alert) =>
                {
                    lock (s_lock) s_alerts.Add(alert);
                    alert.SetResult(false);
                });
            }
        }

        /// <summary>
        /// Shows the application, as a phone's activity does: its main page, whenever it is set, is on screen (enabled
        /// on the platform), so that it can show alerts.
        /// </summary>
        public static void LoadApplication(Application application)
        {
            Init();
            Application.Current = application;
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    Show(application.MainPage);
            };
            Show(application.MainPage);
        }

        static void Show(Page page)
        {
            if (page != null)
                typeof(VisualElement).GetProperty(nameof(VisualElement.IsPlatformEnabled)).SetValue(page, true);
        }

        /// <summary>
        /// Runs <paramref name="body"/> on the main thread, as UI code runs; its awaits come back to the main thread.
        /// The task fails with the first exception the main thread does not handle while it runs.
        /// </summary>
        public static Task RunAsync(Func<Task> body)
        {
            Init();
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            s_main.Unhandled = e => done.TrySetException(e);
            s_main.Post(async _ =>
            {
                try
                {
                    await body();
                    done.TrySetResult(true);
                }
                catch (Exception e)
                {
                    done.TrySetException(e);
                }
            }, null);
            return done.Task;
        }

        sealed class MainThread : SynchronizationContext
        {
            readonly BlockingCollection<(SendOrPostCallback, object)> _queue = new BlockingCollection<(SendOrPostCallback, object)>();
            readonly Thread _thread;

            public MainThread()
            {
                _thread = new Thread(Loop) { IsBackground = true, Name = "Xamarin.Forms main thread" };
                _thread.Start();
            }

            public Action<Exception> Unhandled;

            public bool IsCurrent => Thread.CurrentThread == _thread;

            public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsCurrent)
                {
                    d(state);
                    return;
                }
                using (var sent = new ManualResetEventSlim())
                {
                    Post(s => { try { d(s); } finally { sent.Set(); } }, state);
                    sent.Wait();
                }
            }

            void Loop()
            {
                SetSynchronizationContext(this);
                foreach (var (d, state) in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        d(state);
                    }
                    catch (Exception e)
                    {
                        Unhandled?.Invoke(e);
                    }
                }
            }
        }

        sealed class Ticker60 : Ticker
        {
            Timer _timer;

            protected override void EnableTimer() =>
                _timer = new Timer(_ => s_main.Post(__ => SendSignals(), null), null, 0, 16);

            protected override void DisableTimer()
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        sealed class SystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// Empty, so Device.Styles keys such as TitleStyle or BodyStyle resolve to nothing
            /// here, whereas Android's provider fills them with its text styles.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        sealed class Services : IPlatformServices
        {
            static readonly HttpClient s_http = new HttpClient();

            public bool IsInvokeRequired => !s_main.IsCurrent;

            /// <summary>
            /// Always Light here, whereas a phone reports the theme chosen in its system settings.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            /// <summary>
            /// Device.RuntimePlatform reads this, so code that checks for Device.Android or
            /// Device.iOS takes neither branch here, unlike on a phone.
            /// </summary>
            public string RuntimePlatform => "Headless";

            public void BeginInvokeOnMainThread(Action action) => s_main.Post(_ => action(), null);

            public Ticker CreateTicker() => new Ticker60();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                using (var md5 = MD5.Create())
                    return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "");
            }

            /// <summary>Android's sizes for the named font sizes.</summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Body: return 16;
                    case NamedSize.Caption: return 12;
                    case NamedSize.Header: return 96;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    default: return 14;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => s_http.GetStreamAsync(uri, cancellationToken);

            /// <summary>
            /// Throws here, where Android gives the app its isolated storage; OpenUriAction below
            /// throws too, where Android opens the address in another app.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage here.");

            public void OpenUriAction(Uri uri) => throw new NotSupportedException("No browser here.");

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => s_main.Post(__ =>
                {
                    if (callback())
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    else
                        timer.Dispose();
                }, null), null, interval, Timeout.InfiniteTimeSpan);
            }

            public void QuitApplication() => throw new NotSupportedException("There is no application process to quit.");

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
        }
    }
}
