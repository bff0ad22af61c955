/*
 * Reads the built-in showcase: one folder per game under the root, each with a game.json that
 * holds a ShowcaseGame (camelCase names) beside its art. A missing root gives an empty showcase, and
 * a folder whose game.json can't be read is left out.
 */
using System.Text.Json;

namespace TaltaTia.Desktop.Services;

public static class ShowcaseCatalog
{
    /// <summary>The Showcase folder beside the launcher.</summary>
    public static string DefaultRoot => Path.Combine(AppContext.BaseDirectory, "Showcase");

    public static IReadOnlyList<ShowcaseGame> Load(string root)
    {
        if (!Directory.Exists(root)) return [];
        var games = new List<ShowcaseGame>();
        foreach (var dir in Directory.GetDirectories(root).Order(StringComparer.Ordinal))
        {
            var file = Path.Combine(dir, "game.json");
            if (!File.Exists(file)) continue;
            try
            {
                var game = JsonSerializer.Deserialize<ShowcaseGame>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web));
                if (game is not null) games.Add(game with { Root = dir, Slug = game.Slug.Length > 0 ? game.Slug : Path.GetFileName(dir) });
            }
            catch (Exception e) when (e is JsonException or IOException) { }
        }
        return games;
    }
}
