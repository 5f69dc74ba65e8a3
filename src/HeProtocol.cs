/*
 * Turns an action name and a space-separated argument string into one CRLF-terminated command
 * line. The action table is loaded once from an embedded tab-separated resource into a
 * case-insensitive dictionary, and Lookup resolves every action through it. Arguments splits the
 * input and checks the count, Validate checks and normalises each value by its parameter spec, and
 * Wire puts the values into the action's template. FollowUp validates the same arguments again,
 * then builds the readback command from them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Talmelin.He
{
    internal static class HeProtocol
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// This runs during type initialisation, so a missing resource or a bad row makes every
        /// member of the class fail with TypeInitializationException.
        /// </summary>
        static readonly Dictionary<string, Command> Catalog = LoadCatalog();

        sealed class Command
        {
            /// <summary>
            /// Template holds placeholders {1} to {3}. FollowUp names another catalog action, or is
            /// empty when there is none.
            /// </summary>
            internal string Action, Template, FollowUp;
            internal bool Dsp, Query, Secret;
            /// <summary>
            /// There is one spec per argument, in the form kind:arg:arg, for example integer:0:255.
            /// </summary>
            internal string[] Parameters;
        }

        // The action list lives in the embedded resource actions.tsv; its
        // first row is a header and is skipped.
        static Dictionary<string, Command> LoadCatalog()
        {
            var catalog = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
            using (var stream = typeof(HeProtocol).Assembly.GetManifestResourceStream("Talmelin.He.actions.tsv"))
            {
                if (stream == null) throw new InvalidOperationException("HE-2150UMA-R command catalog missing.");
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    reader.ReadLine();
                    for (string row; (row = reader.ReadLine()) != null;)
                    {
                        var c = row.Split('\t');
                        // Columns 0 to 6 fill the fields. A duplicate action name, compared
                        // ignoring case, makes Add throw.
                        if (c.Length != 8) throw new InvalidDataException("Invalid HE-2150UMA-R catalog row.");
                        catalog.Add(c[0], new Command
                        {
                            Action = c[0], Dsp = c[1] == "dsp", Query = c[2] == "read",
                            Parameters = c[3].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries),
                            Template = c[4], FollowUp = c[5], Secret = c[6] == "yes"
                        });
                    }
                }
            }
            return catalog;
        }

        static Command Lookup(string action)
        {
            Command c;
            // A null action and an unknown action both raise the same ArgumentException.
            if (action == null || !Catalog.TryGetValue(action, out c)) throw new ArgumentException("Unknown HE-2150UMA-R action.", "action");
            return c;
        }

        internal static bool IsDsp(string action) { return Lookup(action).Dsp; }
        internal static bool IsQuery(string action) { return Lookup(action).Query; }
        internal static bool IsSecret(string action) { return Lookup(action).Secret; }

        internal static string Build(string action, string args)
        {
            var c = Lookup(action);
            return Wire(c, Arguments(c, args));
        }

        internal static string FollowUp(string action, string args)
        {
            var c = Lookup(action);
            // Validation runs before the follow-up check, so bad arguments throw even for actions
            // that have no readback.
            var v = Arguments(c, args);
            // Secret actions get no automatic readback.
            if (c.FollowUp.Length == 0 || c.Secret) return "";
            var f = Lookup(c.FollowUp);
            // For the readback, the already-validated first UserEDID value "1" becomes "4" and any
            // other value becomes "5".
            if (c.Action == "UserEDID") v[0] = v[0] == "1" ? "4" : "5";
            return Wire(f, v);
        }

        static string Wire(Command command, string[] values)
        {
            // The placeholder digit gives the index: {2} gives '2' - '1' = 1, so values[1].
            // Trimming trailing spaces means an empty last value, such as DSPSave's empty note,
            // leaves no stray space before the CRLF.
            return Regex.Replace(command.Template, @"\{([1-3])\}",
                match => values[match.Groups[1].Value[0] - '1']).TrimEnd(' ') + "\r\n";
        }

        static string[] Arguments(Command command, string args)
        {
            args = args ?? "";
            if (args.Length > 2048) throw new ArgumentException("Arguments exceed 2048 characters.");
            // This rejects tabs, CR, LF and all non-ASCII, so no value can end the command line
            // early or start another one.
            foreach (var ch in args) if (ch < 32 || ch > 126) throw new ArgumentException("Use printable ASCII on one line.");
            args = args.Trim(' ');
            string[] v;
            // SetTime keeps the whole string because its fields are separated by commas and may
            // have spaces around them. UserEDID splits into at most two parts: the first token and
            // the spaced hex that follows.
            if (command.Action == "SetTime") v = new[] { args };
            else if (command.Action == "UserEDID") v = args.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            else v = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // DSPSave's note is optional: a single token becomes an empty
            // note, not an error.
            if (command.Action == "DSPSave" && v.Length == 1) v = new[] { v[0], "" };
            // The count must match exactly. Extra tokens are errors and are never ignored.
            if (v.Length != command.Parameters.Length) throw new ArgumentException("Incorrect number of arguments for " + command.Action + ".");
            // v is passed in while it is being rewritten, so a later spec such as audioGain reads
            // the already-normalised values[0].
            for (var i = 0; i < v.Length; i++) v[i] = Validate(command.Parameters[i], v[i], v);
            return v;
        }

        static string Validate(string spec, string text, string[] values)
        {
            var parts = spec.Split(':');
            switch (parts[0])
            {
                case "choice":
                    // Returns the catalog's spelling of the choice rather than the caller's, so
                    // matching ignores case but the output uses the catalog's case.
                    foreach (var choice in parts[1].Split('|')) if (string.Equals(text, choice, StringComparison.OrdinalIgnoreCase)) return choice;
                    throw new ArgumentException("Expected one of " + parts[1] + ".");
                case "integer":
                    // Output is canonical: "007" becomes "7".
                    return Integer(text, int.Parse(parts[1], Invariant), int.Parse(parts[2], Invariant)).ToString(Invariant);
                case "number":
                // number and delta are validated in exactly the same way.
                case "delta":
                    return Number(text, int.Parse(parts[1], Invariant), int.Parse(parts[2], Invariant));
                case "audioGain":
                    // The range depends on the first argument.
                    var lo = values[0] == "1" ? -79 : -60;
                    var hi = values[0] == "2" ? 12 : 0;
                    return Number(text, lo, hi);
                case "ip":
                    return IPv4(text);
                case "word":
                    if (text.Length < int.Parse(parts[1], Invariant) || text.Length > int.Parse(parts[2], Invariant)) throw new ArgumentException("Text length outside permitted range.");
                    return text;
                case "time":
                    return Time(text);
                case "edid":
                    return Edid(text);
                default:
                    // An unrecognised spec kind in the catalog only shows up here, when the action
                    // is used.
                    throw new InvalidDataException("Unknown HE-2150UMA-R argument type.");
            }
        }

        // Strict integer: ASCII digits only - no sign, no radix prefix, no
        // separators, no surrounding whitespace.
        static int Integer(string text, int min, int max)
        {
            int v;
            // The regex rejects signs, spaces and prefixes before parsing. TryParse then catches
            // overflow, such as 99999999999.
            if (!Regex.IsMatch(text, @"\A[0-9]+\z") || !int.TryParse(text, NumberStyles.None, Invariant, out v) || v < min || v > max) throw new ArgumentException("Expected an integer in " + min + ".." + max + ".");
            return v;
        }

        static string Number(string text, int min, int max)
        {
            decimal v;
            if (!Regex.IsMatch(text, @"\A[+-]?[0-9]+(\.[0-9]+)?\z")
                || !decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Invariant, out v)
                || v < min || v > max) throw new ArgumentException("Expected a decimal number in " + min + ".." + max + ".");
            // The format drops a plus sign and trailing zeros: "+1.50" becomes "1.5" and "3.0"
            // becomes "3".
            return v.ToString("0.############################", Invariant);
        }

        static string IPv4(string text)
        {
            var parts = text.Split('.');
            if (parts.Length != 4) throw new ArgumentException("Expected four IPv4 octets.");
            for (var i = 0; i < 4; i++)
            {
                // This caps an octet at three characters, so "0001" is rejected while "010" is
                // accepted and normalised to "10".
                if (parts[i].Length > 3) throw new ArgumentException("IPv4 octet too long.");
                // Reuse Integer so each octet gets the same strict digit-only parse.
                parts[i] = Integer(parts[i], 0, 255).ToString(Invariant);
            }
            return string.Join(".", parts);
        }

        static string Time(string text)
        {
            var v = text.Split(',');
            if (v.Length != 6) throw new ArgumentException("Expected year, month, day, hour, minute, second.");
            // Strict per-field digits via Integer(), then real month-length
            // validation - "2025,02,30,..." must be rejected here, not
            // forwarded as an impossible calendar date.
            var year = Integer(v[0].Trim(), 2025, 2125);
            var month = Integer(v[1].Trim(), 1, 12);
            // The upper bound follows the real calendar: year 2028, month 2 allows days up to 29,
            // while 2025, month 2 allows only 28.
            var day = Integer(v[2].Trim(), 1, DateTime.DaysInMonth(year, month));
            var hour = Integer(v[3].Trim(), 0, 23);
            var minute = Integer(v[4].Trim(), 0, 59);
            var second = Integer(v[5].Trim(), 0, 59);
            // For example, "2025, 03,07,09,05,00" becomes "[2025, 3, 7, 9, 5, 0]".
            return string.Format(Invariant, "[{0}, {1}, {2}, {3}, {4}, {5}]", year, month, day, hour, minute, second);
        }

        static string Edid(string text)
        {
            // Spaces are removed and the text is uppercased, so spacing and letter case in the
            // input do not matter. Exactly 512 hex digits are required, which makes 256 bytes.
            var hex = text.Replace(" ", "").ToUpperInvariant();
            if (!Regex.IsMatch(hex, @"\A[0-9A-F]{512}\z")) throw new ArgumentException("Expected 256 hex bytes of EDID.");
            var bytes = new string[256];
            for (var i = 0; i < 256; i++) bytes[i] = hex.Substring(i * 2, 2);
            // The output is the bytes as uppercase pairs, separated by single spaces and wrapped
            // in brackets, such as "[00 FF ...]".
            return "[" + string.Join(" ", bytes) + "]";
        }
    }
}
