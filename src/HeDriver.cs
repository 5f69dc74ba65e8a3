/*
 * Drives one device session at a time. Public calls check and queue jobs under a single lock. A
 * thread-pool worker owned by that session connects over TCP, takes jobs one at a time, and runs
 * each as either a line-based TCP exchange or a single-datagram UDP exchange. Replies are checked,
 * redacted and parsed into a case-insensitive cache that Get and GetPart read. Every deadline uses
 * one monotonic stopwatch. Each background step rechecks that its session is still the current
 * one, so after a Connect or Close replaces it, stale work stops without touching the new state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Talmelin.He
{
    public sealed class HeDriver
    {
        /// <summary>
        /// Used for every number parse, so separators do not depend on the host culture.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// The single lock that guards all mutable state below and every Session field that both
        /// the caller and the worker touch.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// One monotonic clock for queue expiry, reset prompt windows and the freshness of
        /// readbacks. Values are milliseconds since the driver was constructed.
        /// </summary>
        private readonly Stopwatch time = Stopwatch.StartNew();
        /// <summary>
        /// Reply cache. Keys are "core:" plus a wire command, "dsp:" plus a wire command, or parsed
        /// cells such as "gain.in.3", "mix.5.2" and "preset". Lookups ignore case.
        /// </summary>
        private readonly Dictionary<string, string> feedback = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Status text for the last outcome. It is overwritten by each step, so it shows only the
        /// most recent one.
        /// </summary>
        private string result = "Disconnected";
        private string reply = "";
        private string actionName = "";

        /// <summary>
        /// Per-connection state. A new instance is made on every Connect, and reference equality
        /// with current is how stale workers detect that they have been replaced.
        /// </summary>
        private sealed class Session
        {
            internal IPEndPoint Core, Dsp;
            /// <summary>
            /// Busy is true while the worker runs a job. Exclusive blocks new ordinary requests.
            /// Prompt marks an open reset confirmation window that ends at PromptUntil.
            /// </summary>
            internal bool Online, Busy, Exclusive, Prompt;
            internal long PromptUntil;
            internal readonly Queue<Job> Jobs = new Queue<Job>();
            internal readonly AutoResetEvent Wake = new AutoResetEvent(false);
            internal readonly Socket Tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            /// <summary>
            /// StaticAt and GainAt hold the clock time of the last successful readback, or -1 when
            /// unknown. GainAt and Gain are indexed 1 for Analog and 2 for AES67, and index 0 is
            /// never set.
            /// </summary>
            internal long StaticAt = -1; internal readonly long[] GainAt = new long[] { -1, -1, -1 };
            internal readonly decimal[] Gain = new decimal[3];
        }

        private sealed class Job
        {
            /// <summary>
            /// Wire is the command text without a line terminator. Follow is an optional readback
            /// sent after a successful write, and is empty when there is none.
            /// </summary>
            internal string Action, Wire, Follow;
            internal bool Dsp, Query, Secret, Reset;
            /// <summary>
            /// Submission time. The worker drops the job if more than 30 s passes before pickup.
            /// </summary>
            internal long QueuedAt;
        }

        private const int QueueLimit = 32;
        /// <summary>
        /// Byte ceiling for one TCP capture or one round of discarding stray input. Going past it
        /// ends the session.
        /// </summary>
        private const int CaptureLimit = 65536;
        private Session current;
        /// <summary>
        /// Holds at most one captured credential. Get hands it out once and then clears both
        /// fields.
        /// </summary>
        private string passwordKey, passwordValue;

        public ushort Online
        {
            get { lock (sync) return (ushort)(current != null && current.Online ? 1 : 0); }
        }

        public ushort ResetPending
        {
            // Reports 1 only while a reset prompt is open and its 30 s window has not run out. The
            // flag alone is not enough, because the worker may not have noticed the expiry yet.
            get { lock (sync) return (ushort)(current != null && current.Prompt && time.ElapsedMilliseconds < current.PromptUntil ? 1 : 0); }
        }

        public string Result
        {
            get { lock (sync) return result; }
        }

        public string LastReply
        {
            get { lock (sync) return reply; }
        }

        public string LastAction
        {
            get { lock (sync) return actionName; }
        }

        /// <summary>
        /// Returns "" for a null or unknown key. The credential key is case-insensitive and can be
        /// read only once: the first matching call returns the value and clears it, so a second
        /// call falls through to the cache and gets "".
        /// </summary>
        public string Get(string key)
        {
            lock (sync)
            {
                if (key == null) return "";
                if (passwordKey != null && string.Equals(key, passwordKey, StringComparison.OrdinalIgnoreCase))
                {
                    string value = passwordValue;
                    passwordKey = passwordValue = null;
                    return value;
                }
                string text;
                return feedback.TryGetValue(key, out text) ? text : "";
            }
        }

        public string GetPart(string key, ushort offset, ushort count)
        {
            lock (sync)
            {
                string text;
                // Refuses any "password." key and returns "" when the offset is past the end.
                // Example: text "abcdef", offset 4, count 10 gives Substring(4, min(10, 2)) =
                // "ef".
                if (key == null || key.StartsWith("password.", StringComparison.OrdinalIgnoreCase) || !feedback.TryGetValue(key, out text) || offset >= text.Length) return "";
                return text.Substring(offset, Math.Min(count, text.Length - offset));
            }
        }

        /// <summary>
        /// Close runs first, so the cache, the credential and the old session are always cleared,
        /// even if the new addresses are then rejected. A blank DSP host falls back to the core
        /// host, and a zero port falls back to the default shown.
        /// </summary>
        public void Connect(string host, ushort port, string dspHost, ushort dspPort)
        {
            lock (sync)
            {
                Close();
                IPAddress coreAddress, dspAddress;
                if (!IPv4(host, out coreAddress) || !IPv4(string.IsNullOrWhiteSpace(dspHost) ? host : dspHost, out dspAddress))
                {
                    result = "Enter valid core and DSP IPv4 addresses";
                    return;
                }
                Session session = new Session();
                session.Core = new IPEndPoint(coreAddress, port != 0 ? port : 8000);
                session.Dsp = new IPEndPoint(dspAddress, dspPort != 0 ? dspPort : 12005);
                current = session;
                result = "Connecting";
                // The lambda captures this session object rather than the field, so the worker
                // keeps checking its own identity against current.
                ThreadPool.QueueUserWorkItem(_ => Worker(session));
            }
        }

        private static bool IPv4(string value, out IPAddress ip)
        {
            ip = null;
            string[] parts = (value ?? "").Trim().Split('.');
            if (parts.Length != 4) return false;
            byte[] bytes = new byte[4];
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length > 3 || !byte.TryParse(parts[i], NumberStyles.None, Invariant, out bytes[i])) return false;
            }
            ip = new IPAddress(bytes);
            return true;
        }

        public void Close()
        {
            lock (sync)
            {
                // End does the work only if current is set. The fields below are reset either way,
                // so Close is safe to call repeatedly.
                if (current != null) End(current, "Disconnected");
                feedback.Clear();
                passwordKey = passwordValue = null;
                result = "Disconnected";
                reply = actionName = "";
            }
        }

        /// <summary>
        /// Idempotent teardown that acts only when s is still current, so the several End calls
        /// made by one failing worker affect state just once. Setting Wake releases a worker
        /// blocked in its idle wait. Closing the socket makes blocked TCP calls fail, which ends
        /// the worker's loop.
        /// </summary>
        private void End(Session s, string reason)
        {
            lock (sync)
            {
                if (!ReferenceEquals(s, current)) return;
                current = null;
                s.Online = false;
                s.Jobs.Clear();
                feedback.Clear();
                passwordKey = passwordValue = null;
                reply = "";
                result = reason;
                s.Wake.Set();
                s.Tcp.Close();
            }
        }

        /// <summary>
        /// Runs on the caller's thread. It only checks and queues, and every refusal is reported
        /// through Result rather than by throwing.
        /// </summary>
        public void Send(string action, string args)
        {
            lock (sync)
            {
                Session s = current;
                if (s == null || !s.Online) { result = "Connect before sending"; return; }
                action = (action ?? "").Trim();
                bool confirm = string.Equals(action, "ConfirmReset", StringComparison.OrdinalIgnoreCase);
                bool cancel = string.Equals(action, "CancelReset", StringComparison.OrdinalIgnoreCase);
                // Confirm and cancel are handled before the Exclusive check, because a pending
                // reset leaves Exclusive set. They need no arguments and an open prompt window.
                // Clearing Prompt stops a second confirmation from being queued.
                if (confirm || cancel)
                {
                    if (!string.IsNullOrWhiteSpace(args) || !s.Prompt || time.ElapsedMilliseconds >= s.PromptUntil)
                    { result = "No matching active reset prompt or invalid confirmation arguments"; return; }
                    s.Prompt = false;
                    s.Jobs.Enqueue(new Job { Action = confirm ? "ConfirmReset" : "CancelReset", Wire = confirm ? "yes" : "no", QueuedAt = time.ElapsedMilliseconds });
                    s.Wake.Set(); return;
                }
                if (s.Exclusive) { result = "Exclusive operation in progress"; return; }
                Job job;
                try
                {
                    // Any ArgumentException from building the command, or a wire that is empty or
                    // contains CR, LF or NUL, is reported as an unknown action. That keeps a
                    // single command per line.
                    string wire = HeProtocol.Build(action, args ?? "").TrimEnd('\r', '\n');
                    job = new Job { Action = action, Wire = wire, Dsp = HeProtocol.IsDsp(action), Query = HeProtocol.IsQuery(action), Secret = HeProtocol.IsSecret(action), Reset = wire == "reset" || wire == "reset all", Follow = HeProtocol.FollowUp(action, args ?? "").TrimEnd('\r', '\n'), QueuedAt = time.ElapsedMilliseconds };
                    if (wire.Length == 0 || wire.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new ArgumentException();
                }
                catch (ArgumentException) { result = "Unknown action or invalid arguments"; return; }
                // Resets, credential requests and reboots must run alone. They are accepted only
                // when nothing is queued or running, and while they are pending they set Exclusive
                // so later ordinary requests are refused.
                bool exclusive = job.Reset || job.Secret || job.Wire == "reboot" || job.Wire == "set net reboot";
                if (exclusive && (s.Busy || s.Jobs.Count != 0)) { result = "Wait for pending work before this operation"; return; }
                // The 32-job limit counts queued jobs only, not the one currently running.
                if (s.Jobs.Count >= QueueLimit) { result = "Queue full; request discarded"; return; }
                s.Exclusive = exclusive;
                s.Jobs.Enqueue(job);
                s.Wake.Set();
            }
        }

        /// <summary>
        /// Connects within 5 s, then loops: check the prompt deadline, take one job, drop stray
        /// input, run the exchange, and clear Busy. Each exception type maps to its own End reason.
        /// The finally End then has no effect if one already ran, and the wake handle is disposed
        /// there.
        /// </summary>
        private void Worker(Session s)
        {
            try
            {
                s.Tcp.NoDelay = true;
                s.Tcp.SendTimeout = 1200;
                IAsyncResult connect = s.Tcp.BeginConnect(s.Core, null, null);
                // The wait handle is left undisposed: on .NET a connect that completes at once
                // can hand back a shared handle, and disposing it breaks every later connect.
                if (!connect.AsyncWaitHandle.WaitOne(5000)) throw new TimeoutException();
                s.Tcp.EndConnect(connect);
                lock (sync)
                {
                    if (!ReferenceEquals(s, current)) return;
                    s.Online = true;
                    result = "TCP connected";
                }
                while (true)
                {
                    Job job = null;
                    lock (sync)
                    {
                        if (!ReferenceEquals(s, current)) return;
                        // An unanswered reset prompt tears the session down, because the device is
                        // still waiting for yes or no and later commands would be read as that
                        // answer.
                        if (s.Prompt && time.ElapsedMilliseconds >= s.PromptUntil)
                        { End(s, "Reset prompt expired; reconnect"); return; }
                        if (s.Jobs.Count > 0)
                        {
                            job = s.Jobs.Dequeue();
                            // Expiry is measured from submission, not from worker
                            // pickup; an item that sat in a busy timed-out queue
                            // must never transmit after an operator's 30s window.
                            if (time.ElapsedMilliseconds - job.QueuedAt > 30000) { result = "Expired request discarded"; s.Exclusive = false; continue; }
                            s.Busy = true;
                            actionName = job.Action;
                            reply = "";
                        }
                    }
                    // When idle, stray bytes are drained every 100 ms or on Wake. That keeps the
                    // receive buffer empty, so the next Capture sees only the reply to its own
                    // command.
                    if (job == null) { DiscardUnsolicited(s); s.Wake.WaitOne(100); continue; }
                    DiscardUnsolicited(s);
                    if (job.Dsp) DspExchange(s, job); else CoreExchange(s, job);
                    // Exclusive is kept while a reset prompt is open or more work is queued.
                    // Otherwise the finished job releases it.
                    lock (sync) { s.Busy = false; if (!s.Prompt && s.Jobs.Count == 0) s.Exclusive = false; }
                }
            }
            catch (TimeoutException) { End(s, "TCP response or connection timed out; reconnect"); }
            catch (SocketException) { End(s, "TCP connection lost; reconnect"); }
            catch (ObjectDisposedException) { End(s, "Connection closed"); }
            catch (InvalidOperationException) { End(s, "Protocol capture limit or framing error; reconnect"); }
            finally { lock (sync) { End(s, "Disconnected"); s.Wake.Dispose(); } }
        }

        /// <summary>
        /// Reads and throws away whatever is already readable, without blocking. If the socket is
        /// readable but has zero bytes available, or a receive returns 0, the peer has closed, and
        /// that becomes a SocketException.
        /// </summary>
        private static void DiscardUnsolicited(Session s)
        {
            int total = 0;
            while (s.Tcp.Poll(0, SelectMode.SelectRead))
            {
                int available = s.Tcp.Available;
                if (available == 0) throw new SocketException();
                byte[] chunk = new byte[Math.Min(available, 4096)];
                int received = s.Tcp.Receive(chunk);
                if (received == 0) throw new SocketException();
                total += received;
                if (total > CaptureLimit) throw new InvalidOperationException();
            }
        }

        private static void Transmit(Socket sock, string wire)
        {
            // Appends CRLF and loops, because Send may accept fewer bytes than asked. A zero-byte
            // write is treated as a dropped connection.
            byte[] data = Encoding.ASCII.GetBytes(wire + "\r\n");
            int offset = 0;
            while (offset < data.Length)
            {
                int written = sock.Send(data, offset, data.Length - offset, SocketFlags.None);
                if (written <= 0) throw new SocketException();
                offset += written;
            }
        }

        /// <summary>
        /// Collects the reply until the line has been quiet for 550 ms after at least one byte.
        /// Then it drops blank lines and the echoed command, and returns what is left joined by
        /// "\n". Example: "get x\r\nValue: 3\r\n" returns "Value: 3". Long reports get 15 s
        /// overall, other commands 5 s, and a timeout throws.
        /// </summary>
        private static string Capture(Socket sock, string wire)
        {
            Stopwatch sw = Stopwatch.StartNew();
            StringBuilder sb = new StringBuilder();
            byte[] buffer = new byte[4096];
            long quiet = 0;
            int limit = wire == "status" || wire == "help" || wire == "?" ||
                wire == "get system log" || wire.StartsWith("get edid data ") ? 15000 : 5000;
            while (sw.ElapsedMilliseconds < limit)
            {
                // Waits up to 70 ms (the argument is in microseconds) for data, so the quiet check
                // runs often.
                if (sock.Poll(70000, SelectMode.SelectRead))
                {
                    int count = sock.Receive(buffer);
                    if (count == 0) throw new SocketException();
                    if (sb.Length + count > CaptureLimit) throw new InvalidOperationException();
                    sb.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    quiet = sw.ElapsedMilliseconds;
                }
                else if (sb.Length > 0 && sw.ElapsedMilliseconds - quiet >= 550)
                {
                    // LCA frames are newline terminated; data without a complete
                    // frame must not be treated as a successful framed response.
                    string text = sb.ToString();
                    // A reset prompt is accepted without a final newline, because the device then
                    // waits for input on the same line.
                    if (text.EndsWith("\n") || wire == "reset" || wire == "reset all")
                    {
                        List<string> data = new List<string>();
                        foreach (string raw in text.Split('\n'))
                        {
                            string line = raw.Trim();
                            if (line.Length > 0 && !string.Equals(line, wire, StringComparison.OrdinalIgnoreCase)) data.Add(line);
                        }
                        // If the only content was the echo, capture goes on instead of returning
                        // an empty reply.
                        if (data.Count != 0) return string.Join("\n", data.ToArray());
                    }
                }
            }
            throw new TimeoutException();
        }

        /// <summary>
        /// Makes text fit for Result, LastReply and the cache. Any line containing "password", in
        /// any case, is replaced whole, and output over 16384 characters is cut to 16360 plus a
        /// marker. Example: 20000 characters become 16360 plus 19, so 16379.
        /// </summary>
        private static string Safe(string body)
        {
            string[] lines = body.Split('\n');
            for (int i = 0; i < lines.Length; i++) if (lines[i].IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0) lines[i] = "[password line redacted]";
            string safe = string.Join("\n", lines);
            return safe.Length > 16384 ? safe.Substring(0, 16360) + "\n[report truncated]" : safe;
        }

        /// <summary>
        /// True when any line begins with one of the failure words as a whole word. "Error: bad
        /// value" matches, while "errors cleared" does not, because "error" is followed by another
        /// letter.
        /// </summary>
        private static bool Rejected(string body)
        {
            return Regex.IsMatch(body, @"^(?:fail(?:ed)?|error|invalid|unknown command)\b", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }

        /// <summary>
        /// Runs under the lock just before a write is sent, and a false result means nothing is
        /// sent. Address changes need a static-mode readback from the last 180 s. Relative gain
        /// steps need a gain readback from the last 180 s and must stay in range: channel 1 from
        /// -79 to 0, channel 2 from -60 to 12.
        /// </summary>
        private bool CoreAllowed(Session s, string wire)
        {
            if ((wire.StartsWith("set ip addr ") || wire.StartsWith("set subnet ") || wire.StartsWith("set gateway ")) &&
                (s.StaticAt < 0 || time.ElapsedMilliseconds - s.StaticAt > 180000))
            { result = "Read current static IP mode before changing addressing"; return false; }
            Match gain = Regex.Match(wire, @"^set audio ([012]) gain([+-])(\d+(?:\.\d+)?)?$");
            if (gain.Success)
            {
                int ch = int.Parse(gain.Groups[1].Value, Invariant);
                // With no number after the sign, the step is 1 dB. Example: "set audio 1 gain+"
                // with cached Gain[1] = -0.5 gives 0.5, which is over 0, so it is refused.
                decimal amount; if (!decimal.TryParse(gain.Groups[3].Value, NumberStyles.AllowDecimalPoint, Invariant, out amount)) amount = 1m;
                if (gain.Groups[2].Value == "-") amount = -amount;
                for (int channel = 1; channel <= 2; channel++)
                {
                    // Channel 0 means both channels, and each must pass on its own.
                    if (ch != 0 && channel != ch) continue;
                    if (s.GainAt[channel] < 0 || time.ElapsedMilliseconds - s.GainAt[channel] > 180000)
                    { result = "Read current audio gain before relative adjustment"; return false; }
                    decimal value = s.Gain[channel] + amount;
                    if (value < (channel == 1 ? -79m : -60m) || value > (channel == 1 ? 0m : 12m))
                    { result = "Relative adjustment exceeds current headroom"; return false; }
                }
            }
            return true;
        }

        private void CoreExchange(Session s, Job job)
        {
            string body;
            lock (sync)
            {
                if (!ReferenceEquals(s, current) || !CoreAllowed(s, job.Wire)) return;
                // A query first drops its own cached copy, so a failed or rejected readback cannot
                // leave an old value behind.
                if (job.Query) feedback.Remove("core:" + job.Wire);
                // Any write clears every core cache entry. Writes that change the IP mode or a
                // gain also clear the matching freshness stamps, so a later address change or
                // relative step needs a new readback. Index 10 is the channel digit after "set
                // audio ".
                if (!job.Query) { RemovePrefix("core:"); if (job.Wire.StartsWith("set ip mode ")) s.StaticAt = -1; if (job.Wire.StartsWith("set audio ") && job.Wire.Contains(" gain")) { int ch = job.Wire[10] - '0'; for (int c = 1; c <= 2; c++) if (ch == 0 || c == ch) s.GainAt[c] = -1; } }
                result = "Transmitting";
            }
            Transmit(s.Tcp, job.Wire);
            // These commands get no reply the driver can rely on. Reboots drop the link, and yes
            // or no ends the reset prompt, so the session is ended straight away and the state
            // must be read again after reconnecting.
            if (job.Wire == "reboot" || job.Wire == "set net reboot" || job.Wire == "yes" || job.Wire == "no")
            { End(s, "Command sent; reconnect to verify device state"); return; }
            body = Capture(s.Tcp, job.Wire);
            lock (sync)
            {
                if (!ReferenceEquals(s, current)) return;
                // Credential exchanges always end the session, whatever the reply. A value is kept
                // only for a query whose first line fits the expected form and is 1 to 16
                // characters. The reply text itself never reaches LastReply or the cache.
                if (job.Secret)
                {
                    bool admin = job.Wire.IndexOf("admin", StringComparison.Ordinal) >= 0;
                    // Only the current issued-password response form is cached.
                    Match password = Regex.Match(body, "^" + (admin ? "Admin" : "User") + @" password:\s*([^\r\n]{1,16})$", RegexOptions.IgnoreCase);
                    End(s, Rejected(body) ? "Credential request rejected; reconnect" : "Credential response received; reconnect");
                    if (job.Query && password.Success)
                    {
                        passwordKey = admin ? "password.admin" : "password.user";
                        passwordValue = password.Groups[1].Value;
                    }
                    reply = "[password traffic redacted]";
                    return;
                }
                reply = Safe(body);
                // The reset reply must match the expected confirmation prompt exactly. Otherwise
                // the session ends, because an unknown prompt state is not safe to leave open.
                if (job.Reset)
                {
                    string subject = job.Wire == "reset all" ? "system and network settings" : "system settings";
                    if (!Regex.IsMatch(body, @"^Sure to reset " + subject + @" to default\?\s*Type\s+[""']yes[""']\s+after next prompt to confirm", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                    { End(s, "Reset prompt unrecognized; reconnect"); return; }
                    // Opens the 30 s window that the worker and Send enforce. Exclusive stays set,
                    // so only ConfirmReset or CancelReset are accepted until the window closes.
                    s.Prompt = true; s.PromptUntil = time.ElapsedMilliseconds + 30000; result = "Device requests reset confirmation"; return;
                }
                if (Rejected(body)) { result = "Device rejected command"; return; }
                if (job.Query) { StoreCore(s, job.Wire, body); result = "Core response captured"; return; }
                else result = "Core write response captured";
            }
            // The readback runs only after a write that was not rejected, because the rejected
            // path returned under the lock above. Its reply replaces LastReply, and it is cached
            // under the follow-up command.
            if (!string.IsNullOrEmpty(job.Follow))
            {
                Transmit(s.Tcp, job.Follow);
                body = Capture(s.Tcp, job.Follow);
                lock (sync)
                {
                    if (!ReferenceEquals(s, current)) return;
                    reply = Safe(body);
                    if (Rejected(body)) { result = "Core readback rejected"; return; }
                    StoreCore(s, job.Follow, body); result = "Core readback captured";
                }
            }
        }

        /// <summary>
        /// Must be called under the lock. It caches the redacted reply, and also keeps static mode
        /// and gain values for the checks in CoreAllowed.
        /// </summary>
        private void StoreCore(Session s, string wire, string body)
        {
            feedback["core:" + wire] = Safe(body);
            if (wire == "get ip mode" || wire == "get ipconfig")
                s.StaticAt = Regex.IsMatch(body, @"^IP mode:\s*static\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline) ? time.ElapsedMilliseconds : -1;
            if (Regex.IsMatch(wire, "^get audio [012] gain$"))
            {
                int ch = wire[10] - '0';
                // The queried channels are cleared first, so a channel missing from the reply, or
                // out of range, stays unknown rather than keeping an older value.
                for (int channel = 1; channel <= 2; channel++) if (ch == 0 || ch == channel) s.GainAt[channel] = -1;
                foreach (Match line in Regex.Matches(body, @"^(Analog|AES67) audio gain:\s*([+-]?\d+(?:\.\d+)?)\s*dB\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                {
                    // Example: "AES67 audio gain: -3.5 dB" sets Gain[2] = -3.5 and stamps
                    // GainAt[2]. It is ignored if the query asked only for channel 1.
                    int channel = string.Equals(line.Groups[1].Value, "Analog", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
                    if (ch != 0 && ch != channel) continue;
                    decimal value;
                    if (Number(line.Groups[2].Value, out value) && value >= (channel == 1 ? -79 : -60) && value <= (channel == 1 ? 0 : 12)) { s.Gain[channel] = value; s.GainAt[channel] = time.ElapsedMilliseconds; }
                }
            }
        }

        /// <summary>
        /// Keys are collected first and removed afterwards, because a Dictionary cannot be changed
        /// while it is being enumerated.
        /// </summary>
        private void RemovePrefix(string prefix)
        {
            List<string> remove = new List<string>();
            foreach (string key in feedback.Keys) if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) remove.Add(key);
            foreach (string key in remove) feedback.Remove(key);
        }

        private static bool Number(string text, out decimal value)
        {
            // The regex refuses forms that TryParse alone would take, such as surrounding spaces
            // or a leading point. So "+1.5" passes and " 1.5" and ".5" do not.
            value = 0; return Regex.IsMatch(text, @"^[+-]?\d+(?:\.\d+)?$") && decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Invariant, out value);
        }

        /// <summary>
        /// Runs a write or query over UDP. After an acknowledged write it loops once more, sending
        /// the follow-up as a query. Timeouts and socket errors only set Result and leave the
        /// session open. Other exceptions reach the worker, which ends the session.
        /// </summary>
        private void DspExchange(Session s, Job job)
        {
            string wire = job.Wire; bool query = job.Query;
            lock (sync)
            {
                if (!ReferenceEquals(s, current)) return;
                // A query first drops the cells it will refill.
                if (query) InvalidateDsp(wire);
                else
                {
                    // A write clears every raw "dsp:" reply, and also the parsed cells its
                    // follow-up will refresh, so stale cells are never mixed with new ones.
                    RemovePrefix("dsp:");
                    // Recall can alter the entire device and makes prior DSP caches stale.
                    if (wire.StartsWith("set preset recall "))
                    { foreach (string p in new[] { "gain.", "mute.", "level.", "mix.", "preset" }) RemovePrefix(p); }
                    else if (!string.IsNullOrEmpty(job.Follow)) InvalidateDsp(job.Follow);
                }
            }
            try
            {
                while (true)
                {
                    string packet = DspPacket(s, wire, query);
                    lock (sync)
                    {
                        if (!ReferenceEquals(s, current)) return;
                        if (packet == "Fail") { reply = "Fail"; result = "DSP rejected command"; return; }
                        if (query)
                        {
                            Dictionary<string, string> cells = new Dictionary<string, string>();
                            // DspPacket has already checked that the packet starts with the
                            // command and a space, so the payload begins right after them. One bad
                            // value throws away the whole parse, and nothing is written to the
                            // cache.
                            if (!ParseDsp(wire, packet.Substring(wire.Length + 1), cells)) { result = "Malformed DSP readback"; reply = ""; return; }
                            foreach (KeyValuePair<string, string> pair in cells) feedback[pair.Key] = pair.Value;
                            feedback["dsp:" + wire] = packet; reply = packet; result = "Verified DSP readback"; return;
                        }
                        reply = "OK"; result = "DSP acknowledged write";
                        if (string.IsNullOrEmpty(job.Follow)) return;
                        // The write is acknowledged, so the follow-up readback runs as a query on
                        // the next pass. Its result replaces the write status.
                        wire = job.Follow; query = true;
                    }
                }
            }
            catch (TimeoutException) { DspError(s, "DSP response timed out; no retry"); }
            catch (SocketException) { DspError(s, "DSP transport error; no retry"); }
        }

        private void DspError(Session s, string text)
        {
            lock (sync) if (ReferenceEquals(s, current)) { result = text; reply = ""; }
        }

        /// <summary>
        /// Works out which parsed cells a query will refill by counting its words. Example: "get
        /// gain in 3" removes "gain.in.3", and "get gain batch in 3" removes gain.in.3 through
        /// gain.in.20. Outputs go up to 8 and inputs up to 20.
        /// </summary>
        private void InvalidateDsp(string wire)
        {
            feedback.Remove("dsp:" + wire);
            string[] p = wire.Split(' ');
            if (wire == "get preset") { feedback.Remove("preset"); return; }
            if (wire == "get mix all") { RemovePrefix("mix."); return; }
            if (p.Length == 6 && p[1] == "mix") { feedback.Remove("mix." + p[3] + "." + p[5]); return; }
            if (p.Length == 7 && p[1] == "mix") { for (int o = Index(p[6], 20); o <= 20; o++) feedback.Remove("mix." + o + "." + p[4]); return; }
            if (p.Length == 4) { feedback.Remove(p[1] + "." + p[2] + "." + p[3]); return; }
            if (p.Length == 5) { int max = p[3] == "in" ? 20 : 8; for (int c = Index(p[4], max); c <= max; c++) feedback.Remove(p[1] + "." + p[3] + "." + c); }
        }

        /// <summary>
        /// Uses a new UDP socket on a random local port for each exchange, so late replies from
        /// earlier exchanges cannot arrive on it. The send is done under the lock after checking
        /// the session. Then datagrams are read for up to 3 s.
        /// </summary>
        private string DspPacket(Session s, string wire, bool query)
        {
            using (Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                byte[] request = Encoding.ASCII.GetBytes(wire + "\r\n");
                // Requests over 1432 bytes throw InvalidOperationException. The worker treats that
                // as a framing error and ends the session.
                if (request.Length > 1432) throw new InvalidOperationException();
                udp.Bind(new IPEndPoint(IPAddress.Any, 0));
                lock (sync) { if (!ReferenceEquals(s, current)) throw new ObjectDisposedException("session"); if (udp.SendTo(request, s.Dsp) != request.Length) throw new SocketException(); }
                Stopwatch budget = Stopwatch.StartNew(); byte[] buffer = new byte[65535];
                while (budget.ElapsedMilliseconds < 3000)
                {
                    // Once the session has been replaced, this throws ObjectDisposedException.
                    // DspExchange does not catch that type, so the worker stops.
                    lock (sync) { if (!ReferenceEquals(s, current)) throw new ObjectDisposedException("session"); }
                    if (!udp.Poll(80000, SelectMode.SelectRead)) continue;
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int size = udp.ReceiveFrom(buffer, ref from);
                    // Skips, without failing, any datagram from another address, outside 3 to 1432
                    // bytes, or not ending in CR LF.
                    if (!((IPEndPoint)from).Address.Equals(s.Dsp.Address) || size < 3 || size > 1432 || buffer[size - 2] != 13 || buffer[size - 1] != 10) continue;
                    string text = Encoding.ASCII.GetString(buffer, 0, size - 2);
                    if (text.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) continue;
                    // Only "Fail", or a datagram that answers this exact command, is accepted. A
                    // query reply must start with the command and a space, and a write must be
                    // answered by exactly the command plus " OK".
                    if (text != "Fail" && (query ? !text.StartsWith(wire + " ", StringComparison.Ordinal) : text != wire + " OK")) continue;
                    return text;
                }
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// Returns 0 for anything that is not a whole number from 1 to max. Signs and spaces are
        /// refused. Example: "21" with max 20 returns 0, and "07" returns 7.
        /// </summary>
        private static int Index(string token, int max)
        {
            int value; if (!int.TryParse(token, NumberStyles.None, Invariant, out value) || value <= 0 || value > max) return 0; return value;
        }

        private static bool SwitchValue(string value) { return value == "ON" || value == "OFF"; }

        /// <summary>
        /// Turns a query payload into cache cells, and returns false on any mismatch. A non-batch
        /// query must carry exactly one value, and a batch must fit in range from its first index.
        /// Example: "get gain batch in 3" with "-1.5,0" gives gain.in.3 = -1.5 and gain.in.4 = 0.
        /// </summary>
        private static bool ParseDsp(string wire, string payload, Dictionary<string, string> cells)
        {
            string[] p = wire.Split(' ');
            if (wire == "get preset")
            { int value = Index(payload, 20); if (value == 0) return false; cells["preset"] = value.ToString(Invariant); return true; }
            if (wire == "get mix all") return ParseMatrix(payload, cells);
            if (p.Length < 4) return false;
            bool batch = p[2] == "batch";
            string[] values = payload.Split(',');
            if (!batch && values.Length != 1) return false;
            if (p[1] == "mix")
            {
                if (p.Length != (batch ? 7 : 6)) return false;
                int output = Index(p[batch ? 6 : 3], 20), input = Index(p[batch ? 4 : 5], 8);
                if (output == 0 || input == 0 || output + values.Length - 1 > 20) return false;
                for (int i = 0; i < values.Length; i++) { if (!SwitchValue(values[i])) return false; cells["mix." + (output + i) + "." + input] = values[i]; }
                return true;
            }
            if (p.Length != (batch ? 5 : 4) || (p[1] != "gain" && p[1] != "level" && p[1] != "mute")) return false;
            string bus = p[batch ? 3 : 2]; int max = bus == "in" ? 20 : (bus == "out" ? 8 : 0);
            int first = Index(p[batch ? 4 : 3], max);
            if (first == 0 || first + values.Length - 1 > max) return false;
            for (int i = 0; i < values.Length; i++)
            {
                string text = values[i].Trim(); decimal value;
                // Mute values must be ON or OFF. Gain and level must be plain numbers, and gain
                // must also lie between -60 and 12.
                if (p[1] == "mute" ? !SwitchValue(text) : (!Number(text, out value) || (p[1] == "gain" && (value < -60m || value > 12m)))) return false;
                cells[p[1] + "." + bus + "." + (first + i)] = text;
            }
            return true;
        }

        /// <summary>
        /// Reads a full matrix header and then one row per output. Example: "OUT1-2
        /// IN1-3|OUT1(ON,OFF,ON);OUT2(OFF,OFF,OFF);" gives six cells. Each output in the range must
        /// appear exactly once, and each row must have one value per input.
        /// </summary>
        private static bool ParseMatrix(string payload, Dictionary<string, string> cells)
        {
            Match match = Regex.Match(payload, @"^OUT(\d+)-(\d+) IN(\d+)-(\d+)\|(.+)$");
            if (!match.Success) return false;
            int o1 = Index(match.Groups[1].Value, 8), o2 = Index(match.Groups[2].Value, 8);
            int i1 = Index(match.Groups[3].Value, 20), i2 = Index(match.Groups[4].Value, 20);
            // A zero from Index for o2 or i2 is caught by these comparisons, because o1 and i1 are
            // at least 1 when they get this far.
            if (o1 == 0 || i1 == 0 || o2 < o1 || i2 < i1) return false;
            HashSet<int> outputs = new HashSet<int>();
            string[] rows = match.Groups[5].Value.TrimEnd(';').Split(';');
            foreach (string row in rows)
            {
                Match item = Regex.Match(row, @"^OUT(\d+)\(([A-Z,]+)\)$");
                if (!item.Success) return false;
                int output = Index(item.Groups[1].Value, 8); if (output < o1 || output > o2 || !outputs.Add(output)) return false;
                string[] values = item.Groups[2].Value.Split(','); if (values.Length != i2 - i1 + 1) return false;
                for (int i = 0; i < values.Length; i++) { if (!SwitchValue(values[i])) return false; cells["mix." + (i1 + i) + "." + output] = values[i]; }
            }
            return outputs.Count == o2 - o1 + 1;
        }
    }
}
