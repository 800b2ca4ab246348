  /*
   * Handles the main window's library and reading workspace: finding and importing PDFs, opening
   * and closing the settings overlay, choosing which document stays selected, and building the
   * navigation pane and inspector of the reading area. Imports from bundled demos, file paths and
   * literature search all go through PlaceImportedAsync and FinishImportAsync. Each import reads
   * libraryFilter when it starts, so the document goes to the folder that was in view at that
   * moment. Shared fields such as settingsOverlay, inspectorKind, selected and loading act as
   * guards between these methods. InitializeReadingWorkspace must run before any inspector method,
   * because it creates assistantPanel and annotationsPanel.
   */
  using Microsoft.UI;
  using Microsoft.UI.Windowing;
  using Microsoft.UI.Xaml;
  using Microsoft.UI.Xaml.Automation;
  using Microsoft.UI.Xaml.Controls;
  using Microsoft.UI.Xaml.Media;
  using Microsoft.Web.WebView2.Core;
  using Microsoft.Windows.Globalization;
  using Windows.Storage.Pickers;
  using Windows.ApplicationModel.DataTransfer;
  using Windows.System;
  using Windows.Storage;
  using WinRT.Interop;
  using System.Runtime.InteropServices;
  using System.Text.Json;
  using System.Text.Json.Nodes;

  namespace PageBridge.Windows;

  public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
  {
      /// <summary>
      /// Searches upward from the app's base directory for a demo PDF folder and offers every PDF
      /// found, recursively, in a combo box inside a dialog. If no ancestor has the folder, it
      /// throws with a message for the user. The primary button is disabled when no files exist, so
      /// the cast of SelectedItem below only runs when an item is selected.
      /// </summary>
      async Task DemosAsync()
      {
          string? folder = null;
          for (DirectoryInfo? directory = new(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
          {
              // At each level "resources/demos/pdfs" is checked before "demos/pdfs"; the break
              // leaves only this inner loop, and the next check stops the outer walk.
              foreach (string candidate in new[] { Path.Combine(directory.FullName, "resources", "demos", "pdfs"), Path.Combine(directory.FullName, "demos", "pdfs") })
                  if (Directory.Exists(candidate)) { folder = candidate; break; }
              if (folder is not null) break;
          }
          if (folder is null) throw new InvalidOperationException("示例文件未随安装包找到，请导入本地 PDF。");
          string[] files = Directory.GetFiles(folder, "*.pdf", SearchOption.AllDirectories);
          ComboBox choices = new() { MinWidth = 360, HorizontalAlignment = HorizontalAlignment.Stretch };
          foreach (string file in files) choices.Items.Add(new ComboBoxItem { Content = Path.GetFileNameWithoutExtension(file), Tag = file });
          // With no files the index is -1, so nothing is selected.
          choices.SelectedIndex = files.Length > 0 ? 0 : -1;
          ContentDialog dialog = new() { XamlRoot = root.XamlRoot, Title = "示例 PDF", Content = choices, PrimaryButtonText = "加入文档库", CloseButtonText = "取消", IsPrimaryButtonEnabled = files.Length > 0 };
          // The Tag holds the full path, so exactly one file is imported.
          if (await ShowDialogAsync(dialog) == ContentDialogResult.Primary) await ImportPathsAsync(new[] { (string)((ComboBoxItem)choices.SelectedItem).Tag! });
      }

      /// <summary>
      /// settingsOpening blocks a second call while CreateAsync is awaited, and a non-null
      /// settingsOverlay blocks reopening. The first callback removes the overlay and clears the
      /// field. The second callback runs ShowUpdatesAsync through Attempt.
      /// </summary>
      async Task SettingsAsync()
      {
          if (settingsOverlay is not null || settingsOpening) return;
          settingsOpening = true;
          try
          {
              settingsOverlay = await ServiceSettingsView.CreateAsync(root.XamlRoot, backend, () =>
              {
                  if (settingsOverlay is not null) root.Children.Remove(settingsOverlay);
                  settingsOverlay = null;
                  UpdateDocumentState();
              }, () => Attempt(ShowUpdatesAsync));
              // The overlay takes column 1 of root.
              Grid.SetColumn(settingsOverlay, 1);
              root.Children.Add(settingsOverlay);
              UpdateDocumentState();
          }
          finally { settingsOpening = false; }
      }

      /// <summary>
      /// Returns true when nothing is open or the overlay agreed to close, and false when the
      /// overlay refused. During the await, the close callback or a new SettingsAsync may replace
      /// settingsOverlay, so only the overlay that was asked is removed.
      /// </summary>
      async Task<bool> CloseSettingsAsync()
      {
          ServiceSettingsView? overlay = settingsOverlay;
          if (overlay is null) return true;
          if (!await overlay.RequestCloseAsync()) return false;
          if (ReferenceEquals(settingsOverlay, overlay))
          {
              root.Children.Remove(overlay);
              settingsOverlay = null;
              UpdateDocumentState();
          }
          return true;
      }

      /// <summary>
      /// Keeps the current document if it is still listed and not trashed. Otherwise it opens the
      /// first visible document that is not trashed. If there is none, it clears all reading state.
      /// It does nothing while loading, or while a translation of the selected document is running
      /// or being prepared.
      /// </summary>
      async Task ReconcileSelectionAsync()
      {
          if (loading) return;
          if (selected is not null && (translationCancellation is not null || translationPreparing)) return;
          // Each list item's Tag must be a JsonObject document, or the cast throws.
          var visible = library.Items.OfType<ListViewItem>().Select(item => (JsonObject)item!.Tag!).ToList();
          if (selected is not null && !Flag(selected, "trashed") && visible.Any(d => Text(d, "id") == Text(selected, "id"))) return;
          JsonObject? next = visible.FirstOrDefault(d => !Flag(d, "trashed"));
          if (next is not null) await OpenAsync(next);
          else
          {
              selected = null; selectionGeneration++; renderGeneration++;
              await UnbindDocumentAsync(); HideInspector();
              pageThumbnails.Items.Clear(); outlineList.Items.Clear(); bookmarkList.Items.Clear(); bindingPages = false; originalPages.Clear(); structuredReading.Clear();
              ApplyStructuredVisibility();
              // Forces the sidebar open when it was hidden and no document is left to show.
              if (!sidebarVisible) ToggleSidebar();
              UpdateDocumentState();
          }
      }

      /// <summary>
      /// libraryFilter is read before the dialog opens, so a result is placed in the folder that
      /// was in view then. The import callback only records the id and hides the dialog.
      /// FinishImportAsync runs after the panel is disposed, and only if the window is still open.
      /// </summary>
      async Task LiteratureSearchAsync()
      {
          if (literatureOpening) return;
          literatureOpening = true;
          string target = libraryFilter;
          string? importedID = null;
          LiteratureSearchPanel? panel = null;
          try
          {
              ContentDialog dialog = new() { XamlRoot = root.XamlRoot, Padding = new Thickness(0) };
              dialog.Resources["ContentDialogMaxWidth"] = 840d;
              dialog.Resources["ContentDialogPadding"] = new Thickness(0);
              panel = new LiteratureSearchPanel(backend, id => { importedID = id; dialog.Hide(); return Task.CompletedTask; }, () => dialog.Hide())
              {
                  // Clamps the size to the window: a root 1000 wide gives 910, capped at 800. A
                  // root 560 wide gives 470, raised to 500. Height stays between 430 and 650 the
                  // same way.
                  Width = Math.Min(800, Math.Max(500, root.ActualWidth - 90)),
                  Height = Math.Min(650, Math.Max(430, root.ActualHeight - 90))
              };
              dialog.Content = panel;
              // The panel is initialized when the dialog opens and cancelled as it closes, so work
              // still running stops before disposal.
              dialog.Opened += async (_, _) => await panel.InitializeAsync();
              dialog.Closing += (_, _) => panel.Cancel();
              await ShowDialogAsync(dialog);
          }
          finally { panel?.Dispose(); literatureOpening = false; }
          if (importedID is not null && !windowClosed) await FinishImportAsync(importedID, target);
      }

      /// <summary>
      /// Imports the paths one at a time and places each one right away. Only the last id goes to
      /// FinishImportAsync, with alreadyPlaced set so placement does not repeat. An exception from
      /// a call stops the remaining paths.
      /// </summary>
      async Task ImportPathsAsync(IEnumerable<string> paths)
      {
          string target = libraryFilter;
          string? id = null;
          foreach (string path in paths)
          {
              status.Text = "正在导入…";
              JsonNode result = await backend.CallAsync("import", new JsonObject { ["path"] = path });
              id = Text(result, "id");
              await PlaceImportedAsync(id, target);
          }
          if (id is not null) await FinishImportAsync(id, target, true);
      }

      /// <summary>
      /// A document that is already in the library stays where it is. A move is only requested when
      /// target is a real folder id, so views such as "all" never trigger one.
      /// </summary>
      async Task PlaceImportedAsync(string id, string target)
      {
          if (documents.Any(document => Text(document, "id") == id)) return;
          if (folders.Any(folder => Text(folder, "id") == target)) await backend.CallAsync("move", new JsonObject { ["document_id"] = id, ["folder_id"] = target });
      }

      /// <summary>
      /// For a document that already exists, target becomes "all". The placement step then returns
      /// early, because the document is already known.
      /// </summary>
      async Task FinishImportAsync(string id, string target, bool alreadyPlaced = false)
      {
          bool existing = documents.Any(document => Text(document, "id") == id);
          if (existing) target = "all";
          if (!alreadyPlaced) await PlaceImportedAsync(id, target);
          // Favorites and trash views fall back to "unfiled"; for example, importing while viewing
          // trash leaves the library showing "unfiled".
          libraryFilter = target is "favorites" or "trash" ? "unfiled" : target;
          // loading is set around clearing the search so that handlers that check it, such as
          // ReconcileSelectionAsync, skip that text change.
          loading = true; search.Text = ""; loading = false;
          await ReloadAsync(id); status.Text = existing ? "已打开文档库中已有的文档" : "已导入文档库";
      }

      /// <summary>
      /// Builds the navigation pane: tab buttons in row 0, and the three lists plus the empty
      /// placeholder sharing row 1. It also builds the inspector with assistant and notes tabs, and
      /// wires the selection and annotation events of the original page view.
      /// </summary>
      void InitializeReadingWorkspace()
      {
          pageNavigation.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
          pageNavigation.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
          pageNavigation.BorderThickness = new Thickness(0, 0, 1, 0);
          StackPanel tabs = new() { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(9), HorizontalAlignment = HorizontalAlignment.Left };
          foreach (string title in new[] { "页面", "目录", "书签" })
          {
              // The index is captured per button (0, 1, 2), so each click selects its own tab.
              int tab = navigationTabs.Count;
              Button button = new() { Content = title, FontSize = 11, Width = 44, Height = 25, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(4) };
              AutomationProperties.SetAutomationId(button, "NavigationTab" + tab);
              button.Click += (_, _) => { navigationTab = tab; UpdateNavigationDisplay(); };
              tabs.Children.Add(button); navigationTabs.Add(button);
          }
          pageNavigation.Children.Add(tabs);
          foreach (ListView list in new[] { pageThumbnails, outlineList, bookmarkList })
          {
              list.Background = Clear; list.BorderThickness = new Thickness(0); list.Padding = new Thickness(0, 6, 0, 10);
              ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
              Grid.SetRow(list, 1); pageNavigation.Children.Add(list);
              list.SelectionChanged += (_, _) =>
              {
                  // updatingNavigation stops selections set by code from causing navigation; only
                  // items tagged with an int page navigate.
                  if (!updatingNavigation && list.SelectedItem is ListViewItem { Tag: int p }) NavigateReading(p);
              };
          }
          AutomationProperties.SetAutomationId(pageThumbnails, "PageThumbnails"); AutomationProperties.SetAutomationId(outlineList, "DocumentOutline"); AutomationProperties.SetAutomationId(bookmarkList, "DocumentBookmarks");
          Grid.SetRow(navigationEmpty, 1); pageNavigation.Children.Add(navigationEmpty);
          // Adds an auto-sized column to readerArea, into which the inspector goes at column 2.
          readerArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
          Grid.SetColumn(readingInspector, 2);
          readerArea.Children.Add(readingInspector);
          readingInspector.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
          readingInspector.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
          Grid header = new() { Padding = new Thickness(10), ColumnSpacing = 8, BorderThickness = new Thickness(0, 0, 0, 1) };
          header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
          header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
          Grid tabBar = new() { ColumnSpacing = 2 };
          tabBar.ColumnDefinitions.Add(new ColumnDefinition()); tabBar.ColumnDefinitions.Add(new ColumnDefinition());
          foreach ((string title, string kind) in new[] { ("助手", "assistant"), ("笔记", "notes") })
          {
              Button button = new() { Content = title, HorizontalAlignment = HorizontalAlignment.Stretch, Height = 26, MinHeight = 0, Padding = new Thickness(0), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(4) };
              button.Click += async (_, _) => await Attempt(() => ToggleInspectorAsync(kind));
              // inspectorTabs.Count puts the two buttons in columns 0 and 1.
              Grid.SetColumn(button, inspectorTabs.Count); tabBar.Children.Add(button); inspectorTabs.Add(button);
          }
          header.Children.Add(tabBar);
          Button close = Tool("close", null, "关闭阅读侧栏", () => { HideInspector(); return Task.CompletedTask; });
          Grid.SetColumn(close, 1); header.Children.Add(close);
          readingInspector.Children.Add(header);
          Grid.SetRow(inspectorContent, 1); readingInspector.Children.Add(inspectorContent);
          annotationsPanel = new AnnotationsPanel(backend, ShowDialogAsync, NavigateReading, markup => AddAnnotationAsync(markup), AddNoteAsync, ToggleBookmarkAsync, ExportAnnotationsAsync);
          annotationsPanel.AnnotationsChanged += AcceptAnnotations;
          annotationsPanel.StepCompleted += annotationHistory.Record;
          // page.Value is one-based, so 1 gives index 0, and the result is clamped at 0. For the
          // selection page, the page of the selection is preferred over the current page.
          assistantPanel = new AssistantPanel(backend, NavigateReading, () => Math.Max(0, (int)page.Value - 1), () => originalPages.Selection?.Text ?? "", SaveNoteAsync, ShowDialogAsync, () => originalPages.Selection?.Page ?? Math.Max(0, (int)page.Value - 1));
          inspectorContent.Children.Add(assistantPanel); inspectorContent.Children.Add(annotationsPanel);
          readerArea.SizeChanged += (_, _) => UpdateReadingVisibility();
          originalPages.SelectionChanged += _ => { UpdateSelectionTools(); assistantPanel.RefreshContext(); };
          originalPages.SelectionAction += async (_, action) => await Attempt(async () =>
          {
              ActivateOriginal();
              // "assistant", "glossary" and "note" are handled here; any other action string is
              // passed on as an annotation kind.
              if (action == "assistant") { await ShowInspectorAsync("assistant"); assistantPanel.UseSelectionContext(); }
              else if (action == "glossary") await AddTermDialogAsync(originalPages.Selection?.Text.Trim() ?? "", "");
              else if (action == "note") await AddNoteAsync();
              else await AddAnnotationAsync(action);
          });
          originalPages.AnnotationInvoked += async (_, id) => await Attempt(async () => { ActivateOriginal(); await ShowInspectorAsync("notes"); await annotationsPanel.EditAnnotationAsync(id); });
          originalPages.AnnotationDeleteRequested += async (_, id) => await Attempt(async () => { ActivateOriginal(); if (await annotationsPanel.DeleteAnnotationAsync(id)) status.Text = "批注已删除"; });
          UpdateReadingTheme(); UpdateReadingVisibility(); UpdateSelectionTools();
      }

      /// <summary>
      /// Showing page navigation hides the inspector.
      /// </summary>
      void TogglePageNavigation()
      {
          showsPageNavigation = !showsPageNavigation;
          if (showsPageNavigation) HideInspector();
          UpdateReadingVisibility(); UpdateNavigationPage();
      }

      /// <summary>
      /// Navigation is shown only when it is toggled on and either no inspector is open or
      /// readerArea is at least 1180 wide. For example, at a width of 1000 with the assistant open,
      /// it collapses even though it is toggled on. The SizeChanged handler re-runs this check.
      /// </summary>
      void UpdateReadingVisibility()
      {
          pageNavigation.Visibility = showsPageNavigation && (inspectorKind is null || readerArea.ActualWidth >= 1180) ? Visibility.Visible : Visibility.Collapsed;
          readingInspector.Visibility = inspectorKind is null ? Visibility.Collapsed : Visibility.Visible;
      }

      void HideInspector()
      {
          inspectorKind = null; UpdateReadingVisibility(); UpdateReadingTheme();
      }

      /// <summary>
      /// Clicking the tab of the inspector already open closes it.
      /// </summary>
      Task ToggleInspectorAsync(string kind)
      {
          if (inspectorKind == kind) { HideInspector(); return Task.CompletedTask; }
          return ShowInspectorAsync(kind);
      }

      /// <summary>
      /// Does nothing without a selected document. The assistant is bound with the document id and
      /// name. Notes are bound with the id and the zero-based current page.
      /// </summary>
      async Task ShowInspectorAsync(string kind)
      {
          if (selected is null) return;
          inspectorKind = kind;
          assistantPanel.Visibility = kind == "assistant" ? Visibility.Visible : Visibility.Collapsed;
          annotationsPanel.Visibility = kind == "notes" ? Visibility.Visible : Visibility.Collapsed;
          UpdateReadingVisibility(); UpdateReadingTheme();
          if (kind == "assistant") await assistantPanel.BindAsync(Text(selected, "id"), Text(selected, "name"));
          else await annotationsPanel.BindAsync(Text(selected, "id"), (int)page.Value - 1);
          UpdateSelectionTools();
      }
  }
