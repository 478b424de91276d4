using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal static class AccountSetupLink {
    /// <summary>
    /// Saves the account settings of a mittmail: link for the mail service, or throws and saves
    /// nothing when the link is not a query of name=value pairs.
    /// </summary>
    public static void Enqueue(string dataDir, string link) {
        int query = link.IndexOf('?');
        // Without a query the link carries no settings at all.
        if (query < 0 || query == link.Length - 1) throw new FormatException("The setup link has no settings.");
        Dictionary<string, string> settings = new Dictionary<string, string>();
        foreach (string pair in link.Substring(query + 1).Split('&')) {
            int equals = pair.IndexOf('=');
            // Every pair needs a name and an '=', and a name may be given only once, so no setting
            // silently overrides another.
            if (equals <= 0) throw new FormatException("The setup link has a pair without a name or value.");
            string name = Decode(pair.Substring(0, equals));
            if (settings.ContainsKey(name)) throw new FormatException("The setup link names " + name + " twice.");
            settings[name] = Decode(pair.Substring(equals + 1));
        }
        string requests = Path.Combine(dataDir, "account-setup-requests");
        Directory.CreateDirectory(requests);
        // Tick-prefixed names sort in arrival order, and the .tmp rename keeps the service from
        // reading a half-written file, as with compose requests.
        string target = Path.Combine(requests, DateTime.UtcNow.Ticks + "-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(target + ".tmp", new JavaScriptSerializer().Serialize(settings), new UTF8Encoding(false));
        File.Move(target + ".tmp", target);
    }

    private static string Decode(string text) {
        List<byte> bytes = new List<byte>();
        for (int i = 0; i < text.Length; i++) {
            // A '%' must start two hex digits; anything else is a broken escape, not a literal.
            if (text[i] == '%') {
                if (i + 2 >= text.Length || !Uri.IsHexDigit(text[i + 1]) || !Uri.IsHexDigit(text[i + 2])) throw new FormatException("The setup link has a broken escape.");
                bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                i += 2;
            } else {
                // Plain text runs up to the next escape, so characters outside ASCII keep their
                // surrogate pairs; '+' stands for a space, as in any URL-encoded query.
                int next = text.IndexOf('%', i);
                if (next < 0) next = text.Length;
                bytes.AddRange(Encoding.UTF8.GetBytes(text.Substring(i, next - i).Replace('+', ' ')));
                i = next - 1;
            }
        }
        // Escapes must spell valid UTF-8, and no setting may hold a line break or NUL.
        string decoded = new UTF8Encoding(false, true).GetString(bytes.ToArray());
        if (decoded.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new FormatException("The setup link holds a line break or NUL.");
        return decoded;
    }
}
