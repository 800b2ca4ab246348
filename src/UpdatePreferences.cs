/*
 * Stores one automatic-checks flag as JSON in update-preferences.json under a caller-given root
 * directory. Reads fall back to true when the file or key is unusable.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PageBridge.Windows;

internal static class UpdatePreferences
{
    private static string PathFor(string root) => Path.Combine(root, "update-preferences.json");
    internal static bool AutomaticallyCheck(string root)
    {
        try
        {
            // A missing file, unreadable JSON, an absent or null key, or a non-boolean value all
            // end as true.
            return JsonNode.Parse(File.ReadAllText(PathFor(root)))?["automaticChecks"]?.GetValue<bool>() ?? true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException)
        {
            return true;
        }
    }
    internal static void SetAutomaticallyCheck(string root, bool enabled)
    {
        Directory.CreateDirectory(root);
        var path = PathFor(root);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, new JsonObject { ["automaticChecks"] = enabled }.ToJsonString());
        // Writing the sibling .tmp file first means a failed write never truncates the real file.
        File.Move(temporary, path, true);
    }
}
