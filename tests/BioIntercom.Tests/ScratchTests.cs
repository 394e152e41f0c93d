using Xunit;
using Xunit.Abstractions;
namespace BioIntercom.Tests
{
    public class ScratchTests
    {
        readonly ITestOutputHelper output;
        public ScratchTests(ITestOutputHelper output) { this.output = output; }
        [Fact]
        public void Explore()
        {
            using var s = new Session();
            s.SignIn();
            output.WriteLine(s.Screen);
            s.AddUser("Anna", "anna");
            s.Phone.Input("back");
            s.Expect("== MainMenuPage");
            s.Reader.PutFinger("anna"); s.Reader.LiftFinger(); s.Reader.PutFinger("bob"); s.Reader.LiftFinger();
            s.Tap("Log"); s.Expect("== ProtocolPage"); System.Threading.Thread.Sleep(1000); output.WriteLine(s.Screen);
            s.Phone.Input("back"); s.Expect("== MainMenuPage");
            s.Tap("Relays"); s.Expect("== RelayTimePage"); System.Threading.Thread.Sleep(1000); output.WriteLine(s.Screen);
            s.Phone.Input("back"); s.Expect("== MainMenuPage");
            s.Tap("Settings"); s.Expect("== SettingsPage"); System.Threading.Thread.Sleep(1500); output.WriteLine(s.Screen);
            s.Tap("Firmware update (v12.9)"); System.Threading.Thread.Sleep(500); output.WriteLine(s.Screen); s.Answer("Yes"); System.Threading.Thread.Sleep(300); output.WriteLine(s.Screen); System.Threading.Thread.Sleep(3000); output.WriteLine(s.Screen);
            
        }
    }
}
