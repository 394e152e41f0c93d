// Part of the Android stand-in host (a stand-in for the phone, not the real platform): what the
// Xamarin.Forms Android platform supplies. Device.PlatformServices on the stand-in UI thread
// (timers, ticker for animations), system resources, Application.Properties kept in a file,
// pages shown (IsPlatformEnabled, Appearing/Disappearing), back key, and alerts, prompts and
// action sheets handed to the OS dialog queue.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Android.StandIn
{
    sealed class FormsPlatform
    {
        readonly StandInOS os;
        readonly HashSet<NavigationPage> hooked = new HashSet<NavigationPage>();
        bool initialized, updatePosted;
        Page shownRoot, shownLeaf;

        public FormsPlatform(StandInOS os) => this.os = os;

        public Xamarin.Forms.Application App { get; private set; }

        public void Init()
        {
            if (initialized) return;
            initialized = true;
            Device.PlatformServices = new PlatformServices(os.Ui, os.Print);
            Device.Info = new PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
            DependencyService.RegisterSingleton<IDeserializer>(new PropertiesStore(os.Options.DataDir));
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (_, a) => os.ShowDialog(new Dialog
            {
                Kind = "alert", Title = a.Title, Message = a.Message,
                Buttons = new[] { a.Accept, a.Cancel }.Where(b => b != null).ToArray(),
                Complete = (b, __) => a.SetResult(a.Accept != null && b == 0),
            }));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (_, a) => os.ShowDialog(new Dialog
            {
                Kind = "prompt", IsPrompt = true, Title = a.Title, Message = a.Message, Initial = a.InitialValue,
                MaxLength = a.MaxLength, Buttons = new[] { a.Accept, a.Cancel },
                Complete = (b, text) => a.SetResult(b == 0 ? text : null),
            }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (_, a) =>
            {
                var buttons = (a.Buttons ?? Enumerable.Empty<string>()).Append(a.Destruction).Append(a.Cancel).Where(b => b != null).ToArray();
                os.ShowDialog(new Dialog { Kind = "action sheet", Title = a.Title, Buttons = buttons, Complete = (b, __) => a.SetResult(buttons[b]) });
            });
        }

        /// <summary>LoadApplication: the app's MainPage is shown, and shown again whenever it or a stack changes.</summary>
        public void Load(Xamarin.Forms.Application app)
        {
            App = app;
            app.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(app.MainPage)) PostUpdate(); };
            app.ModalPushed += (_, __) => PostUpdate();
            app.ModalPopped += (_, __) => PostUpdate();
            Update();
        }

        /// <summary>The pages from the root (or top modal page) to the page on top.</summary>
        public List<Page> Chain()
        {
            var chain = new List<Page>();
            Page page = App?.MainPage;
            var modal = page?.Navigation.ModalStack;
            if (modal?.Count > 0) page = modal.Last();
            for (; page != null; page = (page as IPageContainer<Page>)?.CurrentPage) chain.Add(page);
            return chain;
        }

        void PostUpdate()
        {
            if (updatePosted) return;
            updatePosted = true;
            os.Ui.Post(() => { updatePosted = false; Update(); });
        }

        void Update()
        {
            var chain = Chain();
            if (chain.Count == 0) return;
            foreach (var page in chain)
            {
                page.IsPlatformEnabled = true;
                if (page is NavigationPage nav && hooked.Add(nav))
                    nav.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(nav.CurrentPage)) PostUpdate(); };
            }
            if (chain[0] != shownRoot) shownRoot?.SendDisappearing();
            else if (chain[chain.Count - 1] != shownLeaf) shownLeaf?.SendDisappearing();
            shownRoot = chain[0];
            shownLeaf = chain[chain.Count - 1];
            foreach (var page in chain) page.SendAppearing();
        }

        /// <summary>The hardware back key, as the Forms Android platform handles it.</summary>
        public void Back()
        {
            var main = App?.MainPage;
            var modal = main?.Navigation.ModalStack;
            if (modal?.Count > 0)
            {
                if (!modal.Last().SendBackButtonPressed()) main.Navigation.PopModalAsync();
            }
            else if (main?.SendBackButtonPressed() != true)
            {
                os.Home(); // API 31+: back on the root activity moves the task to the background
            }
        }

        public void Shutdown()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            Ticker.SetDefault(null);
            (Device.PlatformServices as PlatformServices)?.StopTimers();
            Xamarin.Forms.Application.ClearCurrent();
            // DependencyService keeps registrations and created instances for the process; the next
            // phone starts with none.
            var ds = typeof(DependencyService);
            const BindingFlags s = BindingFlags.NonPublic | BindingFlags.Static;
            ((System.Collections.IList)ds.GetField("DependencyTypes", s).GetValue(null)).Clear();
            ((System.Collections.IDictionary)ds.GetField("DependencyImplementations", s).GetValue(null)).Clear();
            ds.GetField("s_initialized", s).SetValue(null, false);
        }

        /// <summary>
        /// Fixed phone metrics here, whereas the Forms Android DeviceInfo reads the pixel size,
        /// scaled size and scaling factor from the device's display.
        /// </summary>
        sealed class PhoneInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 2400);
            public override Size ScaledScreenSize => new Size(411, 914);
            public override double ScalingFactor => 2.625;
        }

        sealed class SystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// This returns an empty dictionary, whereas the Forms Android provider fills it with
            /// the Device.Styles entries such as BodyStyle and TitleStyle.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        /// <summary>Application.Properties in DIR/properties.json, each value with its type.</summary>
        sealed class PropertiesStore : IDeserializer
        {
            readonly string file;

            public PropertiesStore(string dir) => file = Path.Combine(dir, "properties.json");

            public Task<IDictionary<string, object>> DeserializePropertiesAsync()
            {
                var result = new Dictionary<string, object>();
                if (File.Exists(file))
                    foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(file)))
                    {
                        string v = kv.Value[1];
                        result[kv.Key] = kv.Value[0] switch
                        {
                            "bool" => bool.Parse(v),
                            "int" => int.Parse(v, CultureInfo.InvariantCulture),
                            "long" => long.Parse(v, CultureInfo.InvariantCulture),
                            "double" => double.Parse(v, CultureInfo.InvariantCulture),
                            "bytes" => Convert.FromBase64String(v),
                            _ => v,
                        };
                    }
                return Task.FromResult<IDictionary<string, object>>(result);
            }

            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                var stored = new Dictionary<string, string[]>();
                foreach (var kv in properties.ToList())
                {
                    string[] entry = kv.Value switch
                    {
                        string s => new[] { "string", s },
                        bool b => new[] { "bool", b.ToString() },
                        int i => new[] { "int", i.ToString(CultureInfo.InvariantCulture) },
                        long l => new[] { "long", l.ToString(CultureInfo.InvariantCulture) },
                        double d => new[] { "double", d.ToString("R", CultureInfo.InvariantCulture) },
                        byte[] bytes => new[] { "bytes", Convert.ToBase64String(bytes) },
                        _ => null,
                    };
                    // Values of any other type are dropped silently here, whereas the Forms
                    // Android deserializer writes the whole dictionary with DataContractSerializer
                    // into isolated storage.
                    if (entry != null) stored[kv.Key] = entry;
                }
                lock (this)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(stored));
                    File.Move(file + ".tmp", file, true);
                }
                return Task.CompletedTask;
            }
        }

        sealed class PlatformServices : IPlatformServices
        {
            readonly UiLoop ui;
            readonly Action<string> print;
            readonly HashSet<Timer> timers = new HashSet<Timer>();

            public PlatformServices(UiLoop ui, Action<string> print) { this.ui = ui; this.print = print; }

            public bool IsInvokeRequired => !ui.IsCurrent;
            public string RuntimePlatform => Device.Android;
            /// <summary>
            /// Always Light here, whereas the Forms Android platform reads the night mode from the
            /// device configuration.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => ui.Post(action);
            public Ticker CreateTicker() => new FrameTicker(ui);
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);
            public string GetMD5Hash(string input) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(input)));
            public Color GetNamedColor(string name) => Color.Default;

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
            {
                NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
                NamedSize.Body => 16, NamedSize.Header => 96, NamedSize.Title => 24, NamedSize.Subtitle => 16,
                NamedSize.Caption => 12, _ => 14,
            };

            /// <summary>
            /// Every view measures 1 by 1 here because no native control exists, whereas the Forms
            /// Android platform measures the view's renderer.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(1, 1));
            /// <summary>
            /// Loading an image or other stream from a URI throws here, whereas the Forms Android
            /// platform downloads it over HTTP.
            /// </summary>
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
            /// <summary>
            /// This throws instead of giving the app's isolated storage, as the Forms Android
            /// platform does.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            /// <summary>
            /// The URI is only printed here, whereas the Forms Android platform starts a view
            /// activity for it, which opens a browser or another app.
            /// </summary>
            public void OpenUriAction(Uri uri) => print("[OS] open " + uri);
            public void QuitApplication() => print("[OS] the app asked to quit");

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => ui.Post(() =>
                {
                    bool again = false;
                    try { again = callback(); }
                    finally
                    {
                        lock (timers)
                        {
                            if (again && timers.Contains(timer)) timer.Change(interval, Timeout.InfiniteTimeSpan);
                            else { timers.Remove(timer); timer.Dispose(); }
                        }
                    }
                }));
                lock (timers) timers.Add(timer);
                timer.Change(interval, Timeout.InfiniteTimeSpan);
            }

            public void StopTimers()
            {
                lock (timers) { foreach (var t in timers) t.Dispose(); timers.Clear(); }
            }
        }

        /// <summary>Animation frames: a signal about every 16 ms on the UI thread while animations run.</summary>
        sealed class FrameTicker : Ticker, IDisposable
        {
            readonly UiLoop ui;
            Timer timer;
            int pending;

            public FrameTicker(UiLoop ui) => this.ui = ui;

            protected override void EnableTimer()
            {
                timer ??= new Timer(_ =>
                {
                    if (Interlocked.Exchange(ref pending, 1) == 0)
                        ui.Post(() => { pending = 0; SendSignals(); });
                }, null, 16, 16);
            }

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }

            public void Dispose() => DisableTimer();
        }
    }
}
