/*
 * Loads the document library from the backend, shows it as a filtered list, and opens a chosen
 * document into the original-page pane and the structured reading pane. ReloadAsync fetches
 * documents and folders, RefreshList rebuilds the list, and OpenAsync binds the selection before
 * calling RenderAsync and then LoadReadingAsync. The loading and bindingPages flags mute list and
 * reader events while code is changing the controls. The selectionGeneration and renderGeneration
 * counters make older async work stop once newer work has begun. Page changes go through
 * RememberReading into pendingReading, which a timer flushes to the backend; translation runs use
 * translationPreparing and translationCancellation so only one run is active.
 */
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.Storage.Pickers;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using global::Windows.Storage;
using global::Windows.UI;
using global::Windows.Storage.Streams;
using Windows.Foundation;
using Path = System.IO.Path;

namespace PageBridge.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Reloads both collections, then reopens selectId if it exists and is not trashed, or
    /// reconciles the selection. With no selectId and nothing selected, it opens the first document
    /// that is not trashed.
    /// </summary>
    async Task ReloadAsync(string selectId = null)
    {
        // A null backend result becomes an empty array, so the list code never sees null.
        documents = (JsonArray)await backend.CallAsync("list") ?? new();
        folders = (JsonArray)await backend.CallAsync("folders") ?? new();
        // If the current filter no longer resolves, for example a deleted folder id, the view
        // falls back to "all".
        if (FilterName(libraryFilter) is null) libraryFilter = "all";
        RefreshList(); RefreshNavigation();
        if (selectId is not null)
        {
            var selectedDocument = documents.OfType<JsonObject>().FirstOrDefault(x => Text(x,"id")== selectId);
            if (selectedDocument is not null && !Flag(selectedDocument,"trashed")) await OpenAsync(selectedDocument);
            else await ReconcileSelectionAsync();
        }
        else if(selected is null)
        {
            var doc=documents.OfType<JsonObject>().FirstOrDefault(x => !Flag(x,"trashed")); if(doc is not null) await OpenAsync(doc);
        }
    }
    void RefreshList()
    {
        // Setting loading blocks re-entry. Clearing Items and setting SelectedItem raise list
        // events that would otherwise call back in.
        if(loading)return;
        var query=search.Text.Trim(); loading=true; library.Items.Clear();
        foreach(var doc in SortedDocuments())
            if(InFilter(doc,libraryFilter)&&Text(doc,"name").Contains(query,StringComparison.CurrentCultureIgnoreCase))
            { library.Items.Add(new ListViewItem{ Content=DocumentCard(doc),Tag=doc,HorizontalContentAlignment=HorizontalAlignment.Stretch,Padding=new Thickness(4,3,4,3), CornerRadius=new CornerRadius(7),Margin=new Thickness(0,2,0,2),ContextFlyout=DocumentMenu(doc),Resources={["ListViewItemBackgroundSelected"]=new SolidColorBrush(Color.FromArgb(36,10,132,255)),["ListViewItemBackgroundSelectedPointerOver"]=new SolidColorBrush(Color.FromArgb(48,10,132,255)),["ListViewItemSelectionIndicatorBrush"]=Clear,["ListViewItemSelectionIndicatorBrushPointerOver"]=Clear,["ListViewItemSelectionIndicatorBrushPressed"]=Clear}}); if(Text(doc,"id")==Text(selected,"id")) library.SelectedItem=library.Items[^1]; }
        loading=false;
    }
    /// <summary>
    /// "completed" and "partial" only get their labels when reading_path is non-empty. Otherwise
    /// they fall through to the default label, like an unknown status.
    /// </summary>
    static string StatusName(JsonObject doc)=> Text(doc,"status") switch{"completed"when Text(doc,"reading_path")!=""=>"已完成","partial"when Text(doc,"reading_path")!=""=>"部分完成","running"=>"翻译中","failed"=>"翻译失败","cancelled"=>"已取消",_=>"未翻译"};
    async Task OpenAsync(JsonObject doc)
    {
        // Each call takes a new generation number. If another OpenAsync starts during an await,
        // this one sees a mismatch and stops.
        var generation = ++selectionGeneration;
        if(!await CloseSettingsAsync()||generation!=selectionGeneration)return;
        await UnbindDocumentAsync();
        if(generation!=selectionGeneration)return;
        // A viewport anchor is kept only when the same document is reopened; switching documents
        // starts from the stored page.
        var retainedPosition=Text(selected,"id")==Text(doc,"id")
            ? (ContinuousPdfPane.Anchor?)ActiveReadingPosition : null;
        if(Text(selected,"id")!=Text(doc,"id"))annotationHistory.Clear();
        // Stays true until RenderAsync finishes, so reader position events raised while binding
        // are not saved as reading progress.
        bindingPages=true;
        // A missing page_count gives Maximum 1. A current_page of 0 with 12 pages clamps to 1.
        // Mode 2 needs a reading, so without one it drops to mode 0.
        selected=doc;loading=true;title.Text=Path.GetFileNameWithoutExtension(Text(doc,"name"));subtitle.Text=$"{LanguageName(Text(doc,"source_language"))} → {LanguageName(Text(doc,"target_language"))} · {doc["page_count"]} 页";ResetStructuredReading(); if(mode.SelectedIndex==2&&!HasReading)mode.SelectedIndex=0;page.Maximum=Math.Max(1,doc["page_count"]?.GetValue<int>()??1);page.Value=Math.Clamp(doc["current_page"]?.GetValue<int>()??1,1,page.Maximum);pageCount.Text=$"/ {page.Maximum} 页";
        loading=false;RefreshList();UpdateDocumentState();await RenderAsync(retainedPosition);
        if(generation==selectionGeneration)await LoadReadingAsync();
    }
    async Task RenderAsync(ContinuousPdfPane.Anchor? retainedPosition)
    {
        if(selected is null)return;
        // The selected document is captured before awaiting, so a later selection change cannot
        // mix ids into this render.
        var generation=++renderGeneration;var doc=selected;var id=Text(doc,"id");var targetPage=Math.Clamp((int)page.Value,1,(int)page.Maximum);
        bindingPages=true;
        try
        {
            await originalPages.BindAsync(id,id+"/original/"+Text(doc,"input_path"),targetPage);
            // A newer render started during BindAsync; this one stops and lets the newer one
            // finish.
            if(generation!=renderGeneration)return;
            ApplyStructuredVisibility();
            await RefreshStructuredPageAsync();
            if(retainedPosition is {} position)
            {
                if(HasReading)structuredReading.MoveTo(position);
                originalPages.MoveTo(position);
            }
        }
        finally
        {
            // Only the latest render clears bindingPages, so an older render cannot unmute events
            // while a newer one is still binding.
            if(generation==renderGeneration)bindingPages=false;
        }
        if(generation==renderGeneration)RememberReading(id,Math.Clamp((int)page.Value,1,(int)page.Maximum));
    }
    void ApplyMode()
    {
        // The position is read before the columns change, so the same spot can be restored in the
        // new layout.
        var retainedPosition=ActiveReadingPosition;
        var wasBinding=bindingPages;
        bindingPages=true;
        try
        {
            ResetDocumentSearch();UpdateModeButtons();
            // Mode 0 shows only the original pane, mode 2 only the structured pane, and mode 1
            // shows both side by side.
            leftPane.Visibility=mode.SelectedIndex==2?Visibility.Collapsed:Visibility.Visible;
            rightPane.Visibility=mode.SelectedIndex==0?Visibility.Collapsed:Visibility.Visible;
            originalPages.SetActive(mode.SelectedIndex!=2);
            structuredReading.SetActive(mode.SelectedIndex!=0&&HasReading);
            reader.ColumnDefinitions[0].Width=mode.SelectedIndex==2?new GridLength(0):new GridLength(1,GridUnitType.Star);
            reader.ColumnDefinitions[1].Width=mode.SelectedIndex==0?new GridLength(0):new GridLength(1,GridUnitType.Star);
            structuredActive=HasReading&&mode.SelectedIndex==2;
            // While an open or render is binding, RenderAsync does the positioning, so moving here
            // would fight it.
            if(wasBinding||selected is null)return;
            // Forces layout so the panes have their new widths before MoveTo works out scroll
            // offsets.
            reader.UpdateLayout();
            if(structuredActive)structuredReading.MoveTo(retainedPosition);
            else
            {
                originalPages.MoveTo(retainedPosition);
                if(mode.SelectedIndex==1&&sync.IsOn&&HasReading)structuredReading.MoveTo(retainedPosition);
            }
        }
        finally { bindingPages=wasBinding; }
    }
    void JumpToPage(int value)
    {
        // An out-of-range value such as 0 or 99 on a 40-page document becomes 1 or 40.
        value=Math.Clamp(value,1,(int)page.Maximum);
        // Explicit navigation targets a page top; reading movement below
        // preserves its exact viewport anchor.
        if(HasReading&&structuredActive)structuredReading.Jump(value);
        else originalPages.Jump(value);
        // In side-by-side mode with sync on, both panes jump to the same page top.
        if(sync.IsOn&&mode.SelectedIndex==1&&HasReading)
        {
            originalPages.Jump(value);
            structuredReading.Jump(value);
        }
        if(selected is not null)RememberReading(Text(selected,"id"),value);
        UpdateNavigationPage();
    }
    void ReaderPositionChanged(ContinuousPdfPane pane)
    {
        // Skips events raised by binding or while nothing is open. Only user scrolling reaches
        // SynchronizeReaders and AcceptReadingPosition.
        if(bindingPages||selected is null)return;
        // Structured construction/content events are not user reading input.
        if(HasReading&&structuredActive)return;
        SynchronizeReaders();
        AcceptReadingPosition(pane.CurrentPage);
    }
    void RememberReading(string id,int value)
    {
        // The visible page is correct before the debounced backend write
        // completes; later library/document updates must not restore an older
        // integer page.
        foreach(var doc in documents.OfType<JsonObject>().Where(d=>Text(d,"id")==id))doc["current_page"]=value;
        // selected may be a separate object from the list entry, so it is updated as well.
        if(selected is not null&&Text(selected,"id")==id)selected["current_page"]=value;
        // Only the newest page per document is kept; earlier unsent values are overwritten.
        pendingReading[id]=value;
        if(readingTimer is null)
        {
            // Created on first use and repeating. Start on each call wakes it again after
            // PersistReadingAsync has stopped it.
            readingTimer=DispatcherQueue.CreateTimer();readingTimer.IsRepeating=true;readingTimer.Interval=TimeSpan.FromMilliseconds(350);
            // A tick that lands while a save is in progress is skipped instead of queued.
            readingTimer.Tick+=async(_,_)=>{if(!savingReading)await PersistReadingAsync();};
        }
        readingTimer.Start();
    }
    async Task PersistReadingAsync()
    {
        if(windowClosed)return;
        await readingGate.WaitAsync();
        // The window may have closed while waiting for the gate, so this is checked again and the
        // gate released.
        if(windowClosed){readingGate.Release();return;}
        savingReading=true;
        try
        {
            // A snapshot is used because RememberReading can change pendingReading during the
            // awaited backend call.
            foreach(var pending in pendingReading.ToArray())
            {
                var id=pending.Key;var value=pending.Value;
                var progress=await backend.CallAsync("reading",new JsonObject{["document_id"]=id,["page"]=value});
                // The entry is removed only if it still holds the sent value. If page 5 was sent
                // and the reader moved to 7 meanwhile, 7 stays for the next tick.
                if(pendingReading.TryGetValue(id,out var newer)&&newer==value)pendingReading.Remove(id);
                // Library rows get backend read-time; current_page stays owned
                // by the live reader and the pending write above.
                foreach(var doc in documents.OfType<JsonObject>().Where(d=>Text(d,"id")==id))
                {var read=progress?["last_opened"];if(read is not null)doc["last_opened"]=read.DeepClone();}
            }
            // A successful pass restores the normal 350 ms interval after an earlier failure.
            if(readingTimer is not null)readingTimer.Interval=TimeSpan.FromMilliseconds(350);
        }
        catch(Exception e)
        {
            if(!windowClosed)status.Text="阅读位置保存失败："+e.Message;
            // After a failure the timer retries every 2 seconds, and pending values are kept.
            if(readingTimer is not null)readingTimer.Interval=TimeSpan.FromSeconds(2);
        }
        finally
        {
            savingReading=false;
            readingGate.Release();
            // The timer stops only when nothing is pending; otherwise the next tick writes what
            // remains.
            if(pendingReading.Count==0)readingTimer?.Stop();
        }
    }
    Task ChangePage(int delta)
    {
        // Only sets the page control value, clamped to its range: page 1 with delta -1 stays at 1.
        page.Value=Math.Clamp(page.Value+delta,1,page.Maximum);
        return Task.CompletedTask;
    }
    async Task ExportAsync(string kind)
    {
        if(selected is null)return;
        // The id is read before the picker await, so the export targets the document that was
        // selected when it started.
        var documentId=Text(selected,"id");
        var picked = await PickSavePathAsync(Path.GetFileNameWithoutExtension(Text(selected,"name")) + "-" + kind, "PDF 文档", ".pdf");
        if(picked is null)return;
        await backend.CallAsync("export", new JsonObject { ["document_id"]=documentId, ["kind"] = kind, ["destination"] = picked });
        status.Text = "已导出：" + picked;
    }
    async Task<string?> PromptAsync(string heading,string value="")
    {
        var input=new TextBox{Text=value,MinWidth=320,MaxLength=100}; var dialog=new ContentDialog{XamlRoot=root.XamlRoot,Title=heading,Content=input,PrimaryButtonText="保存",CloseButtonText="取消",DefaultButton=ContentDialogButton.Primary};
        // Returns trimmed text on Save and null on Cancel. Whitespace-only input returns an empty
        // string.
        return await ShowDialogAsync(dialog)==ContentDialogResult.Primary?input.Text.Trim():null;
    }
    /// <summary>
    /// A cancelled or blank name creates nothing.
    /// </summary>
    async Task CreateFolderAsync(){var name=await PromptAsync("新建文件夹");if(name is {Length:>0}){await backend.CallAsync("create_folder",new JsonObject{["name"]=name});await ReloadAsync();}}
    async Task RunTranslationAsync(string retryBlockId,IReadOnlyList<string> retryTerms=null)
    {
        // A second click cancels a background preparation/translation; we
        // never start an untracked translation underneath it.
        if(translationCancellation is not null)
        {
            // With no retry arguments this is a click on the translate button and cancels the
            // running job. Retry requests only get a status message.
            if(retryBlockId is null&&retryTerms is null){translationCancellation.Cancel();status.Text="正在取消并清理任务…";}
            else status.Text="已有翻译正在进行，请完成后再重试。";
            return;
        }
        // Occupy the translate state before the first profile/language
        // await. Otherwise stacked local profile + translation requests can
        // collide on the backend's fixed temporary job area.
        if(translationPreparing || selected is null)return;if(exportCancellation is not null){status.Text="正在导出 PDF，请完成或取消导出后再翻译。";return;}
        if(Flag(selected,"trashed"))throw new InvalidOperationException("请先从回收站恢复文档。");
        // Set before the first await, so a second click arriving during profile loading or the
        // dialog returns early at the check above.
        translationPreparing=true;
        try
        {
            var profiles=await backend.CallAsync("profiles");var serviceId=Text(profiles,"active_id");
            // With no active service profile, settings open instead and no translation starts.
            if(serviceId==""){await SettingsAsync();return;}
            var docId=Text(selected,"id");var docName=Text(selected,"name");
            // A full run asks the user for languages and pages; a null choice means the dialog was
            // dismissed. Retries reuse the stored languages with null pages.
            var choice=retryBlockId is null&&retryTerms is null?await TranslationDialogAsync(docName,profiles):new TranslationChoice(Text(selected,"source_language"),Text(selected,"target_language"),null);if(choice is null)return;
        // This run owns the token source. The field holds the same instance, so the progress
        // callback can tell if it belongs to the current run.
        using var cancellation = new CancellationTokenSource();
        translationCancellation = cancellation;
        translationPreparing = false;
        // The translate button stays enabled: clicking during preparation or
        // translation cancels the relevant background work.
        translateButton.Content="取消翻译";progress.Visibility=Visibility.Visible;progress.IsIndeterminate=true;
        foreach(var doc in documents.OfType<JsonObject>().Where(d=>Text(d,"id")==docId))doc["status"]="running";
        // A document switch while translating must not apply this doc's
        // status to the newly selected title bar.
        if(selected!=null&&Text(selected,"id")==docId){selected["status"]="running";documentStatus.Text="翻译中";}RefreshList();
        try
        {
            try
            {
            var result=await backend.TranslateAsync(docId,serviceId,choice.Source,choice.Target,choice.Pages,evt=>DispatchJobProgressAsync(()=>
            {
                // Some backend jobs (for example quality review) finish
                // seconds after the user switches documents. Never write
                // old progress or status into the visible document/controls.
                if(translationCancellation!=cancellation)return;
                // Progress arrives as a fraction: 0.42 shows as 42 on the bar and switches it out
                // of indeterminate mode.
                if(evt["progress"] is JsonValue value&&value.TryGetValue<double>(out var p)){progress.IsIndeterminate=false;progress.Value=p*100;}
                var message=Text(evt,"message");if(message!="")status.Text=message;}),cancellation.Token,retryBlockId is null?null:[retryBlockId],choice.GlossaryIds,retryTerms,choice.Append,choice.TranslateTables);
            // Status precedence is a requested cancellation, then a term retry, then a partial
            // result, then a full completion.
            status.Text=cancellation.IsCancellationRequested?"已取消，保留上次译文":retryTerms!=null?"已按术语重译相关段落":Text(result,"status")=="partial"?"部分完成，未译段落可单独重试":"翻译完成";
            }
            catch(OperationCanceledException)
            {
                // Cancellation is intentionally non-fatal. A valid prior reading
                // remains available; the backend's incremental cache retains
                // completed blocks for a later continuation.
                status.Text="已取消，保留上次译文";
            }
        }
        finally
        {
            // Stays true during the reload below so clicks are still ignored, and the outer
            // finally clears it.
            translationPreparing=true;
            translationCancellation=null;
            // Reloads around whichever document is selected now, which may differ from docId if
            // the user switched.
            translateButton.Content="翻译";progress.Visibility=Visibility.Collapsed;await ReloadAsync(Text(selected,"id"));
            // Side-by-side mode is chosen only when the translated document is still selected and
            // has a reading.
            if(docId==Text(selected,"id")&&HasReading)mode.SelectedIndex=1;
        }
        return;
        }
        finally{translationPreparing=false;}
    }
    MenuFlyout FolderMenu(JsonObject folder)
    {
        var id = Text(folder,"id");
        var name = Text(folder, "name");
        return new MenuFlyout { Items = {
            MenuItem("重命名文件夹",async()=>{ var value=await PromptAsync("重命名文件夹", name); if(value is {Length:>0})  { await backend.CallAsync("rename_folder",new JsonObject{["folder_id"]=id,["name"]=value}); await ReloadAsync();} }),
            MenuItem("删除文件夹…",async()=>{
                // Cancel is the default button, so pressing Enter does not delete.
                var confirmation = new ContentDialog { XamlRoot=root.XamlRoot, Title="删除文件夹？", Content=$"文件夹“{name}”内的文档会回到“未分类”，原文、译文和批注均会保留。", PrimaryButtonText="删除文件夹", CloseButtonText="取消", DefaultButton=ContentDialogButton.Close };
                if(await ShowDialogAsync(confirmation) != ContentDialogResult.Primary)return;
                var wasSelected = libraryFilter == id;
                await backend.CallAsync("delete_folder", new JsonObject{ ["folder_id"]=id});
                // If the deleted folder was the active filter, the view moves to "unfiled", where
                // its documents go.
                if(wasSelected)libraryFilter="unfiled";
                await ReloadAsync(); await ReconcileSelectionAsync();
            })
        } };
    }
    /// <summary>
    /// Turns CRLF and lone CR into LF: "a\r\nb\rc" becomes "a\nb\nc".
    /// </summary>
    static string GlossaryText(string text) => text.Replace("\r\n","\n").Replace('\r','\n');
    /// <summary>
    /// Counts lines that are non-blank after trimming and do not start with '#'. Splitting "a\r\nb"
    /// gives "a", "", "b"; the empty piece is dropped, so the count is 2.
    /// </summary>
    static int GlossaryEntries(string text) => text.Split('\n','\r').Count(line =>
    {
        var trimmed = line.Trim();
        return trimmed.Length > 0 && !trimmed.StartsWith('#');
    });
}
