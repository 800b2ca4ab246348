/*
 * Adds highlight or underline annotations from the current PDF text selection through a backend
 * call, picks PDF files to import or a path to save to, and shows content dialogs one at a time.
 * ShowDialogAsync queues dialogs behind a shared gate and returns None once the window has closed.
 * After each backend await, the annotation flow checks the selection generation and the selected
 * document before it applies the result. The nested glossary library saves edits only when the
 * fields differ from the last loaded snapshot. It also rebuilds its list from the backend, then
 * reselects an entry and loads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.Storage.Pickers;

namespace PageBridge.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The status line treats "highlight" as a highlight and any other kind as an underline.
    /// </summary>
    private async Task AddAnnotationAsync(string kind)
    {
        PdfSelection selection;
        // The assignment inside the condition captures the selection only when a document is
        // selected.
        if (selected == null || (selection = originalPages.Selection) == null)
        {
            status.Text = "请先在 PDF 中拖动选择文字，再添加高亮或下划线。";
            return;
        }
        string documentId = Text(selected, "id");
        // Generation and document id are captured before the await so a stale response can be
        // detected afterwards.
        int generation = selectionGeneration;
        // Annotation ids known before the save, used later to spot the newly created one.
        HashSet<string> known = savedAnnotations.Select((JsonNode a) => Text(a, "id")).ToHashSet();
        JsonNode result = await backend.CallAsync("save_annotation", new JsonObject
        {
            ["document_id"] = documentId,
            ["source_sha256"] = selection.SourceHash,
            ["annotation"] = new JsonObject
            {
                ["kind"] = kind,
                ["page"] = selection.Page,
                ["regions"] = selection.Regions,
                ["selected_text"] = selection.Text,
                ["note"] = ""
            }
        });
        // If the selection changed or another document was selected during the call, the result is
        // dropped with no record, refresh or status update.
        if (generation != selectionGeneration || documentId != Text(selected, "id"))
        {
            return;
        }
        // The new annotation is the last returned one whose id was not known before. With known
        // {a, b} and returned [a, b, c], that is c. It is null if nothing new came back.
        RecordAnnotationStep(documentId, result, null, result?["annotations"]?.AsArray().LastOrDefault(a => !known.Contains(Text(a, "id"))));
        AcceptAnnotations(Text(result, "source_sha256"), result?["annotations"]?.AsArray() ?? new JsonArray());
        // Clears only the selection that was saved, so a newer selection made during the await is
        // kept.
        if (ReferenceEquals(originalPages.Selection, selection))
        {
            originalPages.ClearSelection();
        }
        await annotationsPanel.RefreshAsync();
        status.Text = kind == "highlight" ? "已添加高亮" : "已添加下划线";
    }

    private async Task ImportPdfAsync()
    {
        IReadOnlyList<PickFileResult> files = await new FileOpenPicker(AppWindow.Id)
        {
            FileTypeFilter = { ".pdf" }
        }.PickMultipleFilesAsync();
        await ImportPathsAsync(files.Select((PickFileResult file) => file.Path));
    }

    private async Task<string?> PickSavePathAsync(string name, string kind, string extension)
    {
        PickFileResult file = await new FileSavePicker(AppWindow.Id)
        {
            SuggestedFileName = name,
            DefaultFileExtension = extension,
            FileTypeChoices = { { kind, new List<string> { extension } } }
        }.PickSaveFileAsync();
        // Null when the picker returns no file.
        return file?.Path;
    }

    private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        // The shared gate makes dialogs wait their turn. The finally block releases it even when
        // showing fails.
        await dialogs.WaitAsync();
        try
        {
            if (windowClosed)
            {
                return ContentDialogResult.None;
            }
            dialog.RequestedTheme = root.ActualTheme;
            return await dialog.ShowAsync();
        }
        catch (Exception) when (windowClosed)
        {
            return ContentDialogResult.None;
        }
        finally
        {
            dialogs.Release();
        }
    }

    private sealed partial class GlossaryLibrary
    {
        public async Task<bool> SaveAsync()
        {
            // Returns true without a backend call when nothing is loaded, the glossary is builtin,
            // or name, text and both languages all match the snapshot.
            if (loadedId == null || loadedBuiltin || nameBox.Text == loadedName && textBox.Text == loadedText && MainWindow.PickerValue(sourcePicker) == loadedSource && MainWindow.PickerValue(targetPicker) == loadedTarget)
            {
                return true;
            }
            try
            {
                // The text is normalised by GlossaryText only for sending. loadedText keeps the
                // raw box text so the next comparison still matches.
                JsonNode result = await owner.backend.CallAsync("glossary_update", new JsonObject
                {
                    ["glossary_id"] = loadedId,
                    ["name"] = nameBox.Text,
                    ["text"] = MainWindow.GlossaryText(textBox.Text),
                    ["source_language"] = MainWindow.PickerValue(sourcePicker),
                    ["target_language"] = MainWindow.PickerValue(targetPicker)
                });
                // The name shown is the one the backend returns, which may differ from what was
                // typed.
                nameBox.Text = MainWindow.Text(result, "name");
                loadedName = nameBox.Text;
                loadedText = textBox.Text;
                loadedSource = MainWindow.PickerValue(sourcePicker);
                loadedTarget = MainWindow.PickerValue(targetPicker);
                // Renames the first TextBlock of the selected row, the name line built in
                // ReloadAsync, without rebuilding the list.
                if (list.SelectedItem is ListViewItem { Content: StackPanel content } && content.Children[0] is TextBlock textBlock)
                {
                    textBlock.Text = loadedName;
                }
                return true;
            }
            catch (Exception e)
            {
                // Returning false tells the caller the save did not happen.
                Failure(e);
                return false;
            }
        }

        public async Task ReloadAsync(string selectId)
        {
            JsonNode result = await owner.backend.CallAsync("glossaries");
            // suppress stays true while items are cleared, refilled and reselected. It is reset
            // before LoadAsync runs.
            suppress = true;
            list.Items.Clear();
            foreach (JsonNode item in result?["glossaries"]?.AsArray() ?? new JsonArray())
            {
                StackPanel stackPanel = new StackPanel
                {
                    Spacing = 1.0,
                    Padding = new Thickness(0.0, 4.0, 0.0, 4.0)
                };
                stackPanel.Children.Add(new TextBlock
                {
                    Text = MainWindow.Text(item, "name"),
                    FontSize = 13.0,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                // The second line shows the entry count, or 0 if missing, plus a builtin marker.
                stackPanel.Children.Add(new TextBlock
                {
                    Text = $"{item?["entries"]?.GetValue<int>() ?? 0} 条" + (MainWindow.Flag(item, "builtin") ? " · 内置" : ""),
                    FontSize = 11.0,
                    Opacity = 0.6
                });
                list.Items.Add(new ListViewItem
                {
                    Content = stackPanel,
                    Tag = MainWindow.Text(item, "id")
                });
            }
            // Falls back to the first item when selectId is not found. With an empty list it is
            // null, and LoadAsync receives null.
            ListViewItem listViewItem = list.Items.OfType<ListViewItem>().FirstOrDefault(i => (string)i.Tag == selectId) ?? list.Items.OfType<ListViewItem>().FirstOrDefault();
            list.SelectedItem = listViewItem;
            suppress = false;
            await LoadAsync(listViewItem?.Tag as string);
        }
    }
}
