/*
 * Drives the power toggle, method picker and game filter over a shared Runtime. Every user action
 * goes through ExecuteAsync, which marks the window busy, disables the controls and runs the work
 * behind runtime.Operation. Afterwards it reloads the method list and redraws the toggle. A
 * one-second timer polls the engine so the toggle follows it, and it shows a notice when a running
 * engine stops. Update events are moved onto the dispatcher and reload the method list when the
 * engine version has changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Threading;
using Obhod.Core;
namespace Obhod.App;

public partial class MainWindow : Window
{
    readonly Runtime runtime;
    readonly UpdateManager updates;
    /// <summary>
    /// loading keeps Method_Changed from applying a method while the list is filled in code; wasOn
    /// is the last engine state seen outside a busy operation.
    /// </summary>
    bool loading = true, wasOn;
    bool gameFilterLoading = true;
    string loadedVersion = "";
    public bool IsBusy { get; private set; }
    /// <summary>
    /// Stays false until the first UpdateToggle, so the first draw places the thumb without
    /// animating it.
    /// </summary>
    bool toggleVisualInitialized;

    public MainWindow(Runtime runtime, UpdateManager updates)
    {
        this.runtime = runtime;
        this.updates = updates;
        InitializeComponent();
        SourceInitialized += (_, _) => EnableDarkTitleBar();
        // Closing is cancelled and the window is only hidden, so this instance stays alive and can
        // be shown again.
        Closing += (_, e) => { e.Cancel = true; Hide(); };
        // loading is still true during the first RefreshMethods, so restoring the saved selection
        // does not call SelectAsync; it is cleared only afterwards.
        RefreshMethods(); loading = false; RefreshState();
        updates.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            if (loadedVersion != runtime.Settings.EngineVersion) RefreshMethods();
            UpdateStatus.Text = FormatUpdateStatus(updates.Status);
        });
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            if (IsBusy) return;
            // RefreshState then sets wasOn to false, so the notice is shown once per stop and not
            // on every tick.
            if (wasOn && !runtime.Engine.IsOn) ShowError("Обход остановился. Попробуйте включить другой метод.");
            RefreshState();
        };
        timer.Start();
    }

    void RefreshMethods()
    {
        // The flag is saved and restored rather than cleared, so a call made while the constructor
        // is still loading keeps suppression on.
        bool old = loading; loading = true;
        var all = StrategyCatalog.Load(runtime.EngineRoot);
        Methods.ItemsSource = all;
        // The engine's current choice is matched by Id; if nothing matches, no item is selected.
        Methods.SelectedItem = all.FirstOrDefault(m => m.Id == runtime.Engine.Selected);
        gameFilterLoading = true;
        // This relies on GameMode values following the order of the filter items;
        // gameFilterLoading stops this assignment from calling SetGameModeAsync.
        GameFilters.SelectedIndex = (int)runtime.Settings.Game;
        gameFilterLoading = false;
        // Remembered so the update handler reloads the list only when the engine version differs
        // from the one loaded here.
        loadedVersion = runtime.Settings.EngineVersion;
        UpdateStatus.Text = FormatUpdateStatus(updates.Status);
        loading = old;
    }

    string FormatUpdateStatus(string status)
    {
        // Matched by ordinal prefix. The up-to-date status is rebuilt with the last update time in
        // local time, or a placeholder if none is recorded, plus the app version.
        if (status.StartsWith("Установлены актуальные версии", StringComparison.Ordinal))
        {
            var date = runtime.Settings.LastUpdateAt?.ToLocalTime()
                .ToString("dd.MM.yyyy HH:mm") ?? "дата не зафиксирована";
            return $"Установлены актуальные версии · {date} · v{UpdateManager.AppVersion}";
        }
        if (status.StartsWith("Обновление не применено", StringComparison.Ordinal))
            return "Не удалось установить обновление. Повторите позже.";
        return DisplayText.Clean(status);
    }

    void RefreshState()
    {
        // While busy, the toggle keeps showing the state captured before the operation rather than
        // whatever the engine reports mid-change.
        bool on = IsBusy ? wasOn : runtime.Engine.IsOn;
        AutomationProperties.SetName(PowerButton, on ? "Выключить обход" : "Включить обход");
        UpdateToggle(on, !toggleVisualInitialized);
        PowerButton.IsEnabled = !IsBusy;
        MethodControls.IsEnabled = !IsBusy;
        GameFilters.IsEnabled = !IsBusy;
        if (!IsBusy) wasOn = on;
    }

    void UpdateToggle(bool on, bool immediate)
    {
        toggleVisualInitialized = true;
        PowerText.Text = IsBusy
            ? "Применяем изменения…"
            : on ? "Нажмите, чтобы выключить" : "Нажмите, чтобы включить";
        PowerText.Margin = on ? new Thickness(29, 0, 82, 0) : new Thickness(82, 0, 29, 0);

        var activeColor = on ? Color.FromRgb(0x42, 0xD6, 0x8B) : Color.FromRgb(0xFF, 0x3B, 0x30);
        var strokeColor = on ? Color.FromRgb(0x15, 0x94, 0x5B) : Color.FromRgb(0xD8, 0x20, 0x18);
        // A zero duration makes the first draw jump straight to its position.
        var duration = immediate ? TimeSpan.Zero : TimeSpan.FromMilliseconds(340);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Travel leaves out the thumb's 6-pixel margin on both sides; for example, a 200-wide
        // track and a 60-wide thumb give 128. Before the first layout both widths are 0, so one
        // forced layout pass is tried.
        double travel = Math.Max(0, PowerTrack.ActualWidth - PowerThumb.ActualWidth - 12);
        if (travel <= 0) { PowerButton.UpdateLayout(); travel = Math.Max(0, PowerTrack.ActualWidth - PowerThumb.ActualWidth - 12); }
        PowerThumbTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(
            on ? travel : 0,
            duration)
        { EasingFunction = ease });
        // A frozen brush cannot be animated, so it is replaced with a new brush before the colour
        // animation starts.
        if (PowerTrack.Background is not SolidColorBrush background || background.IsFrozen)
            PowerTrack.Background = background = new SolidColorBrush(activeColor);
        background.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(
            activeColor,
            duration)
        { EasingFunction = ease });

        // If the thumb does not hold a Grid with an Ellipse and a Border in that order, the stroke
        // colours are left as they are.
        if (PowerThumb.Child is not Grid graphic || graphic.Children[0] is not System.Windows.Shapes.Ellipse shape ||
            graphic.Children[1] is not Border inner) return;
        shape.Stroke = new SolidColorBrush(strokeColor);
        inner.Background = new SolidColorBrush(strokeColor);
    }

    public void ShowError(string text) { Notice.Text = text; Notice.Visibility = Visibility.Visible; }

    async Task ExecuteAsync(Func<Task> action)
    {
        // A second action started while one is running is dropped, not queued.
        if (IsBusy) return;
        // The busy state is shown before waiting on runtime.Operation, so the controls stay
        // disabled while other holders finish.
        wasOn = runtime.Engine.IsOn; IsBusy = true; RefreshState();
        Notice.Visibility = Visibility.Collapsed;
        await runtime.Operation.WaitAsync();
        // Settings are saved only when the action succeeds. On failure, the message depends on
        // whether the engine is still running afterwards.
        try { await action(); runtime.Save(); }
        catch (Exception ex)
        {
            runtime.Log(ex.Message);
            ShowError(runtime.Engine.IsOn
                ? "Метод не удалось применить. Предыдущий метод продолжает работать."
                : "Не удалось включить обход. Попробуйте другой метод.");
        }
        finally { runtime.Operation.Release(); IsBusy = false; RefreshMethods(); RefreshState(); }

        // Pending updates are applied only after the gate is released and only when the engine is
        // off, never while it runs.
        if (!runtime.Engine.IsOn)
        {
            try { await updates.ApplyPendingAsync(); }
            catch (Exception ex) { runtime.Log(ex.Message); ShowError("Не удалось установить обновление. Повторите позже."); }
        }
    }

    public Task ToggleAsync()
    {
        return ExecuteAsync(async () =>
        {
            if (runtime.Engine.IsOn) await runtime.Engine.DisableAsync();
            else await runtime.Engine.EnableAsync();
        });
    }

    async void Power_Click(object sender, RoutedEventArgs e) => await ToggleAsync();
    async void Method_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (loading || Methods.SelectedItem is not Strategy method) return;
        await ExecuteAsync(() => runtime.Engine.SelectAsync(method.Id, false));
    }

    async void GameFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Filter items carry a GameMode name in their Tag; an item whose tag does not parse is
        // ignored.
        if (gameFilterLoading || GameFilters.SelectedItem is not ComboBoxItem item ||
            !Enum.TryParse(item.Tag?.ToString(), out GameMode mode)) return;
        await ExecuteAsync(() => runtime.SetGameModeAsync(mode));
    }

    /// <summary>
    /// Wraps around: with 5 items, Previous from index 0 goes to 4 and Next from 4 goes to 0.
    /// Setting SelectedIndex raises Method_Changed, which applies the method.
    /// </summary>
    void Previous_Click(object sender, RoutedEventArgs e)
    { if (Methods.Items.Count > 0) Methods.SelectedIndex = (Methods.SelectedIndex + Methods.Items.Count - 1) % Methods.Items.Count; }
    void Next_Click(object sender, RoutedEventArgs e)
    { if (Methods.Items.Count > 0) Methods.SelectedIndex = (Methods.SelectedIndex + 1) % Methods.Items.Count; }

    void EnableDarkTitleBar()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int enabled = 1;
        const int darkTitleBar = 20, oldDarkTitleBar = 19;
        // If the call with attribute 20 returns non-zero, it is retried with 19.
        if (DwmSetWindowAttribute(handle, darkTitleBar, ref enabled, sizeof(int)) != 0)
            DwmSetWindowAttribute(handle, oldDarkTitleBar, ref enabled, sizeof(int));
    }

    /// <summary>
    /// Returns once the action holding runtime.Operation has finished.
    /// </summary>
    public async Task CancelAndWaitAsync() { await runtime.Operation.WaitAsync(); runtime.Operation.Release(); }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);
}
