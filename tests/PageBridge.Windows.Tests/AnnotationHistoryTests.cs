/*
 * Tests AnnotationHistory's undo and redo stacks, which are keyed by document id and source hash,
 * and AnnotationStep's mapping to engine requests. Take(redo, document, hash) returns a step and a
 * version, and Complete with that version moves the step to the opposite stack. Recording a step
 * clears redo, and binding a new hash clears both stacks.
 */
using System.Text.Json.Nodes;
using PageBridge.Windows;
using Xunit;

namespace PageBridge.Windows.Tests;

public class AnnotationHistoryTests
{
    /// <summary>
    /// A step with no before state and a highlight after it, i.e. an added highlight.
    /// </summary>
    private static AnnotationStep Add(string id) => new(null, new JsonObject { ["id"] = id, ["kind"] = "highlight" });

    [Fact]
    public void UndoAndRedoFollowStackOrder()
    {
        var history = new AnnotationHistory();
        AnnotationStep first = Add("a"), second = Add("b");
        history.Record("d", "h", first);
        history.Record("d", "h", second);
        // false selects the undo stack; the returned version ties the later Complete to the
        // history as it was at take time.
        var (step, version) = history.Take(false, "d", "h")!.Value;
        Assert.Same(second, step);
        history.Complete(false, step, version);
        Assert.Same(first, history.Take(false, "d", "h")!.Value.Step);
        // Completing the undo of second made it redoable; first was taken but never completed, so
        // redo returns second.
        Assert.Same(second, history.Take(true, "d", "h")!.Value.Step);
        Assert.Null(history.Take(false, "other", "h"));
        Assert.Null(history.Take(false, "d", "other"));
        // Recording a new step empties the redo stack.
        history.Record("d", "h", Add("c"));
        Assert.Null(history.Take(true, "d", "h"));
    }

    [Fact]
    public void StaleCompleteIsIgnoredAndNewHashDropsStacks()
    {
        var history = new AnnotationHistory();
        history.Record("d", "h", Add("a"));
        var (step, version) = history.Take(false, "d", "h")!.Value;
        // This Record happens between Take and Complete, so the taken version is stale: Complete
        // changes nothing and redo stays empty.
        history.Record("d", "h", Add("b"));
        history.Complete(false, step, version);
        Assert.Null(history.Take(true, "d", "h"));
        // Binding the same document and hash keeps the stacks, so an undo step is still there.
        history.Bind("d", "h");
        Assert.NotNull(history.Take(false, "d", "h"));
        // A different hash drops both stacks.
        history.Bind("d", "h2");
        Assert.Null(history.Take(false, "d", "h2"));
    }

    [Fact]
    public void RequestBuildsSaveDeleteAndUpdate()
    {
        var note = new JsonObject { ["id"] = "n1", ["kind"] = "note", ["note"] = "x" };
        // A null before with an after gives save_annotation; a before with a null after gives
        // delete by id; both set gives update with the after object, and each request carries
        // document_id and source_sha256.
        var (method, request) = AnnotationStep.Request("d", "h", null, note);
        Assert.Equal("save_annotation", method);
        Assert.Equal("n1", (string?)request["annotation"]?["id"]);
        (method, request) = AnnotationStep.Request("d", "h", note, null);
        Assert.Equal("delete_annotation", method);
        Assert.Equal("n1", (string?)request["annotation_id"]);
        (method, request) = AnnotationStep.Request("d", "h", note, new JsonObject { ["id"] = "n1", ["note"] = "y" });
        Assert.Equal("update_annotation", method);
        Assert.Equal("y", (string?)request["annotation"]?["note"]);
        Assert.Equal("d", (string?)request["document_id"]);
        Assert.Equal("h", (string?)request["source_sha256"]);
        // Labels combine the action and the annotation kind, shown here for an added highlight and
        // a deleted note.
        Assert.Equal("添加高亮", Add("a").Label);
        Assert.Equal("删除笔记", new AnnotationStep(note, null).Label);
    }
}
