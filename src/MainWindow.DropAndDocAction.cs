/*
 * Imports PDF files dropped onto the window and sends document actions to the backend, reloading
 * the view after each action.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using System.Text.Json.Nodes;
using Windows.ApplicationModel.DataTransfer;

namespace PageBridge.Windows;

public sealed partial class MainWindow : Window
{
    private async void Drop(object sender, DragEventArgs e)
    {
        await Attempt(async () =>
        {
            // Drops that carry no files, such as plain text, end here without importing anything.
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            // The extension check ignores case, so "Scan.PDF" is imported; other files are skipped
            // silently.
            var files = (await e.DataView.GetStorageItemsAsync()).Where(f => f.Path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).Select(f => f.Path);
            await ImportPathsAsync(files);
        });
    }

    // 文档操作反馈：变更后直接刷新列表与详情（后端单一真状态）。
    private async Task DocAction(string id, string action, JsonNode? value = null)
    {
        await backend.CallAsync(action, new JsonObject { ["document_id"] = id, ["value"] = value });
        // The reload waits for the backend call to finish.
        await ReloadAsync(Text(selected, "id"));
    }
}
