using System;
using System.IO;
using System.Linq;
using Android.App;
using BioIntercom.Droid;
using ReaderStandIn;
using Xunit;

namespace BioIntercom.Tests
{
    /// <summary>
    /// The app started from MainActivity on the stand-in phone with the reader stand-in nearby,
    /// driven through the same command lines a user types.
    /// </summary>
    sealed class Session : IDisposable
    {
        public readonly StandInPhone Phone;
        readonly string dir;

        public readonly Radio Radio;

        public Session(string readersJson = null, bool allow = true, Action<StandInOptions> configure = null)
        {
            dir = Directory.CreateTempSubdirectory("biointercom-test").FullName;
            var options = new StandInOptions { DataDir = dir };
            if (readersJson != null)
            {
                options.Readers = Path.Combine(dir, "readers.json");
                File.WriteAllText(options.Readers, readersJson);
            }
            configure?.Invoke(options);
            Phone = StandInPhone.Start(options, typeof(MainActivity).Assembly);
            Radio = Radio.Install();
            if (allow)
            {
                Answer("Allow", "Allow", "Allow");
                Expect("Background location");
                Answer("Deny");
            }
        }

        public Reader Reader => Phone.Adapter.Readers[0];

        public string Screen => Phone.Screen();

        public Xamarin.Forms.Application App => Xamarin.Forms.Application.Current;

        public void Expect(string text, double seconds = 10) => Assert.True(Phone.WaitFor(text, seconds), "expected \"" + text + "\" on\n" + Phone.Screen());

        /// <summary>Taps the control whose printed text is text, else the first that contains it.</summary>
        public void Tap(string text) => Phone.Input(Control(text).ToString());

        public int Control(string text)
        {
            var controls = System.Text.RegularExpressions.Regex.Matches(Phone.Screen(), @"\[(\d+): ([^\]\n]*)\]");
            var match = controls.FirstOrDefault(m => m.Groups[2].Value.Trim() == text) ?? controls.FirstOrDefault(m => m.Groups[2].Value.Contains(text));
            Assert.True(match != null, "no control \"" + text + "\" on\n" + Phone.Screen());
            return int.Parse(match.Groups[1].Value);
        }

        public void Answer(params string[] lines)
        {
            foreach (var line in lines)
            {
                Assert.True(Phone.Answer(line), "no dialog for \"" + line + "\" on\n" + Phone.Screen());
            }
        }

        /// <summary>Types text into the entry (or sets the slider) whose printed text contains field.</summary>
        public void Type(string field, string text) => Phone.Input(Control(field) + " " + text);

        public void Input(int control, string text = null) => Phone.Input(text == null ? control.ToString() : control + " " + text);

        public void Connect(string reader = null)
        {
            reader = reader ?? Reader.Name;
            Expect(reader);
            // The list may still be filling up: tap once it stays the same.
            string before;
            do
            {
                before = Screen;
                System.Threading.Thread.Sleep(300);
            }
            while (Screen != before);
            Tap(reader);
            Expect("Connected to " + reader);
        }

        public void SignIn(string reader = null)
        {
            Connect(reader);
            Tap("Configure reader");
            Expect("== MainMenuPage");
            Assert.True(WaitUntil(() => !Screen.Contains("(busy)")), Screen);
        }

        /// <summary>From the main menu: adds a user through the add-user page with a finger on the sensor.</summary>
        public void AddUser(string name, string finger, bool master = false)
        {
            if (!Screen.Contains("== UserPage"))
            {
                Tap("Users");
                Expect("== UserPage");
            }
            Tap("AddIcon");
            Expect("== AddUserPage");
            Type("Name", name);
            if (master)
            {
                Tap("off");
            }
            Reader.PutFinger(finger);
            Tap("Add");
            Expect("== UserPage");
            Reader.LiftFinger();
        }

        /// <summary>From the user list: opens the user's details once they are loaded.</summary>
        public void OpenUser(string name)
        {
            Expect(": " + name + "]");
            Tap(name);
            Expect("Status: ");
        }

        /// <summary>From the main menu: logs out and connects again, back on the connected page.</summary>
        public void Reconnect()
        {
            Tap("Logout");
            Answer("OK");
            Connect();
        }

        public static bool WaitUntil(Func<bool> condition, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            var crashes = Phone.Crashes;
            Phone.Dispose();
            Directory.Delete(dir, true);
            Assert.Empty(crashes);
        }
    }
}
