/*
 * Shows the settings page: translation service profiles loaded from the backend, an inline form to
 * add or edit one, and update-check controls. CreateAsync builds the view and then loads the
 * profiles. Every profile change goes through RunAsync, which sends one backend action, replaces
 * data with its response and re-renders; Render rebuilds the whole list from data each time.
 * editingId and loaded describe the open form, so RequestCloseAsync can ask before discarding
 * edits, both when the page closes and when another profile is opened for editing.
 */
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PageBridge.Windows;

internal sealed class ServiceSettingsView : Grid
{
    private readonly XamlRoot xamlRoot;
    private readonly BackendClient backend;
    private readonly TextBlock status = Text("", 12);
    private readonly StackPanel list = new() { Spacing = 8 };
    private readonly StackPanel form = new() { Spacing = 8 };
    private readonly Border formCard;
    private readonly TextBlock formTitle = Text("", 14);
    private readonly TextBox name = new() { Header = "名称", MaxLength = 200 };
    private readonly TextBox model = new() { Header = "模型", MaxLength = 200 };
    private readonly TextBox baseUrl = new() { Header = "服务地址", PlaceholderText = "https://api.example.com/v1", MaxLength = 4096 };
    private readonly PasswordBox key = new() { Header = "API Key", PasswordRevealMode = PasswordRevealMode.Peek, MaxLength = 4096 };
    private readonly CheckBox clearKey = new() { Content = "清除已保存 Key", FontSize = 12 };
    private readonly TextBlock formError = Text("", 12);
    private readonly Button save = Button("保存");
    private readonly Button add = Button("添加翻译服务");
    private readonly ToggleSwitch automatic = new() { Header = "启动时自动检查更新" };
    /// <summary>
    /// The last backend response with profiles and active_id; it stays null if the first load
    /// failed.
    /// </summary>
    private JsonNode? data;
    /// <summary>
    /// null while the form is closed, an empty string for a new profile, otherwise the edited
    /// profile's id; SaveAsync sends it as profile_id.
    /// </summary>
    private string? editingId;
    /// <summary>
    /// Field values captured when the form opened, compared with the boxes to detect unsaved edits.
    /// </summary>
    private (string Name, string Model, string BaseUrl) loaded = ("", "", "");
    /// <summary>
    /// reverting is set while the update toggle is flipped back after a failed save, so the Toggled
    /// handler does not try to save again.
    /// </summary>
    private bool busy, reverting;

    internal bool IsBusy => busy;

