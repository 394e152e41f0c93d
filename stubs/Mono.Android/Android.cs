// Part of the Android stand-in host (a stand-in for the phone, not the real platform): the
// Mono.Android and Java members the Android head calls. The behaviour behind them is the
// stand-in OS in StandInOS.cs.
using System;
using System.Collections.Generic;
using System.IO;
using Android.StandIn;

namespace Java.Lang
{
    public class Object { }

    public sealed class Class : Object
    {
        Class(global::System.Type type) => Type = type;
        internal global::System.Type Type { get; }
        public static Class FromType(global::System.Type type) => new Class(type);
    }

    /// <summary>A Java method this API level does not have.</summary>
    public sealed class NoSuchMethodError : Exception
    {
        public NoSuchMethodError(string message) : base(message) { }
    }

    public static class Thread
    {
        public static void Sleep(long millis) => global::System.Threading.Thread.Sleep((int)millis);
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessBackgroundLocation = "android.permission.ACCESS_BACKGROUND_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        // Resource ids are constants on this stand-in; nothing to update.
        public static void UpdateIdValues() { }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public interface IBinder { }

    public enum BuildVersionCodes { O = 26, Tiramisu = 33, UpsideDownCake = 34 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)StandInOS.Current.Options.Api;
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        internal Uri(string path) => Path = path;
        public string Path { get; }
        public override string ToString() => "file://" + Path;
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb) => Argb32 = argb;
        internal int Argb32 { get; }
        public static Color Transparent => new Color(0);
        public static Color Argb(int alpha, int red, int green, int blue) => new Color(alpha << 24 | red << 16 | green << 8 | blue);
    }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 0x80 }

    public class Window : Java.Lang.Object
    {
        internal WindowManagerFlags Flags;
        internal Android.Graphics.Color StatusBarColor;
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void SetStatusBarColor(Android.Graphics.Color color) => StatusBarColor = color;
    }
}

namespace Android.Provider
{
    public class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android.Bluetooth
{
    public class BluetoothManager : Java.Lang.Object
    {
        internal BluetoothManager() { }
        public BluetoothAdapter Adapter { get; } = new BluetoothAdapter();
    }

    public class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
        internal BluetoothAdapter() { }
        public bool IsEnabled => StandInOS.Current.BluetoothOn;
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        internal LocationManager() { }
        /// <summary>
        /// Only "gps" can report enabled in this stub; Android also answers for other providers
        /// such as "network".
        /// </summary>
        public bool IsProviderEnabled(string provider) => provider == GpsProvider && StandInOS.Current.GpsOn;
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    public enum ScreenOrientation { Portrait = 1 }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800 }

    [Flags]
    public enum ForegroundService { TypeConnectedDevice = 0x10 }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000 }

    public abstract class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";
        public const string LocationService = "location";
        public const string NotificationService = "notification";

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public Java.Lang.Object GetSystemService(string name) => name switch
        {
            BluetoothService => new Android.Bluetooth.BluetoothManager(),
            LocationService => new Android.Locations.LocationManager(),
            NotificationService => new Android.App.NotificationManager(),
            _ => null,
        };

        public Android.Content.PM.Permission CheckSelfPermission(string permission) => StandInOS.Current.CheckPermission(permission);
        public void StartActivity(Intent intent) => StandInOS.Current.StartActivity(intent);
        public void StartForegroundService(Intent intent) => StandInOS.Current.StartService(intent);
        public bool StopService(Intent intent) => StandInOS.Current.StopService(intent);
    }

    public class ContextWrapper : Context { }

    public class ContentResolver : Java.Lang.Object
    {
        internal ContentResolver() { }
        /// <summary>
        /// Opens the Uri's path as a local file. Android instead resolves content URIs through
        /// their provider.
        /// </summary>
        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(uri.Path);
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionSend = "android.intent.action.SEND";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ExtraStream = "android.intent.extra.STREAM";

        internal readonly Dictionary<string, Java.Lang.Object> Extras = new Dictionary<string, Java.Lang.Object>();
        internal global::System.Type Component;
        internal ActivityFlags Flags;

        public Intent() { }
        public Intent(string action) => Action = action;
        public Intent(Context context, global::System.Type type) => Component = type;

        public string Action { get; set; }
        public string Type { get; set; }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Java.Lang.Object GetParcelableExtra(string name, Java.Lang.Class clazz) =>
            Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.Tiramisu ? throw new Java.Lang.NoSuchMethodError("getParcelableExtra(String, Class) needs API 33")
            : Extras.TryGetValue(name, out var value) && clazz.Type.IsInstanceOfType(value) ? value : null;
        public Java.Lang.Object GetParcelableExtra(string name) => Extras.TryGetValue(name, out var value) ? value : null;
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.Content.PM;
    using Android.OS;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataMimeType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public ForegroundService ForegroundServiceType { get; set; }
    }

    public class Application : ContextWrapper
    {
        public static Context Context => StandInOS.Current.AppContext;
    }

    public class Activity : ContextWrapper
    {
        public Intent Intent { get; set; }
        public Android.Views.Window Window { get; } = new Android.Views.Window();
        public ScreenOrientation RequestedOrientation { get; set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults) { }

        public void RequestPermissions(string[] permissions, int requestCode) => StandInOS.Current.RequestPermissions(this, permissions, requestCode);

        // The OS drives the lifecycle through these.
        internal void PerformCreate(Bundle state) => OnCreate(state);
        internal void PerformResume() => OnResume();
        internal void PerformPause() => OnPause();
    }

    public enum StartCommandResult { StickyCompatibility = 0, Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public abstract class Service : ContextWrapper
    {
        public abstract IBinder OnBind(Intent intent);
        public virtual StartCommandResult OnStartCommand(Intent intent, [Android.Runtime.GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual void OnCreate() { }
        public virtual void OnDestroy() { }
        /// <summary>
        /// The id and type are ignored here. On Android the id identifies the notification, and
        /// from API 34 the type is checked against the manifest.
        /// </summary>
        public void StartForeground(int id, Notification notification) => StandInOS.Current.ShowNotification(this, notification);
        public void StartForeground(int id, Notification notification, ForegroundService foregroundServiceType) => StandInOS.Current.ShowNotification(this, notification);
    }

    public enum NotificationImportance { Low = 2 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal NotificationManager() { }
        /// <summary>
        /// Channels are not recorded in this stub. Android registers them and, from API 26, does
        /// not show notifications posted to a channel that does not exist.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) { }
    }

    public class Notification : Java.Lang.Object
    {
        internal string Title, Text, ActionTitle;
        internal PendingIntent Action;
    }

    [Flags]
    public enum PendingIntentFlags { Immutable = 0x04000000 }

    public class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent intent) => Intent = intent;
        internal Intent Intent { get; }
        /// <summary>
        /// The request code and flags are ignored here. Android 12 and later throws when neither a
        /// mutable nor an immutable flag is given.
        /// </summary>
        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent);
    }
}
