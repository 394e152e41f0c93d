/*
 * Drives the app through a Session against simulated readers and judges each reader job by three
 * things: the reader's own log, what the app stores in its Properties, and the text on the phone's
 * screen. Most tests sign in or connect, act through the Session helpers, then reconnect or pull
 * to refresh so the app reads fresh state. Radio.Corrupt sees every frame and can count it,
 * replace it or damage it, chosen by its first byte. Radio.LoseReply drops chosen replies.
 * Session.WaitUntil polls for a condition, and Thread.Sleep is used where a test must show that
 * nothing happens.
 */
using System;
using System.Linq;
using System.Threading;
using BioIntercom.Pages;
using BioIntercom.Services;
using Plugin.BluetoothLE;
using Xunit;

namespace BioIntercom.Tests
{
    /// <summary>J4 to J16 and J18: the jobs on a connected reader.</summary>
    public class AdminTests
    {
        /// <summary>
        /// Going by the asserts below, Type 0 is an opening, Type 1 a denial, and higher types,
        /// such as enrolments, are entries the log page hides. Relays is a mask, so 1 is relay 1, 2
        /// is relay 2 and 3 is both.
        /// </summary>
        static ReaderStandIn.LogRecord Opened(Session s) => s.Reader.Log.Last();

        /// <summary>From the main menu: adds Anna and gives her the phone key of this phone.</summary>
        static void AddAnnaWithPhoneKey(Session s)
        {
            // Callers then find the key in App.Properties under the reader's Uuid as a string,
            // which is what the key tests read and change.
            s.AddUser("Anna", "anna");
            s.OpenUser("Anna");
            s.Tap("Add phone");
            s.Expect("Pixel 7 (stand-in)");
            s.Answer("!1");
            s.Expect("Status: active");
        }

        [Fact]
        public void TheStoredPhoneKeyOpensTheDoorAndAWrongKeyDoesNot()
        {
            using var s = new Session();
            s.Connect();
            // Before any key is stored, opening by phone only gives the "No phone key" notice.
            s.Tap("Open by phone");
            s.Expect("No phone key");
            s.Answer("OK");
            s.Tap("Configure reader");
            // No master finger is enrolled yet, so Configure reader leads straight to the main
            // menu.
            s.Expect("== MainMenuPage");
            AddAnnaWithPhoneKey(s);
            s.Phone.Input("back");
            s.Phone.Input("back");
            s.Expect("== MainMenuPage");
            // The key is used on a fresh link. The first opening must be Type 0 with Relays 3,
            // which is both relays.
            s.Reconnect();

            s.Tap("Open by phone");
            Assert.True(Session.WaitUntil(() => Opened(s).Type == 0 && Opened(s).Relays == 3));
            int entries = s.Reader.Log.Count;
            // The cast returns the array held in Properties itself, so flipping byte 10 changes
            // the key the app sends next.
            var key = (byte[])s.App.Properties[s.Reader.Uuid.ToString()];
            key[10] ^= 0xFF;
            s.Tap("Open by phone");
            // Waiting for exactly one new entry keeps the following assert from reading the
            // earlier successful opening.
            Assert.True(Session.WaitUntil(() => s.Reader.Log.Count == entries + 1));
            Assert.Equal(1, Opened(s).Type);
        }

        [Fact]
        public void ACodeOfAnUnblockedUserOpensAndOtherCodesAreDenied()
        {
            using var s = new Session();
            s.SignIn();
            s.AddUser("Anna", "anna");
            s.OpenUser("Anna");
            // The field showing six dashes is the code field, and 4711 becomes Anna's door code.
            s.Type("––––––", "4711");
            s.Tap("Save");
            s.Expect("== UserPage");
            s.Phone.Input("back");
            s.Reconnect();

            s.Tap("Open by code");
            s.Answer("4711");
            Assert.True(Session.WaitUntil(() => Opened(s).Type == 0));
            s.Tap("Open by code");
            s.Answer("1234");
            Assert.True(Session.WaitUntil(() => Opened(s).Type == 1));
            // Both "!2" and an empty answer must not reach the reader. After 500 ms the log count
            // must still equal the count taken here.
            int entries = s.Reader.Log.Count;
            s.Tap("Open by code");
            s.Answer("!2");
            s.Tap("Open by code");
            s.Answer("");
            Thread.Sleep(500);
            Assert.Equal(entries, s.Reader.Log.Count);
        }

