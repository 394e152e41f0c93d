// Part of the Android stand-in host (a stand-in for the phone, not the real platform): the start
// command. It switches the stand-in phone on, launches the app's main activity and feeds the
// console's lines to it as touches and keys until EOF or quit.
using System;
using Android.App;

var options = new StandInOptions { Output = Console.Out };
for (int i = 0; i < args.Length; i++)
{
    string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
    switch (args[i])
    {
        case "--readers": options.Readers = Value(); break;
        case "--share": options.ShareFile = Value(); break;
        case "--data": options.DataDir = Value(); break;
        case "--lang": options.Language = Value(); break;
        case "--api": options.Api = int.Parse(Value()); break;
        case "--bluetooth-off": options.BluetoothOff = true; break;
        case "--location-off": options.LocationOff = true; break;
        case "--deny-permissions": options.DenyPermissions = true; break;
        default:
            Console.Error.WriteLine($"unknown option {args[i]}; options: --readers FILE, --share FILE, --bluetooth-off, --location-off, --deny-permissions, --data DIR, --lang LANG, --api LEVEL");
            return 2;
    }
}

using var phone = StandInPhone.Start(options, System.Reflection.Assembly.Load("BioIntercom.Android"));
string line;
while (!phone.QuitRequested && (line = Console.ReadLine()) != null)
{
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    phone.Input(line);
}
return 0;
