/*
 * Holds the scale connection settings and parses one line of scale output into a reading. Validate
 * checks only the fields that belong to the chosen transport. Parse first detects the ST or SICS
 * shape and checks it against the profile. It then takes the stability flag, splits the number
 * from the unit, and converts grams to kilograms.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;

/// <summary>
/// How the live scale is reached: "COM" (serial port and its line settings) or "TCP" (an address
/// and port that stream ASCII readings). Profile is "ST", "SICS" or "AUTO".
/// </summary>
public sealed class LiveScaleSettings
{
    public string Transport = "COM", ComPort = "COM3", Address = "127.0.0.1", Parity = "None", StopBits = "One", Profile = "AUTO";
    public int TcpPort = 4001, Baud = 9600, DataBits = 8;
    public bool AutoConnect;

    public void Validate()
    {
        if (Transport != "COM" && Transport != "TCP") throw new ArgumentException("Bağlantı türü COM veya TCP olmalı.");
        if (Profile != "ST" && Profile != "SICS" && Profile != "AUTO") throw new ArgumentException("Veri profili geçersiz.");
        if (Transport == "COM")
        {
            if (string.IsNullOrWhiteSpace(ComPort)) throw new ArgumentException("COM portunu seçin.");
            // Only these standard rates are accepted; any other value, such as 14400, throws.
            if (new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 }.Contains(Baud) == false) throw new ArgumentException("Baud değeri geçersiz.");
            if (DataBits != 7 && DataBits != 8) throw new ArgumentException("Veri biti 7 veya 8 olmalı.");
            if (new[] { "None", "Even", "Odd" }.Contains(Parity) == false || new[] { "One", "Two" }.Contains(StopBits) == false) throw new ArgumentException("Parite veya dur biti geçersiz.");
        }
        else
        {
            IPAddress ip;
            // The address is trimmed and a null becomes empty, which fails. Only IPv4 or IPv6
            // literals pass; host names do not.
            if (!IPAddress.TryParse((Address ?? "").Trim(), out ip)) throw new ArgumentException("Terazi IP adresi geçersiz.");
            if (TcpPort < 1 || TcpPort > 65535) throw new ArgumentException("TCP portu 1–65535 olmalı.");
        }
    }
}

/// <summary>One line of the scale's stream. Timestamp is a Stopwatch timestamp of its arrival.</summary>
public sealed class LiveScaleReading
{
    public string Raw = "", Text = "", Unit = "";
    public decimal Value;
    public bool HasWeight, Stable;
    public long Timestamp;
}

/// <summary>
/// Reads the two continuous formats: ST ("ST,GS,+  1.250kg"; US = unstable) and SICS
/// ("S S      1.250 kg"; S D = dynamic). Grams are given in Value as kilograms.
/// </summary>
public static class LiveScaleParser
{
    public static LiveScaleReading Parse(string line, string profile)
    {
        string raw = (line ?? "").Trim();
        if (raw.Length == 0) throw new ArgumentException("Boş terazi satırı.");
        // ST is recognised by a two-letter status and a first comma at index 2. In "ST,GS,+
        // 1.250kg" the comma is at index 2.
        bool st = raw.Length >= 2 && (raw.StartsWith("ST", StringComparison.Ordinal) || raw.StartsWith("US", StringComparison.Ordinal) || raw.StartsWith("OL", StringComparison.Ordinal)) && raw.IndexOf(',') == 2;
        bool sics = raw.StartsWith("S ", StringComparison.Ordinal);
        // AUTO accepts either shape, but a line matching neither is rejected before any number is
        // read.
        if (profile == "ST" && !st || profile == "SICS" && !sics || profile == "AUTO" && !st && !sics) throw new ArgumentException("Terazi verisi seçilen profile uymuyor: " + raw);
        bool stable; string body;
        if (st)
        {
            if (raw.StartsWith("OL", StringComparison.Ordinal)) throw new ArgumentException("Terazi aşırı yük bildiriyor.");
            stable = raw.StartsWith("ST", StringComparison.Ordinal);
            string[] parts = raw.Split(',');
            // The weight is the last comma field, for example "+  1.250kg".
            body = parts[parts.Length - 1];
        }
        else
        {
            // In "S S      1.250 kg", the status becomes "S      1.250 kg": S means stable and D
            // means dynamic. The remainder is the weight.
            string status = raw.Substring(2).TrimStart();
            if (status.Length == 0 || (status[0] != 'S' && status[0] != 'D')) throw new ArgumentException("Terazi ağırlık vermedi: " + raw);
            stable = status[0] == 'S';
            body = status.Substring(1);
        }
        // Spaces are removed, so "+  1.250kg" becomes "+1.250kg". The leading run of digits, dots
        // and signs becomes the number "+1.250" and the rest becomes the unit "kg".
        body = body.Replace(" ", "");
        int end = 0;
        while (end < body.Length && (char.IsDigit(body[end]) || body[end] == '.' || body[end] == '+' || body[end] == '-')) end++;
        string number = body.Substring(0, end), unit = body.Substring(end).Trim();
        decimal value;
        // Invariant culture expects a dot decimal. A comma, as in "1,250", ends the number early,
        // and ",250" then fails as an unknown unit.
        if (number.Length == 0 || !decimal.TryParse(number, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)) throw new ArgumentException("Ağırlık okunamadı: " + raw);
        // An empty unit is allowed, and the value is then taken as it stands.
        if (unit != "" && unit != "kg" && unit != "g") throw new ArgumentException("Bilinmeyen birim: " + unit);
        string text = value.ToString(CultureInfo.InvariantCulture);
        // For "500g", Value is 0.5 while Text "500" and Unit "g" keep the reading as sent.
        // Timestamp is taken when the line is parsed.
        return new LiveScaleReading { Raw = raw, Text = text.TrimStart('+'), Unit = unit, Value = unit == "g" ? value / 1000m : value, HasWeight = true, Stable = stable, Timestamp = Stopwatch.GetTimestamp() };
    }
}