        [Fact]
        public void SignInWaitsForAMasterFingerAndLoadsTheDeviceInfo()
        {
            using var s = new Session();
            s.SignIn();
            s.AddUser("Boss", "boss", master: true);
            s.Phone.Input("back");
            s.Reconnect();
            s.Tap("Configure reader");
            s.Expect("== MasterFingerPage");
            s.Phone.Input("back");
            s.Expect("Configure reader");
            // The one-second pause lets the page's last poll finish. From then on, every frame
            // starting with 0x48 is counted, and none may appear for 1.5 s after the page was
            // left.
            Thread.Sleep(1000);
            int polls = 0;
            s.Radio.Corrupt = frame => { polls += frame[0] == 0x48 ? 1 : 0; return frame; };
            Thread.Sleep(1500);
            Assert.Equal(0, polls);
            s.Tap("Configure reader");
            s.Expect("== MasterFingerPage");
            // With no finger on the sensor, the page must still be open 1.5 s later. Only the
            // master finger "boss" moves on to the main menu.
            Thread.Sleep(1500);
            Assert.Contains("== MasterFingerPage", s.Screen);
            s.Reader.PutFinger("boss");
            s.Expect("== MainMenuPage");
            var bluetooth = ((App)s.App).Bluetooth;
            // The CRC is compared as "0x" plus eight lowercase hex digits, so a checksum of 0x1A2B
            // would have to show as "0x00001a2b".
            Assert.True(Session.WaitUntil(() => bluetooth.CRC == "0x" + s.Reader.FirmwareCrc.ToString("x8")));
            Assert.True(bluetooth.isBioKey7020);
            Assert.True(bluetooth.supportsCoreFunctions);
        }

        [Fact]
        public void TheMainMenuOpensItsPagesAndLogsOut()
        {
            using var s = new Session();
            s.SignIn();
            // Each entry must open its page and return to the main menu on back. That checks all
            // four menu routes in one test.
            foreach (var (entry, page) in new[] { ("Users", "UserPage"), ("Log", "ProtocolPage"), ("Relays", "RelayTimePage"), ("Settings", "SettingsPage") })
            {
                s.Tap(entry);
                s.Expect("== " + page);
                s.Phone.Input("back");
                s.Expect("== MainMenuPage");
            }
            s.Tap("Logout");
            s.Expect("You were logged out from the reader.");
            Assert.Contains("== SelectDevicePage", s.Screen);
            // Logging out must also end the radio link, not just change the page.
            Assert.True(Session.WaitUntil(() => s.Reader.Status == ConnectionStatus.Disconnected));
            s.Answer("OK");

            s.SignIn();
            s.Phone.Input("back");
            s.Expect("Do you want to log out from the reader?");
            // Back on the main menu asks before logging out. Answering "JA" must return to the
            // device list.
            s.Answer("JA");
            s.Expect("== SelectDevicePage");
        }

        [Fact]
        public void TheUserListShowsNamedUsersOnceWithoutMasterFingers()
        {
            using var s = new Session();
            s.SignIn();
            s.AddUser("Boss", "boss", master: true);
            s.AddUser("Anna", "anna");
            // A name write that does not arrive leaves the next user unnamed.
            s.Radio.Corrupt = frame => frame[0] == 0xC9 && frame[3] == 1 ? new byte[] { 0xC9, 0, 0 } : frame;
            s.AddUser("Carl", "carl");
            s.Expect("Benutzer");
            string screen = s.Screen;
            // Screen text lists controls as "[index: text]". Boss is a master finger and Carl's
            // name never arrived, so only Anna may appear.
            Assert.Contains("[3: Anna]", screen);
            Assert.DoesNotContain("Boss", screen);
            Assert.DoesNotContain("Carl", screen);
        }