    private ServiceSettingsView(XamlRoot xamlRoot, BackendClient backend, Action onClosed, Func<Task> checkUpdates)
    {
        this.xamlRoot = xamlRoot;
        this.backend = backend;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        status.Foreground = formError.Foreground = new SolidColorBrush(Colors.IndianRed);
        var content = new StackPanel { Spacing = 14, Margin = new(24, 20, 24, 24), MaxWidth = 720 };

        var titleRow = new Grid();
        titleRow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var heading = Text("设置", 22);
        heading.FontWeight = FontWeights.SemiBold;
        titleRow.Children.Add(heading);
        var close = Button("关闭");
        // onClosed runs only when there are no unsaved edits or the user agrees to discard them.
        close.Click += async (_, _) => { if (await RequestCloseAsync()) onClosed(); };
        Grid.SetColumn(close, 1);
        titleRow.Children.Add(close);
        content.Children.Add(titleRow);
        content.Children.Add(status);

        content.Children.Add(Section("翻译服务"));
        content.Children.Add(list);
        add.Click += async (_, _) => await OpenFormAsync(null);
        content.Children.Add(add);
        formTitle.FontWeight = FontWeights.SemiBold;
        foreach (var item in new UIElement[] { formTitle, name, model, baseUrl, key, clearKey, formError })
            form.Children.Add(item);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var cancel = Button("取消");
        save.Click += async (_, _) => await SaveAsync();
        cancel.Click += (_, _) => CloseForm();
        actions.Children.Add(save);
        actions.Children.Add(cancel);
        form.Children.Add(actions);
        formCard = Card(form);
        formCard.Visibility = Visibility.Collapsed;
        content.Children.Add(formCard);

        content.Children.Add(Section("更新"));
        automatic.IsOn = UpdatePreferences.AutomaticallyCheck(backend.DataRoot);
        automatic.Toggled += (_, _) =>
        {
            if (reverting) return;
            try
            {
                UpdatePreferences.SetAutomaticallyCheck(backend.DataRoot, automatic.IsOn);
                status.Text = "";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                status.Text = "无法保存更新设置：" + ex.Message;
                // Restores the switch to its saved state; the flag keeps this second Toggled event
                // from writing the preference.
                reverting = true;
                automatic.IsOn = !automatic.IsOn;
                reverting = false;
            }
        };
        content.Children.Add(automatic);
        var check = Button("检查更新");
        check.Click += async (_, _) =>
        {
            // The button is disabled during the check so repeated clicks cannot start overlapping
            // checks; any failure is shown in the status line.
            check.IsEnabled = false;
            try { await checkUpdates(); }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { check.IsEnabled = true; }
        };
        var updateRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        updateRow.Children.Add(check);
        var version = Text($"当前版本 {AppVersion.Display}（{AppVersion.BuildNumber}）", 12, .65);
        version.VerticalAlignment = VerticalAlignment.Center;
        updateRow.Children.Add(version);
        content.Children.Add(updateRow);

        Children.Add(new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        ActualThemeChanged += (_, _) => ApplyTheme();
        ApplyTheme();
        // Renders before any data exists, which shows the empty-list message until CreateAsync
        // loads the profiles.
        Render();
    }

    internal static async Task<ServiceSettingsView> CreateAsync(XamlRoot xamlRoot, BackendClient backend, Action onClosed, Func<Task> checkUpdates)
    {
        var view = new ServiceSettingsView(xamlRoot, backend, onClosed, checkUpdates);
        // A failed profiles call still returns a usable view, with the error in the status line
        // and an empty list.
        try { view.data = await backend.CallAsync("profiles"); }
        catch (Exception ex) { view.status.Text = ex.Message; }
        view.Render();
        return view;
    }

    internal async Task<bool> RequestCloseAsync()
    {
        // Counts as dirty only while the form is open. Any typed key or a checked clear box counts
        // too, since the key box always opens empty.
        bool dirty = editingId is not null && (name.Text != loaded.Name || model.Text != loaded.Model
            || baseUrl.Text != loaded.BaseUrl || key.Password.Length > 0 || clearKey.IsChecked == true);
        return !dirty || await ConfirmAsync("放弃未保存的修改？", "放弃", "继续编辑");
    }

    private async Task OpenFormAsync(JsonObject? profile)
    {
        // Asks about the form already open first; declining keeps that form and its edits.
        if (!await RequestCloseAsync()) return;
        editingId = profile is null ? "" : Id(profile);
        loaded = (String(profile, "name"), String(profile, "model"), String(profile, "base_url"));
        (name.Text, model.Text, baseUrl.Text) = loaded;
        // A missing has_key means no key is saved, so the clear box stays hidden.
        bool hasKey = profile?["has_key"]?.GetValue<bool>() == true;
        key.Password = "";
        key.PlaceholderText = hasKey ? "已保存，留空则不修改" : "可选";
        clearKey.IsChecked = false;
        clearKey.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
        formTitle.Text = profile is null ? "添加翻译服务" : "编辑翻译服务";
        formError.Text = "";
        formCard.Visibility = Visibility.Visible;
        name.Focus(FocusState.Programmatic);
    }

    private void CloseForm()
    {
        editingId = null;
        key.Password = "";
        formCard.Visibility = Visibility.Collapsed;
    }

    private async Task SaveAsync()
    {
        if (editingId is null) return;
        string title = name.Text.Trim(), address = baseUrl.Text.Trim();
        formError.Text = title.Length == 0 ? "请填写名称。"
            : !Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
                ? "服务地址必须是以 http:// 或 https:// 开头的完整地址。" : "";
        if (formError.Text.Length > 0) return;
        var args = new JsonObject
        {
            ["profile_id"] = editingId, ["name"] = title, ["model"] = model.Text.Trim(), ["base_url"] = address
        };
        // A checked clear box sends an empty api_key even if a key was typed; with neither, no
        // api_key is sent and the saved key is left as it is.
        if (clearKey.IsChecked == true) args["api_key"] = "";
        else if (key.Password.Length > 0) args["api_key"] = key.Password;
        // The form closes only on success, so a failed save keeps the user's input.
        if (await RunAsync("profile_save", args)) CloseForm();
    }

    private async Task DeleteAsync(JsonObject profile)
    {
        if (!await ConfirmAsync($"删除翻译服务“{String(profile, "name")}”？", "删除", "取消")) return;
        string id = Id(profile);
        // Closes the form if the deleted profile was the one being edited.
        if (await RunAsync("profile_delete", new JsonObject { ["profile_id"] = id }) && editingId == id) CloseForm();
    }

    private async Task<bool> RunAsync(string action, JsonObject args)
    {
        // Rejects a second action while one is pending. Render runs before and after, first to
        // disable the buttons and then to re-enable them.
        if (busy) return false;
        busy = true;
        status.Text = "";
        Render();
        try
        {
            data = await backend.CallAsync(action, args);
            return true;
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
            return false;
        }
        finally
        {
            busy = false;
            Render();
        }
    }

    private void Render()
    {
        list.Children.Clear();
        save.IsEnabled = add.IsEnabled = !busy;
        string active = String(data, "active_id");
        var profiles = data?["profiles"] as JsonArray ?? [];
        if (profiles.Count == 0)
            list.Children.Add(Text("尚未配置翻译服务。添加一个服务后即可翻译 PDF。", 12, .65));
        foreach (var profile in profiles.OfType<JsonObject>())
        {
            // The length check stops a profile with an empty id from matching a missing active_id.
            bool current = Id(profile) == active && active.Length > 0;
            var info = new StackPanel { Spacing = 3 };
            var title = Text(String(profile, "name") + (current ? "  · 当前使用" : ""), 13);
            title.FontWeight = FontWeights.SemiBold;
            info.Children.Add(title);
            info.Children.Add(Text(String(profile, "model"), 12, .75));
            info.Children.Add(Text(String(profile, "base_url"), 11, .6));
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.Children.Add(info);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            if (!current)
            {
                var activate = Button("设为当前");
                // Activation is offered only for profiles that are not already current.
                activate.Click += async (_, _) => await RunAsync("profile_activate", new JsonObject { ["profile_id"] = Id(profile) });
                buttons.Children.Add(activate);
            }
            var edit = Button("编辑");
            edit.Click += async (_, _) => await OpenFormAsync(profile);
            var delete = Button("删除");
            delete.Click += async (_, _) => await DeleteAsync(profile);
            buttons.Children.Add(edit);
            buttons.Children.Add(delete);
            // Buttons are disabled while an action is pending, matching the save and add buttons
            // above.
            foreach (var button in buttons.Children.OfType<Button>()) button.IsEnabled = !busy;
            Grid.SetColumn(buttons, 1);
            row.Children.Add(buttons);
            list.Children.Add(Card(row));
        }
    }

    private async Task<bool> ConfirmAsync(string title, string primary, string close)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot, Title = title, PrimaryButtonText = primary, CloseButtonText = close,
            DefaultButton = ContentDialogButton.Close, RequestedTheme = ActualTheme
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private void ApplyTheme() =>
        Background = new SolidColorBrush(ActualTheme == ElementTheme.Dark
            ? global::Windows.UI.Color.FromArgb(255, 31, 31, 31) : global::Windows.UI.Color.FromArgb(255, 245, 245, 245));

    /// <summary>
    /// The first non-empty value of id or translation_service_id is used.
    /// </summary>
    private static string Id(JsonObject profile) =>
        String(profile, "id") is { Length: > 0 } id ? id : String(profile, "translation_service_id");

    /// <summary>
    /// Values that are absent, non-string or not JsonValue read as an empty string instead of
    /// throwing.
    /// </summary>
    private static string String(JsonNode? item, string field) =>
        item?[field] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    private static Border Card(UIElement child) => new()
    {
        Child = child, Padding = new(14, 10, 14, 10), CornerRadius = new(8), BorderThickness = new(1),
        BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(60, 128, 128, 128)),
        Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(20, 128, 128, 128))
    };

    private static TextBlock Section(string title)
    {
        var text = Text(title, 16);
        text.FontWeight = FontWeights.SemiBold;
        text.Margin = new(0, 8, 0, 0);
        return text;
    }

    private static Button Button(string title) => new()
    { Content = title, FontSize = 12, MinHeight = 28, Padding = new(10, 5, 10, 5) };

    private static TextBlock Text(string text, double size, double opacity = 1) =>
        new() { Text = text, FontSize = size, Opacity = opacity, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
}
