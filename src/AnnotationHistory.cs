/*
 * Keeps undo and redo stacks of annotation changes for one document, where each step holds the
 * annotation's JSON before and after the change. A caller records a step after a change succeeds
 * and uses Take to peek at the next step along with the current version. It then builds the engine
 * call with AnnotationStep.Request and calls Complete once that call is done. The version counter
 * makes Complete ignore a step if anything was recorded, completed or cleared in between.
 */
using System.Text.Json.Nodes;

namespace PageBridge.Windows;

/// <summary>A step between two states of one annotation; null means the annotation is absent.</summary>
internal sealed record AnnotationStep(JsonObject? Before, JsonObject? After)
{
    /// <summary>
    /// The kind name comes from After, or from Before for a deletion; an edit, where both states
    /// exist, always uses the note word regardless of kind.
    /// </summary>
    public string Label => (Before is null ? "添加" : After is null ? "删除" : "编辑")
        + (Before is not null && After is not null ? "笔记" : KindName((After ?? Before)?["kind"]?.GetValue<string>()));

    internal static string KindName(string? kind) => kind switch
    {
        "highlight" => "高亮", "underline" => "下划线", "note" => "笔记", "bookmark" => "书签", _ => "批注"
    };

    /// <summary>The engine method and request that turn state <paramref name="from"/> into <paramref name="to"/>.</summary>
    public static (string Method, JsonObject Request) Request(string id, string hash, JsonObject? from, JsonObject? to)
    {
        var request = new JsonObject { ["document_id"] = id, ["source_sha256"] = hash };
        // A null target means undoing an add or redoing a delete, so the request names the
        // annotation by the id of the state being removed.
        if (to is null)
        {
            request["annotation_id"] = from?["id"]?.GetValue<string>() ?? "";
            return ("delete_annotation", request);
        }
        request["annotation"] = to.DeepClone();
        return (from is null ? "save_annotation" : "update_annotation", request);
    }
}

/// <summary>Undo and redo stacks of annotation steps for one document id and source hash.</summary>
internal sealed class AnnotationHistory
{
    private readonly Stack<AnnotationStep> undo = new(), redo = new();
    private string id = "", hash = "";
    private int version;

    public void Bind(string id, string hash)
    {
        if (id == this.id && hash == this.hash) return;
        Clear();
        this.id = id;
        this.hash = hash;
    }

    public void Record(string id, string hash, AnnotationStep step)
    {
        Bind(id, hash);
        undo.Push(step);
        redo.Clear();
        version++;
    }

    public (AnnotationStep Step, int Version)? Take(bool redo, string id, string hash)
        => id == this.id && hash == this.hash && (redo ? this.redo : undo).TryPeek(out var step) ? (step, version) : null;

    public void Complete(bool redo, AnnotationStep step, int version)
    {
        var (from, to) = redo ? (this.redo, undo) : (undo, this.redo);
        // Returns without moving anything when the stacks changed since Take, that is, when the
        // version moved or the top is no longer the same step object.
        if (version != this.version || !from.TryPeek(out var top) || !ReferenceEquals(top, step)) return;
        to.Push(from.Pop());
        this.version++;
    }

    public void Clear()
    {
        undo.Clear();
        redo.Clear();
        id = hash = "";
        version++;
    }
}

internal static class CloudTagManager
{
    /// <summary>Tag carried by annotations synced from another device.</summary>
    internal const string Tag = "cloud-sync";
}