        [Fact]
        public void AFailedUserListIsRetriedOnceAfterTwoAndAHalfSeconds()
        {
            using var s = new Session();
            s.SignIn();
            s.AddUser("Anna", "anna");
            s.Phone.Input("back");
            int lost = 0;
            // The counter lets through every 0x45 reply after the first. For example, lost++ < 1
            // is true only while lost is 0, so exactly one reply is dropped.
            s.Radio.LoseReply = frame => frame[0] == 0x45 && lost++ < 1;
            s.Tap("Users");
            // At 4 s the list must still be empty, because only the first try has failed. Anna
            // must then appear in the following wait, once the single retry has run.
            Thread.Sleep(4000);
            Assert.DoesNotContain("Anna", s.Screen);
            s.Expect("Anna", 5);

            s.Phone.Input("back");
            lost = 0;
            // Two lost replies use up the first try and the one retry. After both, 3.5 s more must
            // still show no Anna, which proves there is no third try.
            s.Radio.LoseReply = frame => frame[0] == 0x45 && lost++ < 2;
            s.Tap("Users");
            Assert.True(Session.WaitUntil(() => lost == 2, 12));
            Thread.Sleep(3500);
            Assert.DoesNotContain("Anna", s.Screen);
        }

        [Fact]
        public void AddingAUserEnrollsTheFingerWithTheChosenRelays()
        {
            // The default 7020 reader and another model, each with the finger placed after Add, and
            // the enrol requests each sends for a finger already on the sensor.
            foreach (var (readers, steps) in new[] { (null, 9), ("[{\"name\": \"Side door\", \"info\": \"Model 4020 v11.5\"}]", 8) })
            {
                using var s = new Session(readers);
                s.SignIn();
                s.Tap("Users");
                s.Tap("AddIcon");
                s.Expect("== AddUserPage");
                s.Type("Name", "Anna");
                // Tapping "on" turns relay 1 off, so Anna's finger must open with Relays 2, relay
                // 2 alone.
                s.Tap("on");
                bool asked = false;
                s.Radio.Corrupt = frame => { asked |= frame[0] == 0x20; return frame; };
                s.Tap("Add");
                Assert.True(Session.WaitUntil(() => asked));
                s.Reader.PutFinger("anna");
                s.Expect("[3: Anna]");
                s.Reader.LiftFinger();
                s.Reader.PutFinger("anna");
                Assert.Equal(0, Opened(s).Type);
                Assert.Equal(2, Opened(s).Relays);

                // A page left when the link is lost takes no part in the next enrolment.
                s.Reader.LiftFinger();
                s.Tap("AddIcon");
                s.Type("Name", "Ben");
                asked = false;
                s.Tap("Add");
                Assert.True(Session.WaitUntil(() => asked));
                // "away" breaks the link while Ben's finger scan is pending. The phone then comes
                // back, refreshes and signs in again.
                s.Phone.Input("away");
                s.Expect("The connection to the reader was lost.");
                s.Answer("OK");
                s.Phone.Input("near");
                s.Phone.Input("pull");
                s.SignIn();
                int enrolls = 0;
                s.Radio.Corrupt = frame => { enrolls += frame[0] == 0x20 ? 1 : 0; return frame; };
                s.AddUser("Carl", "carl");
                s.Expect("[4: Carl]");
                Thread.Sleep(500);
                // Carl's enrolment must send exactly the number of 0x20 requests given for this
                // reader model: 9 on the default 7020 and 8 on the 4020. A request still sent by
                // Ben's abandoned page would raise the count.
                Assert.Equal(steps, enrolls);
                s.Reader.PutFinger("carl");
                Assert.Equal(0, Opened(s).Type);
                // Carl was added without touching the relay switches, so he opens with both
                // relays, mask 3.
                Assert.Equal(3, Opened(s).Relays);
            }
        }

