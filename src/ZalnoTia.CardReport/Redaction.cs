using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalnoTia.CardReport
{
    /// <summary>
    /// What the report's header promises: in every line written, the profile
    /// folder, the user name, the computer name and each device instance (a
    /// USB device's instance is its serial number) become &lt;...&gt; tokens.
    /// A name is replaced where it stands as a whole word, in any case, as
    /// Windows compares these names.
    /// </summary>
    internal sealed class Redaction
    {
        private readonly List<KeyValuePair<string, string>> _names = new List<KeyValuePair<string, string>>();
        private int _instances;

        public Redaction(string user, string machine, string profile)
        {
            Add(profile, "<profile>");
            Add(user, "<user>");
            Add(machine, "<computer>");
        }

        /// <summary>Numbered &lt;instance-n&gt; tokens, one for each instance.</summary>
        public string Token(string instance)
        {
            lock (_names)
            {
                foreach (KeyValuePair<string, string> name in _names)
                    if (string.Equals(name.Key, instance, StringComparison.OrdinalIgnoreCase))
                        return name.Value;
                string token = "<instance-" + (++_instances).ToString(CultureInfo.InvariantCulture) + ">";
                Add(instance, token);
                return token;
            }
        }

        public string Apply(string text)
        {
            lock (_names)
                foreach (KeyValuePair<string, string> name in _names)
                    text = Regex.Replace(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(name.Key) + @"(?![\p{L}\p{N}])",
                        name.Value, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return text;
        }

        // The longest first, so that a name inside another is not replaced before it.
        private void Add(string name, string token)
        {
            if (string.IsNullOrEmpty(name))
                return;
            _names.Add(new KeyValuePair<string, string>(name, token));
            _names.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
        }
    }
}
