// Part of the Android stand-in host (a stand-in for the phone, not the real platform): the OS.
// It runs the UI thread, launches the activity, asks for permissions, runs the foreground
// service and its notification, turns Bluetooth on when asked, and queues the dialogs that the
// screen shows and the next input line answers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Plugin.BluetoothLE;
using ReaderStandIn;

namespace Android.StandIn
{
    /// <summary>The UI ("main") thread: a loop with its own SynchronizationContext.</summary>
    sealed class UiLoop : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        readonly Thread thread;
        readonly Action<Exception> crash;

        public UiLoop(CultureInfo uiCulture, Action<Exception> crash)
        {
            this.crash = crash;
            thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                if (uiCulture != null) CultureInfo.CurrentUICulture = uiCulture;
                foreach (var (callback, state) in queue.GetConsumingEnumerable())
                {
                    // An exception from a callback is recorded through crash, and the loop goes on
                    // with the next callback, whereas on Android an uncaught exception on the main
                    // thread ends the app's process.
                    try { callback(state); }
                    catch (Exception e) { crash(e); }
                }
            }) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        public override SynchronizationContext CreateCopy() => this;

        public override void Post(SendOrPostCallback d, object state)
        {
            try { queue.Add((d, state)); }
            catch (InvalidOperationException) { } // stopped: the phone is off
        }

        public void Post(Action action) => Post(_ => action(), null);

        /// <summary>Runs action on the UI thread and waits for it; false when it did not finish in time.</summary>
        public bool Run(Action action, int timeoutMs = Timeout.Infinite)
        {
            if (IsCurrent) { action(); return true; }
            Exception error = null;
            var done = new ManualResetEventSlim();
            Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            if (!done.Wait(timeoutMs)) return false;
            if (error != null) crash(error);
            return true;
        }

        public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));

        public void Stop()
        {
            queue.CompleteAdding();
            if (!IsCurrent) thread.Join(2000);
        }
    }

    /// <summary>A dialog on the screen: an app alert, prompt or action sheet, or an OS permission prompt.</summary>
    sealed class Dialog
    {
        public string Kind, Title, Message, Initial;
        public string[] Buttons;
        public bool IsPrompt;
        public int MaxLength = -1;
        /// <summary>Called with the chosen button's index, or -1 and the typed text for a prompt.</summary>
        public Action<int, string> Complete;
    }

    sealed class StandInOS
    {
        public static StandInOS Current;

        public const string DeviceName = "Pixel 7 (stand-in)";
        public readonly StandInOptions Options;
        public readonly UiLoop Ui;
        public readonly FormsPlatform Forms;
        public readonly ReaderAdapter Adapter;
        public readonly Context AppContext = new Android.App.Application();
        public readonly List<Exception> Crashes = new List<Exception>();
        public bool GpsOn;
        public Activity Activity;
        public string AppLabel = "the app";
        public bool Foreground;
        public Service NotifyingService;
        public Notification Notification;

        readonly Action<string> print;
        readonly Dictionary<string, Permission> grants = new Dictionary<string, Permission>();
        readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        readonly List<Dialog> dialogs = new List<Dialog>();
        int startId;

        public StandInOS(StandInOptions options, Action<string> print)
        {
            Options = options;
            this.print = print;
            CultureInfo ui = null;
            if (!string.IsNullOrEmpty(options.Language))
            {
                ui = new CultureInfo(options.Language);
                CultureInfo.DefaultThreadCurrentUICulture = ui;
            }
            Ui = new UiLoop(ui, e =>
            {
                lock (Crashes) Crashes.Add(e);
                Print("[OS] FATAL EXCEPTION in thread main: " + e);
            });
            Adapter = ReaderAdapter.Load(options.Readers);
            if (options.BluetoothOff) Adapter.Status = AdapterStatus.PoweredOff;
            CrossBleAdapter.Current = Adapter;
            GpsOn = !options.LocationOff;
            Forms = new FormsPlatform(this);
        }

        public void Print(string line) => print(line);

        public bool BluetoothOn => Adapter.Status == AdapterStatus.PoweredOn;

        // ---- activity ----

        public void Launch(Assembly appAssembly)
        {
            var type = appAssembly.GetTypes().First(t => typeof(Activity).IsAssignableFrom(t)
                && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            AppLabel = type.GetCustomAttribute<ActivityAttribute>().Label ?? type.Name;
            var intent = new Intent(Intent.ActionMain);
            if (Options.ShareFile != null)
            {
                intent = new Intent(Intent.ActionSend) { Type = "application/octet-stream" };
                intent.Extras[Intent.ExtraStream] = new Android.Net.Uri(Path.GetFullPath(Options.ShareFile));
            }
            Ui.Run(() =>
            {
                Activity = (Activity)Activator.CreateInstance(type);
                Activity.Intent = intent;
                Foreground = true;
                Activity.PerformCreate(null);
                Activity.PerformResume();
            });
        }

        public void Home()
        {
            if (!Foreground) return;
            Foreground = false;
            Print("[OS] app moved to the background");
            // Only the pause callback runs here, whereas Android also stops an activity that
            // leaves the screen.
            Activity.PerformPause();
        }

        public void Open()
        {
            if (Foreground) return;
            Foreground = true;
            Print("[OS] app brought to the foreground");
            // Only the resume callback runs here, whereas Android restarts and starts a stopped
            // activity before resuming it.
            Activity.PerformResume();
        }

        public void StartActivity(Intent intent)
        {
            Print("[OS] activity started: " + intent.Action);
            // Bluetooth is turned on without asking, whereas Android shows a system dialog that
            // the user can refuse. Any other intent is only printed.
            if (intent.Action == Android.Bluetooth.BluetoothAdapter.ActionRequestEnable)
            {
                Adapter.Status = AdapterStatus.PoweredOn;
                Print("[OS] Bluetooth turned on");
            }
        }

        // ---- permissions ----

        public Permission CheckPermission(string permission)
        {
            // A permission that was never answered counts as denied here, including normal
            // permissions, which Android grants at install time.
            lock (grants) return grants.TryGetValue(permission, out var p) ? p : Permission.Denied;
        }

        /// <summary>Granted at once when already granted; else refused (--deny-permissions) or prompted.</summary>
        public Task<Permission> AskPermission(string permission)
        {
            if (CheckPermission(permission) == Permission.Granted) return Task.FromResult(Permission.Granted);
            if (Options.DenyPermissions)
            {
                Print("[OS] permission refused: " + permission);
                return Task.FromResult(Permission.Denied);
            }
            var answer = new TaskCompletionSource<Permission>(TaskCreationOptions.RunContinuationsAsynchronously);
            ShowDialog(new Dialog
            {
                Kind = "permission",
                Message = $"Allow {AppLabel} to use {permission}?",
                Buttons = new[] { "Allow", "Deny" },
                Complete = (button, _) =>
                {
                    var result = button == 0 ? Permission.Granted : Permission.Denied;
                    // A denial is stored only as Denied, so the prompt comes back on every
                    // request, whereas recent Android versions stop showing it after the user
                    // denies twice.
                    lock (grants) grants[permission] = result;
                    answer.SetResult(result);
                },
            });
            return answer.Task;
        }

        public void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Ui.Post(async () =>
            {
                var results = new Permission[permissions.Length];
                for (int i = 0; i < permissions.Length; i++)
                    results[i] = await AskPermission(permissions[i]);
                activity.OnRequestPermissionsResult(requestCode, permissions, results);
            });
        }

        // ---- services and the notification ----

        public void StartService(Intent intent)
        {
            Ui.Post(() =>
            {
                if (!services.TryGetValue(intent.Component, out var service))
                {
                    service = (Service)Activator.CreateInstance(intent.Component);
                    services[intent.Component] = service;
                    Print("[OS] service started: " + intent.Component.Name);
                    service.OnCreate();
                }
                service.OnStartCommand(intent, 0, ++startId);
            });
        }

        public bool StopService(Intent intent)
        {
            Ui.Post(() => Stop(intent.Component));
            return services.ContainsKey(intent.Component);
        }

        void Stop(Type type)
        {
            if (!services.Remove(type, out var service)) return;
            if (NotifyingService == service) { NotifyingService = null; Notification = null; }
            Print("[OS] service stopped: " + type.Name);
            service.OnDestroy();
        }

        public void StopAllServices() => Ui.Run(() => { foreach (var t in services.Keys.ToList()) Stop(t); }, 5000);

        public void ShowNotification(Service service, Notification notification)
        {
            // Only one notification is held, the latest one posted by any service, whereas Android
            // keeps each posted notification under its id.
            NotifyingService = service;
            Notification = notification;
        }

        /// <summary>Taps the notification's action: its PendingIntent starts the service with its intent.</summary>
        public bool TapNotificationAction()
        {
            if (Notification?.Action == null) return false;
            StartService(Notification.Action.Intent);
            return true;
        }

        // ---- dialogs ----

        public void ShowDialog(Dialog dialog)
        {
            lock (dialogs) dialogs.Add(dialog);
        }

        public Dialog ShownDialog
        {
            get { lock (dialogs) return dialogs.FirstOrDefault(); }
        }

        /// <summary>Answers the shown dialog with an input line (on the UI thread); false when the line picks nothing.</summary>
        public bool Answer(Dialog d, string line)
        {
            int button = -1;
            string text = null;
            if (d.IsPrompt)
            {
                if (line == "!1") text = d.Initial ?? "";
                else if (line == "!2") button = 1;
                else text = d.MaxLength >= 0 && line.Length > d.MaxLength ? line.Substring(0, d.MaxLength) : line;
                if (text != null) button = 0;
            }
            else if (int.TryParse(line, out int n) && n >= 1 && n <= d.Buttons.Length) button = n - 1;
            else button = Array.FindIndex(d.Buttons, b => string.Equals(b, line, StringComparison.OrdinalIgnoreCase));
            if (button < 0) return false;
            lock (dialogs) dialogs.Remove(d);
            d.Complete(button, text);
            return true;
        }

        public void Shutdown()
        {
            StopAllServices();
            lock (dialogs) dialogs.Clear();
            Ui.Stop();
            if (!string.IsNullOrEmpty(Options.Language)) CultureInfo.DefaultThreadCurrentUICulture = null;
            CrossBleAdapter.Current = null;
        }
    }
}