        [Fact]
        public void AddUserRefusesAnEmptyNameOrNoRelayAndCancelEnrollsNothing()
        {
            using var s = new Session();
            s.SignIn();
            s.Tap("Users");
            s.Tap("AddIcon");
            s.Expect("== AddUserPage");
            s.Tap("Add");
            s.Expect("Please enter a name.");
            s.Answer("OK");
            Assert.Contains("== AddUserPage", s.Screen);

            s.Tap("on");
            // The second "on" tap hits the only relay still on, which must be refused. Splitting
            // the screen at "[" must then leave exactly one control ending in ": on]".
            s.Tap("on");
            s.Expect("At least one relay must stay on.");
            s.Answer("OK");
            Assert.Equal(1, s.Screen.Split("[").Count(control => control.Contains(": on]")));

            s.Type("Name", "Ben");
            s.Tap("Add");
            s.Expect("== FingerScanPage");
            s.Tap("Cancel");
            s.Expect("The fingerprint scan was cancelled.");
            s.Answer("OK");
            s.Expect("== AddUserPage");
            s.Reader.PutFinger("ben");
            Thread.Sleep(300);
            // After Cancel, a finger on the sensor must not create any enrolment entry (Type 2).
            Assert.DoesNotContain(s.Reader.Log, entry => entry.Type == 2);
        }

        [Fact]
        public void AFullReaderHasNoFreeSlot()
        {
            using var s = new Session();
            s.SignIn();
            // Fifteen users fill the reader, which reports Total: 15 on the settings page. A
            // sixteenth must be turned away before any scan starts.
            for (int i = 0; i < 15; i++)
            {
                s.AddUser("User" + i, "finger" + i);
                s.Phone.Input("back");
                s.Expect("== MainMenuPage");
            }
            s.Tap("Users");
            s.Tap("AddIcon");
            s.Type("Name", "Ben");
            s.Tap("Add");
            s.Expect("The reader has no free fingerprint slot.");
        }

        [Fact]
        public void AddingAFingerGivesTheUserASecondFingerListedOnce()
        {
            using var s = new Session("[{\"name\": \"Side door\", \"info\": \"Model 4020 v11.5\"}]");
            s.SignIn();
            s.AddUser("Anna", "thumb");
            s.OpenUser("Anna");
            // The new finger "index" is already on the sensor when AddIcon on Anna's page adds a
            // finger to her.
            s.Reader.PutFinger("index");
            s.Tap("AddIcon");
            s.Expect("== UserPage");
            s.Reader.LiftFinger();
            s.Expect("[3: Anna]");
            // The second finger must not create a second list entry. Only control 3 holds Anna,
            // and there is no control 4.
            Assert.DoesNotContain("[4:", s.Screen);
            s.Reader.PutFinger("index");
            var index = Opened(s);
            s.Reader.PutFinger("thumb");
            Assert.Equal(0, index.Type);
            // Both fingers must open under the same UserId, showing they belong to one user.
            Assert.Equal(index.UserId, Opened(s).UserId);
        }

