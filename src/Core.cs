/*
 * Converts product quantities between typed units and whole grams, reads and formats money using
 * the regional symbol and decimal count, and turns timestamp text into clock, date and
 * elapsed-time strings. Weights keeps every quantity as an integer gram count: Normalize maps a
 * spelling to a key of the gram table, GramsPer scales by it, and Amount bills from grams back in
 * the chosen unit. Money reads AppState.Regional at each call, and TimeText builds its labels
 * through Lang.L.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalriBex.Catering {
// ---------- weights ----------
internal static class Weights {
    // grams per one of each unit, the forms a product's `unit` can take
    static readonly Dictionary<string,double> Grams = new Dictionary<string,double> {
        {"g",1},{"kg",1000},{"oz",28.349523125},{"lb",453.59237},
        {"jin",500},{"liang",50},{"catty",604.78982},{"tael",37.799366256}};

    /// <summary>
    /// Every alias value is a key of Grams, so a matched alias always resolves to a known unit.
    /// </summary>
    static readonly Dictionary<string,string> Aliases = new Dictionary<string,string>{
        {"克","g"},{"gram","g"},{"grams","g"},{"公斤","kg"},{"千克","kg"},{"kilogram","kg"},
        {"磅","lb"},{"lbs","lb"},{"pound","lb"},{"盎司","oz"},{"ounce","oz"},
        {"斤","jin"},{"市斤","jin"},{"两","liang"},{"市两","liang"},{"港斤","catty"},{"港两","tael"}};

    // map aliases and spellings to the stored key, unknown units fall back to kg
    public static string Normalize(string unit) {
        var u = (unit ?? "").Trim();
        if (u.Length == 0) return "kg";
        string m;
        // The exact lookup comes first so that the alias keys match as written.
        if (Aliases.TryGetValue(u, out m)) return m;

        // The lowercase retry lets case variants resolve, e.g. "KG" misses both alias lookups but
        // is a gram key once lowercased.
        var k = u.ToLowerInvariant();
        if (Aliases.TryGetValue(k, out m)) return m;
        // Anything in neither table, such as "pcs", falls back to kg.
        return Grams.ContainsKey(k) ? k : "kg";
    }

    public static double GramsPer(string unit) {
        double g;
        return Grams.TryGetValue(Normalize(unit), out g) ? g : 1000;
    }

    // always stored in grams, a gram being indivisible
    public static int ToGrams(decimal qty, string unit) {
        // Zero or negative quantities store as 0 grams; otherwise the result rounds to the nearest
        // gram, e.g. 1.5 jin gives 1.5 × 500 = 750 g.
        if (qty <= 0) return 0;
        return (int)Math.Round((double)qty * GramsPer(unit));
    }
    public static decimal FromGrams(int grams, string unit) {
        // Divides back and keeps three decimals, e.g. 750 g in lb is 750 / 453.59237 = 1.653.
        return Math.Round((decimal)((double)grams / GramsPer(unit)), 3);
    }

    // readable, precise enough to use on a receipt
    public static string Format(int grams, string unit) {
        var u = Normalize(unit);
        // The "0.###" pattern drops trailing zeros, so 750 g in kg prints "0.75 kg", always with
        // the normalized key rather than the typed alias.
        return FromGrams(grams, u).ToString("0.###", CultureInfo.InvariantCulture) + " " + u;
    }

    // billed in the unit, but always from grams
    public static decimal Amount(decimal unitPrice, int grams, string unit) {
        if (grams <= 0) return 0;
        // The price is per unit, so grams are divided down first, e.g. 12.00 per jin for 750 g
        // gives 12 × 750 / 500 = 18.00, with midpoints rounding away from zero.
        return Math.Round(unitPrice * grams / (decimal)GramsPer(unit), 2, MidpointRounding.AwayFromZero);
    }
}

// ---------- money ----------
internal static class Money {
    // takes the number out of whatever it was typed in, so "$1,234", "1234.5" and "1234" all work
    public static decimal Parse(string text) {
        if (string.IsNullOrWhiteSpace(text)) return 0m;
        // Every character other than digits, dot and minus is dropped, so "$1,234" becomes "1234";
        // blank text, or text that still fails to parse, gives 0.
        var clean = new StringBuilder();
        foreach (char c in text.Trim())
            if (char.IsDigit(c) || c == '.' || c == '-') clean.Append(c);
        decimal v;
        return decimal.TryParse(clean.ToString(), NumberStyles.Number,
            CultureInfo.InvariantCulture, out v) ? v : 0m;
    }

    public static decimal Round(decimal v) {
        return Math.Round(v, AppState.Regional.Decimals, MidpointRounding.AwayFromZero);
    }
    public static string Text(decimal v) {
        // Always two decimals with a dot, whatever the regional settings, e.g. 3.005 gives "3.01".
        return Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
    }
    public static string Show(decimal v) {
        var d = AppState.Regional.Decimals;
        // With 2 decimals the pattern is "#,0.00", so -1234.5 prints as the minus, then the
        // symbol, then 1,234.50.
        var fmt = d <= 0 ? "#,0" : "#,0." + new string('0', d);
        var neg = v < 0 ? "-" : "";
        return neg + AppState.Regional.Symbol + Math.Abs(Round(v)).ToString(fmt, CultureInfo.InvariantCulture);
    }
    public static string Input(decimal v) {
        var d = AppState.Regional.Decimals;
        // Same rounding as Show but without symbol or group separators.
        return Round(v).ToString(d <= 0 ? "0" : "0." + new string('0', d), CultureInfo.InvariantCulture);
    }
}

// ---------- time ----------
internal static class TimeText {
    public static DateTime? Parse(string raw) {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        DateTimeOffset dto;
        // Text without an offset is taken as local time; text with one is converted to local.
        if (DateTimeOffset.TryParse(raw.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out dto)) return dto.LocalDateTime;
        return null;
    }

    public static string Clock(string raw) {
        var d = Parse(raw);
        return d == null ? "" : d.Value.ToString("HH:mm");
    }
    public static string Full(string raw) {
        var d = Parse(raw);
        // Unparsable text is returned as given, where Clock returns an empty string.
        return d == null ? (raw ?? "") : d.Value.ToString("yyyy-MM-dd HH:mm");
    }

    // how long ago, for the kitchen board
    public static string Since(string raw) {
        var d = Parse(raw);
        if (d == null) return "";
        // Future timestamps clamp to 0 minutes, and partial minutes are truncated.
        return Minutes((int)Math.Max(0, (DateTime.Now - d.Value).TotalMinutes));
    }
    public static string Minutes(int min) {
        if (min < 60) return min + Lang.L(" 分钟", " 分鐘", " min");
        // E.g. 135 minutes gives 2 hours and 15 minutes.
        var h = min / 60; var m = min % 60;
        return h + Lang.L(" 小时 ", " 小時 ", " h ") + m + Lang.L(" 分", " 分", " m");
    }
}
}
