// Example host: dotnet run --project example -- HOST [port [dspHost [dspPort]]], then one call per line on standard input.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Talmelin.He;

if (args.Length == 0) { Console.Error.WriteLine("usage: HOST [port [dspHost [dspPort]]]"); return 1; }
string host = args[0];
ushort port = args.Length > 1 ? ushort.Parse(args[1], CultureInfo.InvariantCulture) : (ushort)0;
string dspHost = args.Length > 2 ? args[2] : "";
ushort dspPort = args.Length > 3 ? ushort.Parse(args[3], CultureInfo.InvariantCulture) : (ushort)0;
HeDriver driver = new HeDriver();
driver.Connect(host, port, dspHost, dspPort);
Settle(driver);
for (string line; (line = Console.ReadLine()) != null;)
{
    string[] words = line.Trim().Split(' ', 2);
    if (words[0].Length == 0) continue;
    string rest = words.Length > 1 ? words[1] : "";
    if (words[0] == "Get") Console.WriteLine("Get(" + rest + "): " + driver.Get(rest));
    else if (words[0] == "Part")
    {
        // Keys such as "core:get ipconfig" hold spaces, so offset and count are the last two words.
        string[] part = rest.Split(' ');
        string key = string.Join(" ", part[..^2]);
        Console.WriteLine("GetPart(" + key + "): " + driver.GetPart(key, ushort.Parse(part[^2], CultureInfo.InvariantCulture), ushort.Parse(part[^1], CultureInfo.InvariantCulture)));
    }
    else
    {
        if (words[0] == "Connect") driver.Connect(host, port, dspHost, dspPort);
        else if (words[0] == "Close") driver.Close();
        else driver.Send(words[0], rest);
        Settle(driver);
    }
}
driver.Close();
return 0;

// Waits until Online is known and Result has not changed for 1.5 s, then prints the state.
static void Settle(HeDriver driver)
{
    string last = driver.Result;
    Stopwatch quiet = Stopwatch.StartNew();
    while (quiet.ElapsedMilliseconds < 1500 || last == "Connecting")
    {
        Thread.Sleep(50);
        if (driver.Result != last) { last = driver.Result; quiet.Restart(); }
    }
    Console.WriteLine("Result: " + last);
    Console.WriteLine("LastReply: " + driver.LastReply.Replace("\n", "\n  "));
    Console.WriteLine("Online: " + driver.Online + "  ResetPending: " + driver.ResetPending);
}
