/*
 * Remembers, per server address, one signing key in a JSON file. Get and Set both reread the file
 * under a per-instance lock, and Set rewrites the whole map to a temporary file that is then moved
 * over the original.
 */
using System.Text.Json;
using TaltaTia.Contracts;

namespace TaltaTia.Desktop.Services;

/// <summary>
/// Remembers, per server address, which release key it has been seen to sign with.
///
/// One JSON file, written by swapping in a temporary copy. Holds a public key and
/// nothing else, so protecting it buys nothing; an unreadable file is treated as empty.
/// </summary>
public sealed class FileKeyPinStore(string path) : IKeyPinStore
{
    private readonly object _gate = new();

    public SigningKeyDto? Get(string apiBaseUrl)
    {
        lock (_gate) return Read().GetValueOrDefault(apiBaseUrl);
    }

    public void Set(string apiBaseUrl, SigningKeyDto key)
    {
        lock (_gate)
        {
            var pins = Read();
            pins[apiBaseUrl] = key;

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(pins, new JsonSerializerOptions { WriteIndented = true }));
            // A crash during the write can damage only the .tmp file, and the previous file stays
            // whole until this move.
            File.Move(tmp, path, overwrite: true);
        }
    }

    private Dictionary<string, SigningKeyDto> Read()
    {
        try
        {
            // A file holding JSON null yields no dictionary and falls through to an empty map, and
            // only JsonException is swallowed, so an I/O error still reaches the caller.
            if (File.Exists(path) &&
                JsonSerializer.Deserialize<Dictionary<string, SigningKeyDto>>(File.ReadAllText(path)) is { } pins)
                return new Dictionary<string, SigningKeyDto>(pins, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException) { }

        return new(StringComparer.OrdinalIgnoreCase);
    }
}
