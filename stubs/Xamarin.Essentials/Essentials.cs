// Part of the Android stand-in host (a stand-in for the phone, not the real platform): the
// Xamarin.Essentials assembly the platform supplies at run time, with the members the app calls
// and the real API's names, nesting and enum values. Permissions use the stand-in OS's grant
// table and permission prompts.
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.StandIn;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// Both arguments are ignored here, while Essentials keeps the activity for later calls
        /// that need it.
        /// </summary>
        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle) { }
    }

    public static class MainThread
    {
        public static bool IsMainThread => StandInOS.Current.Ui.IsCurrent;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread) action();
            else StandInOS.Current.Ui.Post(action);
        }
    }

    public static class DeviceInfo
    {
        public static string Name => StandInOS.DeviceName;
    }

    public enum PermissionStatus { Unknown = 0, Denied = 1, Disabled = 2, Granted = 3, Restricted = 4 }

    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().RequestAsync();

        public abstract class BasePermission
        {
            public BasePermission() { }
            public abstract Task<PermissionStatus> CheckStatusAsync();
            public abstract Task<PermissionStatus> RequestAsync();
            public abstract void EnsureDeclared();
            public abstract bool ShouldShowRationale();
        }

        public class BasePlatformPermission : BasePermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => Array.Empty<(string, bool)>();

            public override Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(
                RequiredPermissions.All(p => StandInOS.Current.CheckPermission(p.androidPermission) == Android.Content.PM.Permission.Granted)
                    ? PermissionStatus.Granted : PermissionStatus.Denied);

            public override async Task<PermissionStatus> RequestAsync()
            {
                foreach (var p in RequiredPermissions)
                    if (await StandInOS.Current.AskPermission(p.androidPermission) != Android.Content.PM.Permission.Granted)
                        return PermissionStatus.Denied;
                return PermissionStatus.Granted;
            }

            /// <summary>
            /// This stub never checks anything, while Essentials throws a PermissionException when
            /// a required permission is missing from the manifest.
            /// </summary>
            public override void EnsureDeclared() { }
            /// <summary>
            /// Always false here, while Essentials asks the activity whether a rationale should be
            /// shown.
            /// </summary>
            public override bool ShouldShowRationale() => false;
        }

        public class LocationWhenInUse : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new[] { (Android.Manifest.Permission.AccessFineLocation, true) };
        }

        public class LocationAlways : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new[] { (Android.Manifest.Permission.AccessBackgroundLocation, true) };
        }
    }
}
