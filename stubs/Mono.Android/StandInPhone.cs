// Part of the Android stand-in host (a stand-in for the phone, not the real platform): the phone
// as a whole. The console start command (stubs/AndroidHost) and the tests both use it: start it,
// read the screen, type command lines.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.StandIn;
using Plugin.BluetoothLE;
using ReaderStandIn;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Xamarin.Essentials")]

namespace Android.App
{
    public sealed class StandInOptions
    {
        /// <summary>JSON file of the readers nearby; null: one default reader.</summary>
        public string Readers { get; set; }
        public bool BluetoothOff { get; set; }
        public bool LocationOff { get; set; }
        public bool DenyPermissions { get; set; }
        /// <summary>A file shared to the app: it is launched with SEND, application/octet-stream.</summary>
        public string ShareFile { get; set; }
        /// <summary>Where Application.Properties are kept; null: ~/.biointercom-standin.</summary>
        public string DataDir { get; set; }
        /// <summary>UI language, e.g. "de"; null: the machine's.</summary>
        public string Language { get; set; }
        /// <summary>The Android API level the phone runs.</summary>
        public int Api { get; set; } = 34;
        /// <summary>Where screens and OS messages are printed as they happen; null: nowhere.</summary>
        public TextWriter Output { get; set; }
    }

    public sealed class StandInPhone : IDisposable
    {
        const string Help = "commands: N (tap) | N text (type / set slider; N \"\" clears) | long N | pull | end | back | home | open | stop | finger NAME | lift | away | near | quit";

        readonly StandInOS os;
        readonly TextWriter output;
        readonly StringBuilder transcript = new StringBuilder();
        readonly Thread printer;
        volatile bool stopping;
        string lastScreen = "", printed;
        Reader fingerReader;

        StandInPhone(StandInOptions options)
        {
            output = options.Output;
            options.DataDir ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".biointercom-standin");
            os = StandInOS.Current = new StandInOS(options, Print);
            printer = new Thread(PrintScreens) { IsBackground = true, Name = "screen" };
        }

        /// <summary>Switches the phone on and launches the app's [Activity(MainLauncher = true)] activity.</summary>
        public static StandInPhone Start(StandInOptions options, Assembly app)
        {
            var phone = new StandInPhone(options);
            phone.os.Launch(app);
            phone.printer.Start();
            return phone;
        }

        /// <summary>The readers nearby.</summary>
        public ReaderAdapter Adapter => os.Adapter;

        /// <summary>Everything printed so far (also when Output is null): screens, OS messages, replies to commands.</summary>
        public string Transcript { get { lock (transcript) return transcript.ToString(); } }

        /// <summary>Exceptions that reached the UI thread's loop (the app would have crashed).</summary>
        public Exception[] Crashes { get { lock (os.Crashes) return os.Crashes.ToArray(); } }

        public bool QuitRequested { get; private set; }

        /// <summary>The current screen, as printed.</summary>
        public string Screen()
        {
            string text = null;
            if (os.Ui.Run(() => text = StandIn.Screen.Render(os).Text, 5000)) lastScreen = text;
            return lastScreen;
        }

        /// <summary>Handles one command line as typed on the console; returns once the UI thread handled it.</summary>
        public void Input(string line)
        {
            if (!os.Ui.Run(() => Handle(line ?? ""), 30000) || !os.Ui.Run(() => { }, 30000))
                Print("(the UI thread did not respond within 30 s)");
        }

        /// <summary>Polls the screen until it contains text.</summary>
        public bool WaitFor(string text, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Screen().Contains(text))
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>Taps the first numbered control whose text contains text; false when none (or a dialog is shown).</summary>
        public bool Tap(string text)
        {
            int n = 0;
            os.Ui.Run(() =>
            {
                if (os.ShownDialog != null) return;
                n = StandIn.Screen.Render(os).Controls.FindIndex(c => c.Text != null && c.Text.Contains(text)) + 1;
            });
            if (n > 0) Input(n.ToString());
            return n > 0;
        }

