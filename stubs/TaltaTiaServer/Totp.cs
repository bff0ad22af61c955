/*
 * STAND-IN server (see Program.cs). RFC 6238 time-based one-time codes as authenticator apps make
 * them: HMAC-SHA-1, 30-second steps, 6 digits, the shared key written in base32 (RFC 4648).
 */
using System.Security.Cryptography;

namespace TaltaTia.Server;

/// <summary>
/// NewSecret draws 20 random bytes and writes them as base32; Code decodes that key, hashes the
/// count of steps since the Unix epoch and cuts the hash down to a number; Check compares a
/// six-character code against the steps before, at and after the given time.
/// </summary>
public static class Totp
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string NewSecret() => ToBase32(RandomNumberGenerator.GetBytes(20));

    public static string Code(string secret, DateTime utc)
    {
        var step = (long)Math.Floor((utc - DateTime.UnixEpoch).TotalSeconds / 30);
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(FromBase32(secret), counter);
        var offset = hash[^1] & 0x0f;
        var value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }

    /// <summary>Accepts the code of this step or its neighbours, for clocks a little apart.</summary>
    public static bool Check(string secret, string? code, DateTime now)
        => code is { Length: 6 } && new[] { -30, 0, 30 }.Any(s => CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(Code(secret, now.AddSeconds(s))), System.Text.Encoding.ASCII.GetBytes(code)));

    private static string ToBase32(byte[] data)
    {
        var sb = new System.Text.StringBuilder();
        for (int bit = 0; bit < data.Length * 8; bit += 5)
        {
            int v = 0;
            for (int i = 0; i < 5; i++)
            {
                int b = bit + i;
                v = (v << 1) | (b < data.Length * 8 ? (data[b / 8] >> (7 - b % 8)) & 1 : 0);
            }
            sb.Append(Alphabet[v]);
        }
        return sb.ToString();
    }

    private static byte[] FromBase32(string text)
    {
        var bits = new List<int>();
        foreach (var c in text.ToUpperInvariant().TrimEnd('='))
        {
            var v = Alphabet.IndexOf(c);
            if (v < 0) continue;
            for (int i = 4; i >= 0; i--) bits.Add((v >> i) & 1);
        }
        var bytes = new byte[bits.Count / 8];
        for (int i = 0; i < bytes.Length * 8; i++) bytes[i / 8] |= (byte)(bits[i] << (7 - i % 8));
        return bytes;
    }
}