        [Fact]
        public void UserDetailsSaveOnlyWhatChangedAndDeleteRemovesTheUser()
        {
            using var s = new Session();
            s.SignIn();
            s.AddUser("Jürgen", "anna");
            s.OpenUser("Jürgen");
            // The old name contains a non-ASCII letter, and so does the new one. Controls 13 and
            // 14 are toggled from their initial state.
            s.Type("Jürgen", "Müller");
            s.Type("––––––", "123");
            s.Input(13);
            s.Input(14);
            s.Tap("Save");
            s.Expect("== UserPage");
            Thread.Sleep(500);
            s.Phone.Input("pull");
            s.Expect("[3: Müller]");
            s.OpenUser("Müller");
            string screen = s.Screen;
            // The three-digit code 123 does not show up in the code field afterwards, while the
            // four-digit 4321 later does.
            Assert.Contains("[8: |––––––]", screen);
            Assert.Contains("[12: on]", screen);
            Assert.Contains("[13: off]", screen);
            Assert.Contains("[14: on]", screen);
            s.Reader.PutFinger("anna");
            // With control 14 on, Anna's finger is denied. Toggling it back at 571 lets the same
            // finger open again.
            Assert.Equal(1, Opened(s).Type);

            s.Input(14);
            s.Type("––––––", "4321");
            // An empty name typed as two quote characters makes the list show the placeholder
            // "Name".
            s.Type("Müller", "\"\"");
            s.Tap("Save");
            s.Expect("== UserPage");
            Thread.Sleep(500);
            s.Phone.Input("pull");
            s.Expect("[3: Name]");
            s.OpenUser("Name");
            Assert.Contains("[8: 4321|––––––]", s.Screen);
            s.Reader.PutFinger("anna");
            Assert.Equal(0, Opened(s).Type);
            // Control 13 is off, so the opening uses relay 1 alone, mask 1.
            Assert.Equal(1, Opened(s).Relays);

            // A relay read that fails shows both relays on, and saving the name keeps the reader's.
            s.Phone.Input("back");
            s.Radio.Corrupt = frame => frame[0] == 0xC8 && frame[3] == 2 ? new byte[] { 0xC8, 0, 0 } : frame;
            s.OpenUser("Name");
            s.Radio.Corrupt = frame => frame;
            s.Type("Name", "Ida");
            s.Tap("Save");
            s.Expect("== UserPage");
            Thread.Sleep(500);
            s.Reader.PutFinger("anna");
            // The failed relay read showed both relays on, yet saving only the name must leave the
            // reader's relay mask at 1.
            Assert.Equal(1, Opened(s).Relays);
            s.Phone.Input("pull");
            s.OpenUser("Ida");

            // Control 12 is the only relay still on, so switching it off must be refused.
            s.Input(12);
            s.Expect("At least one relay must stay on.");
            s.Answer("OK");
            Assert.Contains("[12: on]", s.Screen);
            s.Tap("Delete");
            s.Expect("== UserPage");
            Assert.True(Session.WaitUntil(() => !s.Screen.Contains("[3:")), s.Screen);
        }

        [Fact]
        public void APhoneKeyIsAddedRenamedAndRemoved()
        {
            using var s = new Session();
            s.SignIn();
            AddAnnaWithPhoneKey(s);
            Assert.Contains("Pixel 7 (stand-in)", s.Screen);
            // The stored phone key is 20 bytes long.
            Assert.Equal(20, ((byte[])s.App.Properties[s.Reader.Uuid.ToString()]).Length);

            s.Tap("Change phone name");
            s.Answer("Hall phone");
            s.Expect("Hall phone");
            s.Tap("Remove phone");
            s.Expect("Status: inactive");
            // Removing the phone must also delete the stored key from Properties.
            Assert.False(s.App.Properties.ContainsKey(s.Reader.Uuid.ToString()));
        }

        [Fact]
        public void AReaderWithoutCoreFunctionsHidesThePhoneControls()
        {
            // A reader at revision 10.2 lacks the core functions, so the user page must show a
            // notice in place of the phone controls.
            using var s = new Session("[{\"name\": \"Old door\", \"revision\": \"10.2\"}]");
            s.SignIn();
            s.AddUser("Anna", "anna");
            s.Tap("Anna");
            s.Expect("This reader does not support unlocking by phone.");
            Assert.DoesNotContain("Add phone", s.Screen);
        }

