// Test helper: a stand-in device on free ports and one HeDriver connected to it.
using System;
using System.Diagnostics;
using System.Threading;
using Talmelin.He.Stubs;
using Xunit;
using Xunit.Sdk;

namespace Talmelin.He.Tests
{
    internal sealed class Rig : IDisposable
    {
        internal readonly HeDevice Device = new HeDevice(0, 0);
        internal readonly HeDriver Driver = new HeDriver();

        internal Rig() { Connect(); }

        internal void Connect()
        {
            Driver.Connect("127.0.0.1", (ushort)Device.TcpPort, "", (ushort)Device.UdpPort);
            Until(() => Driver.Online == 1);
        }

        internal const string NoPrompt = "No matching active reset prompt or invalid confirmation arguments";

        /// <summary>
        /// Sends and waits for the expected Result. A refusal that changes nothing first sets
        /// Result to another text, so neither a Result left over from an earlier step nor a job
        /// wrongly accepted is taken for the expected one.
        /// </summary>
        internal void Send(string action, string args, string expected)
        {
            if (expected == NoPrompt) Driver.Send("", ""); else Driver.Send("CancelReset", "mark");
            Driver.Send(action, args);
            Until(() => Driver.Result == expected);
        }

        internal void Until(Func<bool> condition) { Until(Driver, condition); }

        internal static void Until(HeDriver driver, Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > 10000) throw new XunitException("Timed out; Result: " + driver.Result);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Driver.Close();
            Device.Dispose();
        }
    }
}
