// Part of the Android stand-in host (a stand-in for the phone, not the real platform): the
// AndroidX members and the Xamarin.Forms Android platform entry points (Forms.Init,
// FormsAppCompatActivity) the Android head calls.
using Android.StandIn;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity { }

    public static class AppCompatDelegate
    {
        public const int ModeNightNo = 1;
        public static int DefaultNightMode { get; set; } = -1;
    }
}

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public const int PriorityHigh = 1;

        public class Builder : Java.Lang.Object
        {
            readonly Android.App.Notification n = new Android.App.Notification();

            /// <summary>
            /// The channel id is ignored, and the icon, priority, ongoing, channel and auto-cancel
            /// setters below keep nothing. AddAction keeps only the last action, whereas Android
            /// keeps every added action.
            /// </summary>
            public Builder(Android.Content.Context context, string channelId) { }

            public Builder SetContentTitle(string title) { n.Title = title; return this; }
            public Builder SetContentText(string text) { n.Text = text; return this; }
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetPriority(int priority) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetChannelId(string channelId) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder AddAction(int icon, string title, Android.App.PendingIntent intent) { n.ActionTitle = title; n.Action = intent; return this; }
            public Android.App.Notification Build() => n;
        }
    }
}

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Android.Content.Context activity, Android.OS.Bundle bundle) => StandInOS.Current.Forms.Init();
    }
}

namespace Xamarin.Forms.Platform.Android
{
    using Xamarin.Forms;

    public class FormsAppCompatActivity : global::AndroidX.AppCompat.App.AppCompatActivity
    {
        Application application;
        bool sleeping;

        protected override void OnCreate(global::Android.OS.Bundle savedInstanceState) => base.OnCreate(savedInstanceState);

        // Back in the foreground: the Forms app resumes first, then the activity's own code runs.
        protected override void OnResume()
        {
            base.OnResume();
            if (application != null && sleeping)
            {
                sleeping = false;
                application.SendResume();
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            if (application != null && !sleeping)
            {
                sleeping = true;
                application.SendSleep();
            }
        }

        protected void LoadApplication(Application application)
        {
            this.application = application;
            Application.SetCurrentApplication(application);
            StandInOS.Current.Forms.Load(application);
            application.SendStart();
        }
    }
}