        [Fact]
        public void TheLogShowsOpenedAndDeniedEntriesAndHidesTheRest()
        {
            using var s = new Session();
            s.SignIn();
            s.AddUser("Anna", "anna");
            s.Phone.Input("back");
            s.Reader.PutFinger("anna");
            s.Reader.PutFinger("bob");
            s.Tap("Log");
            s.Expect("Denied");
            // Rows start with "- " and are listed newest first. Bob's denial therefore comes
            // first, dated today in dd/MM/yy form, and Anna's opening with both relays comes
            // second.
            var rows = s.Screen.Split('\n').Where(line => line.StartsWith("- ")).ToList();
            string today = DateTime.Now.ToString("dd/MM/yy");
            Assert.Equal(3, rows.Count);
            Assert.StartsWith("- " + today, rows[0]);
            Assert.EndsWith("Denied", rows[0]);
            Assert.Matches(@"^- \S+  \d\d:\d\d  Relay 1 and 2  Anna$", rows[1]);

            s.Reader.PutFinger("carl");
            s.Phone.Input("pull");
            // One more denial must raise the row count from 3 to 4 after a pull.
            Assert.True(Session.WaitUntil(() => s.Screen.Split('\n').Count(line => line.StartsWith("- ")) == 4), s.Screen);

            // The first load read the whole log; after a pull the end loads the older entries again.
            Thread.Sleep(1100);
            // These 25 entries all come after the one-second pause. The pull then shows one page
            // of 20 rows, and "end" must load the rest: 4 + 25 = 29.
            for (int i = 0; i < 25; i++)
            {
                s.Reader.PutFinger("dora");
                s.Reader.LiftFinger();
            }
            s.Phone.Input("pull");
            Assert.True(Session.WaitUntil(() => s.Screen.Split('\n').Count(line => line.StartsWith("- ")) == 20), s.Screen);
            s.Phone.Input("end");
            Assert.True(Session.WaitUntil(() => s.Screen.Split('\n').Count(line => line.StartsWith("- ")) == 29), s.Screen);
        }

        [Fact]
        public void TheLogLoadsMoreAtItsEndUntilNothingNewComes()
        {
            using var s = new Session();
            s.SignIn();
            s.AddUser("Anna", "anna");
            s.Phone.Input("back");
            // Entries of one second only differ by type and user: Anna and a stranger take turns.
            // A second enrolment puts a hidden entry among the newest 20 of the 37.
            for (int i = 1; i <= 33; i++)
            {
                // Bea's enrolment is added before the 31st placement, so its hidden entry falls
                // among the newest 20 of the 37 entries.
                if (i == 31)
                {
                    s.AddUser("Bea", "bea");
                    s.Phone.Input("back");
                }
                // Even values of i put Anna's finger and odd values a stranger's: 16 openings and
                // 17 denials.
                s.Reader.PutFinger(i % 2 == 0 ? "anna" : "stranger");
                s.Reader.LiftFinger();
            }
            // This is the expected screen: the reader's log newest first, hidden types dropped,
            // and each row reduced to its last column.
            var shown = s.Reader.Log.Reverse().Where(entry => entry.Type <= 1).Select(entry => entry.Type == 0 ? "Anna" : "Denied").ToList();
            s.Tap("Log");
            s.Expect("Denied");
            Func<string[]> rows = () => s.Screen.Split('\n').Where(line => line.StartsWith("- ")).Select(line => line.Split("  ").Last()).ToArray();
            // The newest 20 entries hold one hidden enrolment entry, so the first page shows 19
            // rows.
            Assert.True(Session.WaitUntil(() => rows().Length == 19));
            s.Phone.Input("end");
            Assert.True(Session.WaitUntil(() => rows().Length == shown.Count), s.Screen);
            // The second "end" must add nothing, and the rows must then match the expected list
            // entry by entry and in order.
            s.Phone.Input("end");
            Thread.Sleep(500);
            Assert.Equal(shown, rows());
            s.Phone.Input("pull");
            // A pull goes back to the first page of 19 rows.
            Assert.True(Session.WaitUntil(() => rows().Length == 19), s.Screen);
        }

