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

        /// <summary>
        /// Sends and waits for the expected Result. An unknown action first sets Result at once,
        /// so a Result left over from an earlier step is not taken for this one.
        /// </summary>
        internal void Send(string action, string args, string expected)
        {
            Driver.Send("", "");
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
