// Small working replacement for the ModMenu mod: the rows a mod registers, kept per tab, and MenuApi.Invoke(tab, label, choice) to use a row the way a player would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;

namespace ModMenu
{
    public static class MenuApi
    {
        public enum Kind { Button, Choice, Toggle, Setting }

        public sealed class Row
        {
            public string Tab, Label, Tooltip;
            public Kind Kind;
            public bool ShowFlash, CloseMenu, HostOnly, Tuning;
            public string[] Options = new string[0];
            // Null when the row can be used, else why it is greyed out.
            public Func<string> Enabled;
            public ConfigEntryBase Entry;
            internal Func<string> Press;
            internal Func<int, string> Pick;
            internal Func<bool> Get;
            internal Func<bool, string> Set;
        }

        // Rows by tab, in the order they were registered.
        public static readonly Dictionary<string, List<Row>> Tabs = new Dictionary<string, List<Row>>();
        static bool _tuning;

        static void Add(Row r)
        {
            r.Tuning = _tuning;
            if (!Tabs.TryGetValue(r.Tab, out var rows)) Tabs[r.Tab] = rows = new List<Row>();
            rows.RemoveAll(x => x.Label == r.Label);
            rows.Add(r);
        }

        public static void Button(string tab, string label, Func<string> action, bool showFlash = false, bool closeMenu = false,
            Func<string> enabled = null, string tooltip = null)
            => Add(new Row { Tab = tab, Label = label, Kind = Kind.Button, Press = action, ShowFlash = showFlash, CloseMenu = closeMenu, Enabled = enabled, Tooltip = tooltip });

        public static void Choice(string tab, string label, string[] options, Func<int, string> action, bool showFlash = false, bool closeMenu = false,
            Func<string> enabled = null, string tooltip = null)
            => Add(new Row { Tab = tab, Label = label, Kind = Kind.Choice, Options = options, Pick = action, ShowFlash = showFlash, CloseMenu = closeMenu, Enabled = enabled, Tooltip = tooltip });

        public static void Toggle(string tab, string label, Func<bool> get, Func<bool, string> set, bool showFlash = false, bool closeMenu = false,
            Func<string> enabled = null, string tooltip = null)
            => Add(new Row { Tab = tab, Label = label, Kind = Kind.Toggle, Get = get, Set = set, ShowFlash = showFlash, CloseMenu = closeMenu, Enabled = enabled, Tooltip = tooltip });

        public static void Setting(string tab, ConfigEntryBase entry, string label, bool hostOnly = false, Func<string> enabled = null, string tooltip = null)
            => Add(new Row { Tab = tab, Label = label, Kind = Kind.Setting, Entry = entry, HostOnly = hostOnly, Enabled = enabled, Tooltip = tooltip ?? entry?.Description.Description });

        // Rows registered inside go to the menu's tuning page.
        public static void Tuning(Action register)
        {
            _tuning = true;
            try { register(); }
            finally { _tuning = false; }
        }

        public static Row Find(string tab, string label) => Tabs.TryGetValue(tab, out var rows) ? rows.FirstOrDefault(r => r.Label == label) : null;

        // A button runs; a choice takes the option index; a toggle takes the new state (none flips it);
        // a setting takes the new value (none flips a bool). Returns the row's text, or why it is greyed out.
        public static string Invoke(string tab, string label, object choice = null)
        {
            var r = Find(tab, label) ?? throw new ArgumentException("no row '" + label + "' in tab '" + tab + "'");
            var why = r.Enabled?.Invoke();
            if (why != null) return why;
            switch (r.Kind)
            {
                case Kind.Button: return r.Press();
                case Kind.Choice: return r.Pick(Convert.ToInt32(choice ?? 0, CultureInfo.InvariantCulture));
                case Kind.Toggle: return r.Set(choice is bool b ? b : !r.Get());
                default:
                    var type = r.Entry.SettingType;
                    object v = choice == null && type == typeof(bool) ? !(bool)r.Entry.BoxedValue
                        : type.IsInstanceOfType(choice) ? choice
                        : type.IsEnum ? Enum.Parse(type, choice.ToString())
                        : Convert.ChangeType(choice, type, CultureInfo.InvariantCulture);
                    r.Entry.BoxedValue = v;
                    return r.Label + ": " + Convert.ToString(r.Entry.BoxedValue, CultureInfo.InvariantCulture);
            }
        }
    }
}