        [Fact]
        public void RelayTimesAreShownInSecondsAndWrittenInMilliseconds()
        {
            using var s = new Session();
            s.SignIn();
            int reads = 0;
            s.Radio.Corrupt = frame =>
            {
                if (frame[0] != 0x0C)
                {
                    return frame;
                }
                reads++;
                // Every 0x0C frame is replaced by a short three-byte one, so both relay time reads
                // fail and the screen shows "?".
                return new byte[] { 0x0C, 5, 0 };
            };
            s.Tap("Relays");
            s.Expect("[2: ?|0]");
            Thread.Sleep(1000);
            // Two reads in one second means the page tries once more after a failure.
            Assert.Equal(2, reads);
            s.Radio.Corrupt = frame => frame;
            s.Phone.Input("back");
            s.Tap("Relays");
            s.Expect("[2: 1|0]");
            Assert.Contains("[3: 3|0]", s.Screen);
            // Each pair is what was typed and what must be shown after reopening the page. 70 is
            // capped at 65, while -3 and text both become 0. Fractions such as 1.5 and 0.25 are
            // kept.
            foreach (var (typed, shown) in new[] { ("1.5", "1.5"), ("70", "65"), ("-3", "0"), ("abc", "0"), ("0.25", "0.25") })
            {
                s.Input(2, typed);
                s.Phone.Input("back");
                s.Tap("Relays");
                s.Expect("[2: " + shown + "|0]");
            }
        }

        [Fact]
        public void SettingsShowTheReaderAndStoreItsSettings()
        {
            using var s = new Session();
            s.SignIn();
            s.Tap("Settings");
            s.Expect("Protocol: 2.1");
            foreach (var text in new[] { "Door reader 7020", "00:1A:7D:DA:71:01", "Info: Model 7020 v11.5", "Checksum: 0x" + s.Reader.FirmwareCrc.ToString("x8"), "Revision: 11.5", "Total: 15", "Free: 15", "Stored: 0", "Deleted: 0", "[5: 3 0..6]" })
            {
                Assert.Contains(text, s.Screen);
            }
            s.Input(5, "5");
            s.Tap("000000");
            // The five-digit 12345 is not taken, because the second tap still finds the field
            // showing 000000. The six-digit 654321 is kept and still shows after reopening.
            s.Answer("12345");
            s.Tap("000000");
            s.Answer("654321");
            s.Expect("654321");
            s.Phone.Input("back");
            s.Tap("Settings");
            s.Expect("[5: 5 0..6]");
            s.Expect("654321");

            // A long press on the control showing the reader's Uuid asks to forget it. Confirming
            // must leave the "Devices" setting as an empty JSON object.
            s.Phone.Input("long " + s.Control(s.Reader.Uuid.ToString()));
            s.Expect("Remove this reader from the known readers?");
            s.Answer("Yes");
            Assert.True(Session.WaitUntil(() => !s.Screen.Contains(s.Reader.Uuid.ToString())));
            Assert.Equal("{}", (string)s.App.Properties["Devices"]);

            s.Tap("on");
            s.Tap("off");
            s.Expect("Background location");
            // Denying background location must refuse Touch-and-Go and keep its setting false.
            s.Answer("Deny");
            s.Expect("Touch-and-Go needs location access all the time.");
            s.Answer("OK");
            Assert.False((bool)s.App.Properties["TouchAndGo"]);
            s.Tap("off");
            // Allowing it leads to a second prompt naming ACCESS_BACKGROUND_LOCATION. Only after
            // both prompts are allowed must the setting turn true.
            s.Answer("Allow");
            s.Expect("ACCESS_BACKGROUND_LOCATION");
            s.Answer("Allow");
            Assert.True(Session.WaitUntil(() => (bool)s.App.Properties["TouchAndGo"]));
        }