        /// <summary>Waits for a dialog and answers it with line; false when none came.</summary>
        public bool Answer(string line, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (os.ShownDialog == null || !os.Foreground)
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(100);
            }
            Input(line);
            return true;
        }

        void Print(string line)
        {
            lock (transcript)
            {
                transcript.Append(line).Append('\n');
                output?.WriteLine(line);
            }
        }

        void PrintScreen(string text)
        {
            printed = text;
            Print(text);
        }

        /// <summary>Prints the screen whenever it changed and then stayed the same for 250 ms.</summary>
        void PrintScreens()
        {
            string candidate = null;
            var since = DateTime.UtcNow;
            while (!stopping)
            {
                Thread.Sleep(50);
                string text = null;
                if (!os.Ui.Run(() => text = StandIn.Screen.Render(os).Text, 1000) || stopping) continue;
                if (text != candidate) { candidate = text; since = DateTime.UtcNow; }
                else if (text != printed && DateTime.UtcNow - since >= TimeSpan.FromMilliseconds(250)) PrintScreen(text);
            }
        }

        /// <summary>One command line, on the UI thread.</summary>
        void Handle(string raw)
        {
            string line = raw.Trim();
            var screen = StandIn.Screen.Render(os);
            if (line == "quit") { QuitRequested = true; return; }
            if (line.Length == 0 && (os.ShownDialog?.IsPrompt != true || !os.Foreground))
            {
                PrintScreen(screen.Text);
                return;
            }
            if (os.ShownDialog is Dialog dialog && os.Foreground)
            {
                if (!os.Answer(dialog, dialog.IsPrompt ? raw.TrimEnd('\r', '\n') : line)) Print("(answer with a button's number or text)");
                return;
            }
            var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string command = parts[0].ToLowerInvariant(), argument = parts.Length > 1 ? parts[1] : null;
            if (argument == "\"\"") argument = ""; // N "" clears entry N
            var reader = os.Adapter.Readers.FirstOrDefault(r => r.Status == ConnectionStatus.Connected) ?? os.Adapter.Readers.FirstOrDefault();
            switch (command)
            {
                case "home": os.Home(); return;
                case "open": os.Open(); return;
                case "stop": if (!os.TapNotificationAction()) Print("(no notification action)"); return;
                case "finger" when argument != null && reader != null:
                    (fingerReader = reader).PutFinger(argument);
                    Print($"(finger {argument} on the sensor of {reader.Name})");
                    return;
                case "lift" when (fingerReader ?? reader) != null:
                    (fingerReader ?? reader).LiftFinger();
                    Print("(finger lifted)");
                    return;
                case "away":
                case "near":
                    foreach (var r in os.Adapter.Readers) r.InRange = command == "near";
                    Print(command == "near" ? "(readers in range)" : "(readers out of range)");
                    return;
            }
            if (!os.Foreground)
            {
                Print("(the app is in the background; type open)");
                return;
            }
            var page = os.Forms.Chain().LastOrDefault();
            switch (command)
            {
                case "back": os.Forms.Back(); return;
                case "pull":
                    var list = Find<Xamarin.Forms.ListView>(page);
                    var refresh = Find<Xamarin.Forms.RefreshView>(page);
                    if (list != null && list.IsPullToRefreshEnabled) list.BeginRefresh();
                    // As the platform's pull gesture does: the page's binding of IsRefreshing stays.
                    else if (refresh != null) ((Xamarin.Forms.IElementController)refresh).SetValueFromRenderer(Xamarin.Forms.RefreshView.IsRefreshingProperty, true);
                    else Print("(nothing to refresh)");
                    return;
                case "end":
                    var items = Find<Xamarin.Forms.ItemsView>(page);
                    if (items != null) items.SendRemainingItemsThresholdReached();
                    else Print("(nothing to scroll)");
                    return;
                case "long" when int.TryParse(argument, out int n) && n >= 1 && n <= screen.Controls.Count:
                    if (screen.Controls[n - 1].LongPress is Action longPress) longPress();
                    else Print($"(control {n} takes no long press)");
                    return;
            }
            if (int.TryParse(command, out int number) && number >= 1 && number <= screen.Controls.Count)
            {
                var control = screen.Controls[number - 1];
                if (argument == null && control.Tap != null) control.Tap();
                else if (argument != null && control.Type != null) control.Type(argument);
                else Print(control.Type != null ? $"(type: {number} TEXT)" : $"(control {number} does not take that)");
                return;
            }
            Print(Help);
        }

        static T Find<T>(Xamarin.Forms.Element root) where T : Xamarin.Forms.Element
        {
            if (root == null || root is Xamarin.Forms.VisualElement v && !v.IsVisible) return null;
            if (root is T found) return found;
            foreach (var child in StandIn.Screen.Children(root))
                if (Find<T>(child) is T t) return t;
            return null;
        }

        /// <summary>Switches the phone off: stops the service and the UI thread and resets the statics the app
        /// and Xamarin.Forms keep, so that the next phone in this process starts clean.</summary>
        public void Dispose()
        {
            if (stopping) return;
            stopping = true;
            printer.Join(3000);
            os.Shutdown();
            os.Forms.Shutdown();
            AndroidX.AppCompat.App.AppCompatDelegate.DefaultNightMode = -1;
        }
    }
}
