using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeVel.Core.Settings;

/// <summary>
/// Sparse difference between two settings, so that applying it only touches the
/// fields that differ and leaves everything else of the target settings untouched.
/// </summary>
public static class SettingsDiff
{
    /// <summary>
    /// Path runs from the root object to the changed leaf. A null Value means the new value is JSON
    /// null.
    /// </summary>
    public sealed record Change(string[] Path, JsonNode? Value);

    /// <summary>Leaf-level differences between two settings objects.</summary>
    public static List<Change> Changes(EditSettings before, EditSettings after)
    {
        var a = JsonNode.Parse(before.ToJson())!;
        var b = JsonNode.Parse(after.ToJson())!;
        var list = new List<Change>();
        Walk(a, b, [], list);
        return list;
    }

    private static void Walk(JsonNode? a, JsonNode? b, List<string> path, List<Change> list)
    {
        // Only objects are descended into. Arrays and scalars are compared whole, so one changed
        // array element records the entire array.
        if (a is JsonObject ao && b is JsonObject bo)
        {
            // Only keys present in the after object are walked, so a key that exists only in
            // before is never reported.
            foreach (var prop in bo)
            {
                path.Add(prop.Key);
                // A key missing from before compares as null, so a newly added non-null key is
                // recorded as a change.
                Walk(ao.TryGetPropertyValue(prop.Key, out var av) ? av : null, prop.Value, path, list);
                path.RemoveAt(path.Count - 1);
            }
            return;
        }
        // Cloned because a JsonNode can belong to only one parent, and the change must not stay
        // tied to the after tree.
        if (!JsonNode.DeepEquals(a, b))
            list.Add(new Change(path.ToArray(), b?.DeepClone()));
    }

    /// <summary>Apply a sparse diff onto a settings object, returning the result.</summary>
    public static EditSettings Apply(EditSettings target, IReadOnlyList<Change> changes)
    {
        var node = JsonNode.Parse(target.ToJson())!.AsObject();
        foreach (var c in changes)
        {
            if (c.Path.Length == 0) continue;
            JsonObject? cur = node;
            for (int i = 0; i < c.Path.Length - 1; i++)
                cur = cur[c.Path[i]] as JsonObject ?? (cur[c.Path[i]] = new JsonObject()) as JsonObject;
            // Cloned again so the same change list can be applied to many targets.
            if (cur != null) cur[c.Path[^1]] = c.Value?.DeepClone();
        }
        return EditSettings.FromJson(node.ToJsonString(EditSettings.JsonOptions));
    }

    /// <summary>A short summary of what changed: up to four distinct top-level keys.</summary>
    public static string Describe(IReadOnlyList<Change> changes)
        => string.Join(", ", changes.Select(c => c.Path[0]).Distinct().Take(4));
}