        [Fact]
        public void TheUpdateEntryShowsFromRevision11BelowTheEmbedded12Point9()
        {
            using var s = new Session("[{\"name\": \"Rev 11.0\", \"revision\": \"11.0\"}, {\"name\": \"Rev 12.8\", \"revision\": \"12.8\"}, {\"name\": \"Rev 12.9\", \"revision\": \"12.9\"}, {\"name\": \"Rev 10.9\", \"revision\": \"10.9\"}, {\"name\": \"Rev 0.5\", \"revision\": \"0.5\"}]");
            // Only revisions from 11.0 up to below 12.9 offer the update. For example, "Rev
            // 12.8".Substring(4) is "12.8", and that reader shows the entry.
            foreach (var (reader, shown) in new[] { ("Rev 11.0", true), ("Rev 12.8", true), ("Rev 12.9", false), ("Rev 10.9", false), ("Rev 0.5", false) })
            {
                s.SignIn(reader);
                s.Tap("Settings");
                s.Expect("Revision: " + reader.Substring(4));
                Assert.Equal(shown, s.Screen.Contains("Firmware update (v12.9)"));
                // The tap's retry at 6 s would connect this reader again after a quicker log out.
                Thread.Sleep(4000);
                s.Phone.Input("back");
                s.Tap("Logout");
                s.Answer("OK");
            }
        }

        [Fact]
        public void TheFirmwareUpdateIsRejectedOnABadChecksumAndAcceptedOnRetry()
        {
            using var s = new Session();
            s.SignIn();
            int corrupted = 0;
            s.Radio.Corrupt = frame =>
            {
                // Only the first 103-byte 0x60 frame is damaged, at byte 50. It is flipped on a
                // copy, which leaves the array passed in unchanged.
                if (frame[0] == 0x60 && frame.Length == 103 && corrupted++ == 0)
                {
                    frame = (byte[])frame.Clone();
                    frame[50] ^= 0xFF;
                }
                return frame;
            };
            s.Tap("Settings");
            s.Expect("Firmware update (v12.9)");
            s.Tap("Firmware update (v12.9)");
            s.Answer("Yes");
            // The damaged block must make the update fail with a Retry button, and the retry must
            // succeed.
            s.Expect("[2: Retry]", 30);
            Assert.Contains("The update failed.", s.Screen);
            s.Tap("Retry");
            s.Expect("The firmware was updated.", 30);
            Assert.Contains("== SelectDevicePage", s.Screen);
            // After the update, the reader's checksum must equal the CRC32 of 4096 zero bytes,
            // read as a UInt32 from the first four bytes of CalculateCRC32's result.
            Assert.Equal(BitConverter.ToUInt32(BluetoothConn.CalculateCRC32(new byte[4096]), 0), s.Reader.FirmwareCrc);
            // A finished update leaves the reader disconnected and the app on the device list.
            Assert.NotEqual(ConnectionStatus.Connected, s.Reader.Status);
        }

        [Fact]
        public void ThePinPageOpensTheMainMenuOnlyForItsPin()
        {
            using var s = new Session();
            s.Connect();
            void OpenPinPage()
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => s.App.MainPage.Navigation.PushAsync(new LoginPage()));
                s.Expect("== LoginPage");
            }
            // Each character is a key's text; \uE804 is the delete key.
            void Press(string keys)
            {
                foreach (var key in keys)
                {
                    s.Tap(key.ToString());
                }
            }
            void ExpectShakenAndCleared()
            {
                // A wrong PIN clears the entry back to four empty circles while the page stays
                // open.
                Assert.True(Session.WaitUntil(() => s.Screen.Count(c => c == '○') == 4));
                Assert.Contains("== LoginPage", s.Screen);
            }

            OpenPinPage();
            Press("1235");
            ExpectShakenAndCleared();
            // Here 1, 2, delete, 2, 3, 4 leaves "1234", the PIN used when no "Pin" setting exists.
            Press("12\uE804234");
            s.Expect("== MainMenuPage");

            // A PIN stored in the setting "Pin" takes the place of 1234.
            s.App.Properties["Pin"] = "2580";
            OpenPinPage();
            // Once "Pin" is set, the old 1234 must be refused.
            Press("1234");
            ExpectShakenAndCleared();
            Press("2580");
            s.Expect("== MainMenuPage");
        }
    }
}
