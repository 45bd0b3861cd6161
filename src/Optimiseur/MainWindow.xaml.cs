/*
 * Drives the main window of a system dashboard with several views: live CPU/RAM/disk gauges and a
 * health summary, disk cleanup, startup entries, a resource monitor with charts, a disk inventory,
 * game-mode tuning and privacy tweaks. A two-second DispatcherTimer calls Refresh, which updates
 * the dashboard and hands the CPU and RAM percentages to MonitorTick through shared fields, so
 * monitor history keeps growing while other views are shown. ShowView switches the visible view
 * and loads that view's data, rebuilding its card list from the service classes each time. Long
 * measurements and actions run through Task.Run, and their results are applied back on the UI
 * thread after the await.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DiskCleanup;
using Resources;

namespace Optimiseur;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared brushes parsed once from colour strings in the string table; Level, the health and
    /// game dots, the charts and the privacy hints all reuse these instances.
    /// </summary>
    private static readonly SolidColorBrush Blue = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString214()));
    private static readonly SolidColorBrush Orange = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString215()));
    private static readonly SolidColorBrush Red = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString216()));
    private static readonly SolidColorBrush Green = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString152()));
    /// <summary>
    /// Sets the pace of both the dashboard and the monitor view; HistoryLength is sized against
    /// this interval.
    /// </summary>
    private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Rules from the last analysis; each Analyze click replaces the list, and Clean_Click measures
    /// it again after cleaning.
    /// </summary>
    private List<CleanupRule> _categories = [];
    /// <summary>
    /// Maps each cleanup rule to the checkbox in its card; BuildCleanList clears and refills it,
    /// and the totals and the clean action read selections from here.
    /// </summary>
    private readonly Dictionary<CleanupRule, CheckBox> _checks = new();
    /// <summary>
    /// Startup entries from the last LoadStartup; UpdateStartupSummary counts from this list.
    /// </summary>
    private List<StartupItem> _startup = [];
    /// <summary>
    /// Set when a disk load starts, so ShowView loads disks only on the first visit and later
    /// reloads come from the refresh button.
    /// </summary>
    private bool _disksLoaded;

    /// <summary>
    /// Native call used only to set a window attribute on the window's handle.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public MainWindow()
    {
        InitializeComponent();
        // Dark title bar.
        SourceInitialized += (_, _) =>
        {
            int dark = 1;
            // The handle exists only from SourceInitialized onwards, which is why this runs in
            // that handler; the flag is passed by reference as a four-byte int.
            DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref dark, sizeof(int));
        };

        // Static machine facts are written once here, while Refresh rewrites the values that
        // change.
        OsText.Text = Format.OsName();
        CpuNameText.Text = Format.CpuName();
        CoresText.Text = $"{Environment.ProcessorCount}{StringTable.GetString112()}";
        MachineText.Text = Environment.MachineName;
        RamTotalText.Text = Format.FormatBytes(Format.TotalMemory().Item1);

        Format.Cpu(); // first CPU sample (result discarded)

        // Each tick refreshes the dashboard, and through Refresh the monitor history as well.
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        // Fills the gauges immediately instead of leaving them empty until the first tick.
        Refresh();
    }

    /// <summary>
    /// Picks a colour from two thresholds checked from the top down: with warn 70 and bad 90, 95
    /// gives Red, 75 gives Orange and 40 gives Blue.
    /// </summary>
    private static SolidColorBrush Level(double pct, double warn, double bad) =>
        pct >= bad ? Red : pct >= warn ? Orange : Blue;

    /// <summary>
    /// Reads CPU, memory, main disk and uptime, updates their gauges, feeds the monitor, then
    /// derives an overall health state from the same readings.
    /// </summary>
    private void Refresh()
    {
        double cpu = Format.Cpu();
        _cpuNow = cpu;
        CpuValue.Text = $"{Math.Round(cpu)}{StringTable.GetString113()}";
        CpuBar.Value = cpu;
        CpuBar.Foreground = Level(cpu, 70, 90);
        // Three bands for the CPU text: below 30, 30 up to 70, and 70 or more.
        CpuText.Text = cpu < 30 ? StringTable.GetString116() : cpu < 70 ? StringTable.GetString115() : StringTable.GetString114();

        var (total, free) = Format.TotalMemory();
        double used = total - free;
        // A zero total shows 0% rather than dividing by zero; for example 16 GB total with 4 GB
        // free gives 75%.
        double pct = total > 0 ? used / total * 100 : 0;
        RamValue.Text = $"{Math.Round(pct)}{StringTable.GetString113()}";
        RamBar.Value = pct;
        RamBar.Foreground = Level(pct, 80, 92);
        RamText.Text = $"{Format.FormatBytes(used)}{StringTable.GetString117()}{Format.FormatBytes(total)}{StringTable.GetString118()}{Format.FormatBytes(free)}{StringTable.GetString119()}";

        var (diskTotal, diskFree, diskName) = Format.MainDisk();
        double diskUsed = diskTotal - diskFree;
        double diskPct = diskTotal > 0 ? diskUsed / diskTotal * 100 : 0;
        DiskTitle.Text = StringTable.GetString120() + diskName;
        DiskValue.Text = $"{Math.Round(diskPct)}{StringTable.GetString113()}";
        DiskBar.Value = diskPct;
        DiskBar.Foreground = Level(diskPct, 80, 92);
        DiskText.Text = $"{Format.FormatBytes(diskUsed)}{StringTable.GetString117()}{Format.FormatBytes(diskTotal)}{StringTable.GetString118()}{Format.FormatBytes(diskFree)}{StringTable.GetString121()}";

        // Environment.TickCount64 counts milliseconds since system start, so this is uptime.
        UptimeText.Text = Format.FormatUptime(TimeSpan.FromMilliseconds(Environment.TickCount64));

        // MonitorTick pushes _cpuNow and _ramNow into the history, so both must be set before the
        // call or the charts would record stale values.
        _ramNow = pct;
        MonitorTick();

        // Health computed from current state.
        var warnings = new List<string>();
        // Each condition adds one warning; the warning count later decides between the orange and
        // red dot.
        if (cpu >= 85) warnings.Add(StringTable.GetString122());
        if (pct >= 90) warnings.Add(StringTable.GetString123());
        // The two disk levels exclude each other, so a disk at 95% adds one warning, not two.
        if (diskPct >= 90) warnings.Add(StringTable.GetString124());
        else if (diskPct >= 80) warnings.Add(StringTable.GetString125());
        // Adds a warning once the system has been running more than seven days.
        if (Environment.TickCount64 > TimeSpan.FromDays(7).TotalMilliseconds) warnings.Add(StringTable.GetString126());

        if (warnings.Count == 0)
        {
            HealthDot.Fill = Green;
            HealthTitle.Text = StringTable.GetString127();
            HealthText.Text = StringTable.GetString128();
        }
        else
        {
            // Red when several warnings exist or when disk or RAM is at 90% or more; a single CPU
            // warning at 88% alone stays Orange.
            HealthDot.Fill = warnings.Count > 1 || diskPct >= 90 || pct >= 90 ? Red : Orange;
            HealthTitle.Text = StringTable.GetString129();
            string joined = string.Join(StringTable.GetString130(), warnings);
            // Upper-cases only the first character of the joined list; the list is never empty in
            // this branch, so index 0 exists.
            HealthText.Text = char.ToUpper(joined[0]) + joined[1..] + StringTable.GetString131();
        }
    }

    /// <summary>
    /// Each view is shown when its name matches and collapsed otherwise, and each nav button gets
    /// the active or inactive style the same way; an unknown name collapses every view.
    /// </summary>
    private void ShowView(string view)
    {
        DashboardView.Visibility = view == StringTable.GetString132() ? Visibility.Visible : Visibility.Collapsed;
        CleanView.Visibility = view == StringTable.GetString133() ? Visibility.Visible : Visibility.Collapsed;
        StartupView.Visibility = view == StringTable.GetString134() ? Visibility.Visible : Visibility.Collapsed;
        NavDashboard.Style = (Style)FindResource(view == StringTable.GetString132() ? StringTable.GetString136() : StringTable.GetString135());
        NavClean.Style = (Style)FindResource(view == StringTable.GetString133() ? StringTable.GetString136() : StringTable.GetString135());
        NavStartup.Style = (Style)FindResource(view == StringTable.GetString134() ? StringTable.GetString136() : StringTable.GetString135());
        MonitorView.Visibility = view == StringTable.GetString137() ? Visibility.Visible : Visibility.Collapsed;
        NavMonitor.Style = (Style)FindResource(view == StringTable.GetString137() ? StringTable.GetString136() : StringTable.GetString135());
        // Redraws at once instead of waiting for the next tick, since MonitorTick skips drawing
        // while the view is hidden.
        if (view == StringTable.GetString137()) DrawCharts();
        DisksView.Visibility = view == StringTable.GetString26() ? Visibility.Visible : Visibility.Collapsed;
        NavDisks.Style = (Style)FindResource(view == StringTable.GetString26() ? StringTable.GetString136() : StringTable.GetString135());
        // Disks load only on the first visit because the inventory is slow; the Disks refresh
        // button reloads on demand.
        if (view == StringTable.GetString26() && !_disksLoaded) LoadDisks();
        GameView.Visibility = view == StringTable.GetString138() ? Visibility.Visible : Visibility.Collapsed;
        NavGame.Style = (Style)FindResource(view == StringTable.GetString138() ? StringTable.GetString136() : StringTable.GetString135());
        // Game, privacy and startup state are read again on every visit so the view matches the
        // system's current settings.
        if (view == StringTable.GetString138()) LoadGame();
        PrivacyView.Visibility = view == StringTable.GetString139() ? Visibility.Visible : Visibility.Collapsed;
        NavPrivacy.Style = (Style)FindResource(view == StringTable.GetString139() ? StringTable.GetString136() : StringTable.GetString135());
        if (view == StringTable.GetString139()) LoadPrivacy();
        if (view == StringTable.GetString134()) LoadStartup();
    }

    private void NavStartup_Click(object sender, RoutedEventArgs e) => ShowView(StringTable.GetString134());

    private void NavMonitor_Click(object sender, RoutedEventArgs e) => ShowView(StringTable.GetString137());

    private void NavDisks_Click(object sender, RoutedEventArgs e) => ShowView(StringTable.GetString26());

    private void NavGame_Click(object sender, RoutedEventArgs e) => ShowView(StringTable.GetString138());

    private void NavPrivacy_Click(object sender, RoutedEventArgs e) => ShowView(StringTable.GetString139());

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The clicked element's Tag holds the target to open through the shell; a missing or
            // non-string Tag also ends in the catch.
            Process.Start(new ProcessStartInfo((string)((FrameworkElement)sender).Tag) { UseShellExecute = true });
        }
        catch
        {
            // Any failure to open the target, including a bad Tag, ends in this informational box
            // instead of an exception.
            MessageBox.Show(this, StringTable.GetString140(), StringTable.GetString141(), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void NavDashboard_Click(object sender, RoutedEventArgs e) => ShowView(StringTable.GetString132());

    private void NavClean_Click(object sender, RoutedEventArgs e) => ShowView(StringTable.GetString133());

    // ----- Clean view -----
    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled during measurement so a second analysis or a clean cannot
        // start on half-measured rules.
        AnalyzeButton.IsEnabled = false;
        CleanButton.IsEnabled = false;
        CleanTotal.Text = StringTable.GetString422();
        CleanStatus.Text = StringTable.GetString423();
        CleanList.Children.Clear();

        // Takes a fresh rule set each time, so sizes from an earlier analysis are never reused.
        _categories = CleanupService.GetDefaultRules();
        await Task.Run(() =>
        {
            foreach (var c in _categories)
            {
                // A rule that throws while measuring is zeroed, which makes Worth reject it so its
                // card shows disabled and unchecked.
                try { CleanupService.MeasureTarget(c); } catch { c.SetTotalSize(0); c.SetItemCount(0); }
            }
        });

        // After the await the method continues on the UI thread, so the list can be built from the
        // measured rules here.
        BuildCleanList();
        AnalyzeButton.Content = StringTable.GetString424();
        AnalyzeButton.IsEnabled = true;
        CleanStatus.Text = StringTable.GetString425();
        // Also enables the clean button, but only if the default selection adds up to more than
        // zero bytes.
        UpdateCleanTotal();
    }

    /// <summary>
    /// Rebuilds one card per rule, with a checkbox, name and description, and size, and registers
    /// each checkbox in _checks.
    /// </summary>
    private void BuildCleanList()
    {
        CleanList.Children.Clear();
        _checks.Clear();

        foreach (var cat in _categories)
        {
            // Rules below the Worth threshold get a disabled, unchecked box and a placeholder text
            // in place of their size.
            bool hasSize = Worth(cat);

            var check = new CheckBox
            {
                Style = (Style)FindResource(StringTable.GetString142()),
                IsChecked = cat.GetIsEnabled() && hasSize,
                IsEnabled = hasSize,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 16, 0),
            };
            // Every check change recomputes the selected total and the clean button state.
            check.Checked += (_, _) => UpdateCleanTotal();
            check.Unchecked += (_, _) => UpdateCleanTotal();
            _checks[cat] = check;

            var textStack = new StackPanel();
            textStack.Children.Add(new TextBlock { Text = cat.DisplayName, FontSize = 16, FontWeight = FontWeights.SemiBold });
            textStack.Children.Add(new TextBlock { Text = cat.Description, Style = (Style)FindResource(StringTable.GetString143()), Margin = new Thickness(0, 4, 0, 0) });

            var sizeText = new TextBlock
            {
                Text = hasSize ? Format.FormatBytes(cat.GetTotalSize()) : StringTable.GetString144(),
                FontSize = hasSize ? 18 : 14,
                FontWeight = hasSize ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = hasSize ? Brushes.White : (Brush)FindResource(StringTable.GetString145()),
                Margin = new Thickness(24, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };

            // Three columns: checkbox and size take their natural width, and the text column takes
            // the rest.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(check, 0);
            Grid.SetColumn(textStack, 1);
            Grid.SetColumn(sizeText, 2);
            row.Children.Add(check);
            row.Children.Add(textStack);
            row.Children.Add(sizeText);

            var card = new Border { Style = (Style)FindResource(StringTable.GetString146()), Margin = new Thickness(0, 0, 0, 10), Child = row };
            CleanList.Children.Add(card);
        }
    }

    /// <summary>
    /// Recycle-bin rules count as soon as they hold any bytes; all other rules need at least
    /// 1,048,576 bytes, so an 800 KB cache is not offered.
    /// </summary>
    private static bool Worth(CleanupRule c) => c.GetUsesRecycleBin() ? c.GetTotalSize() > 0 : c.GetTotalSize() >= 1024 * 1024;

    /// <summary>
    /// Totals the checked rules and all worthwhile rules to pick one of three summary texts and to
    /// enable cleaning only when something is selected.
    /// </summary>
    private void UpdateCleanTotal()
    {
        long selected = _checks.Where(k => k.Value.IsChecked == true).Sum(k => k.Key.GetTotalSize());
        long potential = _categories.Where(Worth).Sum(c => c.GetTotalSize());
        // A selection shows its size; with nothing selected, the second text shows when worthwhile
        // space exists and the third when none does.
        CleanTotal.Text = selected > 0 ? Format.FormatBytes(selected) + StringTable.GetString149() : potential > 0 ? StringTable.GetString148() : StringTable.GetString147();
        CleanButton.IsEnabled = selected > 0;
    }

    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        // Worth is checked again on top of the checkbox state, so only rules above the threshold
        // are cleaned.
        var selected = _checks.Where(k => k.Value.IsChecked == true && Worth(k.Key)).Select(k => k.Key).ToList();
        if (selected.Count == 0) return;

        long ready = selected.Sum(c => c.GetTotalSize());
        string names = string.Join(StringTable.GetString426(), selected.Select(c => StringTable.GetString411() + c.DisplayName + StringTable.GetString371() + Format.FormatBytes(c.GetTotalSize()) + StringTable.GetString372()));
        // The prompt lists each rule with its size plus the total, and defaults to No, so pressing
        // Enter cancels.
        var result = MessageBox.Show(this, $"{StringTable.GetString427()}{names}{StringTable.GetString428()}{Format.FormatBytes(ready)}{StringTable.GetString429()}", StringTable.GetString430(),
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (result != MessageBoxResult.Yes) return;

        AnalyzeButton.IsEnabled = false;
        CleanButton.IsEnabled = false;
        // Locks every control that could change the selection while the cleanup runs.
        foreach (var check in _checks.Values) check.IsEnabled = false;
        CleanTotal.Text = StringTable.GetString431();
        CleanStatus.Text = StringTable.GetString432();

        long freed = 0, errors = 0;
        // Rules are cleaned one after another on a worker thread; freed and errors are only read
        // after the await completes.
        await Task.Run(() =>
        {
            foreach (var cat in selected)
            {
                try
                {
                    var r = CleanupService.CleanTarget(cat);
                    freed += r.GetBytesFreed();
                    errors += r.GetFailures();
                }
                // A rule that throws counts all its measured files as failures, not as a success.
                catch { errors += cat.GetItemCount(); }
            }
            // Measures every rule again, cleaned or not, so the rebuilt list shows what remains; a
            // failed measurement keeps the rule's existing values.
            foreach (var cat in _categories)
            {
                try { CleanupService.MeasureTarget(cat); } catch { }
            }
        });

        // UpdateCleanTotal runs before the next line so it can set the clean button state, and its
        // summary text is then replaced with the freed amount.
        BuildCleanList();
        UpdateCleanTotal();
        AnalyzeButton.IsEnabled = true;
        CleanTotal.Text = Format.FormatBytes(freed) + StringTable.GetString433();
        CleanStatus.Text = errors > 0 ? $"{errors}{StringTable.GetString435()}" : StringTable.GetString434();

        // Free space changed: refresh the disk gauges.
        Refresh();
    }

    // ----- Startup -----
    private void LoadStartup()
    {
        // Rebuilds the startup list from the system on each visit, one card per entry with a
        // toggle whose edits are written straight away through Startup.SetEnabled.
        _startup = Startup.List();
        bool admin = Startup.IsAdmin();
        StartupList.Children.Clear();

        foreach (var it in _startup)
        {
            var name = new TextBlock { Text = it.Name, FontSize = 16, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };

            var sub = new List<string>();
            if (!string.IsNullOrEmpty(it.GetSource())) sub.Add(it.GetSource());
            // The command is shown only when it adds something beyond the entry name.
            if (!string.IsNullOrEmpty(it.GetCommand()) && it.GetCommand() != it.Name) sub.Add(it.GetCommand());
            if (it.GetIsSystemWide()) sub.Add(StringTable.GetString150());
            var subLine = new TextBlock
            {
                Text = string.Join(StringTable.GetString151(), sub),
                Style = (Style)FindResource(StringTable.GetString143()),
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
            };

            // Entries flagged as big are drawn in the same colour as the green brush; the rest use
            // the muted resource brush.
            var impact = new TextBlock
            {
                Text = it.GetImpact(),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13.5,
                Margin = new Thickness(0, 8, 0, 0),
                Foreground = it.GetIsBig() ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString152())) : (Brush)FindResource(StringTable.GetString145()),
            };

            var textStack = new StackPanel();
            textStack.Children.Add(name);
            if (sub.Count > 0) textStack.Children.Add(subLine);
            textStack.Children.Add(impact);

            // Per-user entries can always be toggled; system-wide ones only when the process runs
            // as administrator.
            bool editable = !it.GetIsSystemWide() || admin;
            var stateLabel = new TextBlock
            {
                Text = it.GetIsEnabled() ? StringTable.GetString154() : StringTable.GetString153(),
                Foreground = (Brush)FindResource(StringTable.GetString145()),
                FontSize = 13.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                MinWidth = 70,
                TextAlignment = TextAlignment.Right,
            };
            var stateCheck = new CheckBox
            {
                Style = (Style)FindResource(StringTable.GetString155()),
                IsChecked = it.GetIsEnabled(),
                IsEnabled = editable,
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (!editable) stateCheck.ToolTip = StringTable.GetString156();
            // Click fires only on user interaction, so resetting IsChecked in code below does not
            // trigger this handler again.
            stateCheck.Click += (_, _) =>
            {
                bool enable = stateCheck.IsChecked == true;
                // Confirmation before disabling a high-impact entry.
                if (!enable && it.GetIsBig())
                {
                    var confirm = MessageBox.Show(this, StringTable.GetString415() + it.Name + StringTable.GetString416(), StringTable.GetString417(),
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                    // Cancelling the confirmation puts the toggle back on and changes nothing on
                    // the system.
                    if (confirm != MessageBoxResult.Yes)
                    {
                        stateCheck.IsChecked = true;
                        return;
                    }
                }

                // The label and summary change only after the change was written; on failure the
                // toggle is flipped back so it matches the unchanged entry.
                if (Startup.SetEnabled(it, enable))
                {
                    stateLabel.Text = enable ? StringTable.GetString154() : StringTable.GetString153();
                    UpdateStartupSummary(admin);
                }
                else
                {
                    stateCheck.IsChecked = !enable;
                    MessageBox.Show(this, StringTable.GetString418(), StringTable.GetString419(), MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };
            var toggleStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(24, 0, 0, 0),
            };
            toggleStack.Children.Add(stateLabel);
            toggleStack.Children.Add(stateCheck);

            // Layout: name/subtitle + impact on the left, enable/disable on the right.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(textStack, 0);
            Grid.SetColumn(toggleStack, 1);
            row.Children.Add(textStack);
            row.Children.Add(toggleStack);

            var card = new Border { Style = (Style)FindResource(StringTable.GetString146()), Margin = new Thickness(0, 0, 0, 10), Child = row };
            StartupList.Children.Add(card);
        }
        // Runs once after every card exists, and again after each successful toggle.
        UpdateStartupSummary(admin);
    }

    /// <summary>
    /// Counts enabled entries from the items' own flags and shows the admin button only when
    /// system-wide entries exist that this process cannot change.
    /// </summary>
    private void UpdateStartupSummary(bool admin)
    {
        int enabledCount = _startup.Count(i => i.GetIsEnabled());
        // Counts above one pick a different word fragment, so zero and one share the same form; an
        // empty list gets its own message.
        StartupTotal.Text = _startup.Count > 0
            ? $"{enabledCount}{StringTable.GetString157()}{(enabledCount > 1 ? StringTable.GetString158() : StringTable.GetString20())}{StringTable.GetString159()}{(enabledCount > 1 ? StringTable.GetString158() : StringTable.GetString20())}{StringTable.GetString160()}{_startup.Count}"
            : StringTable.GetString161();

        bool needsAdmin = !admin && _startup.Any(i => i.GetIsSystemWide());
        AdminButton.Visibility = needsAdmin ? Visibility.Visible : Visibility.Collapsed;
        StartupStatus.Text = needsAdmin ? StringTable.GetString163() : StringTable.GetString162();
    }

    /// <summary>
    /// Starts this executable again with an elevated shell verb and closes the current instance.
    /// </summary>
    private void Admin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shutdown is reached only if Process.Start returned, so a failed or refused start
            // leaves this window running.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = StringTable.GetString164() });
            Application.Current.Shutdown();
        }
        catch { /* UAC cancelled */ }
    }

    // ----- Monitor view -----
    private readonly SystemMonitor _monitor = new();
    /// <summary>
    /// Rolling histories, one value per tick, read by DrawCharts; down and up hold network rates in
    /// bytes per second.
    /// </summary>
    private readonly List<double> _hCpu = [], _hRam = [], _hGpu = [], _hDown = [], _hUp = [];
    private const int HistoryLength = 60; // 2 minutes of history at 2 s
    private double _cpuNow, _ramNow;
    /// <summary>
    /// Counts monitor ticks so the process tables refresh on every second tick only.
    /// </summary>
    private int _tick;

    /// <summary>
    /// Keeps at most HistoryLength values by dropping the oldest once the list grows past it, so
    /// index 0 is always the oldest sample.
    /// </summary>
    private static void Push(List<double> h, double v)
    {
        h.Add(v);
        if (h.Count > HistoryLength) h.RemoveAt(0);
    }

    /// <summary>
    /// Converts bytes per second to KB, switching to MB from 1024 KB: 2,097,152 B/s gives 2048 KB
    /// and is shown as 2 MB.
    /// </summary>
    private static string Speed(double bytesPerSec)
    {
        double kb = bytesPerSec / 1024;
        return kb < 1024 ? kb.ToString(StringTable.GetString165(), Format.Invariant) + StringTable.GetString166() : (kb / 1024).ToString(StringTable.GetString167(), Format.Invariant) + StringTable.GetString168();
    }

    /// <summary>
    /// Samples GPU, temperatures and network each tick and always records history; the text,
    /// alerts, charts and process tables update only while the monitor view is visible.
    /// </summary>
    private void MonitorTick()
    {
        _tick++;
        double? gpu = _monitor.GetGpuUsagePercent();
        var (gpuTempC, gpuMemUsed, gpuMemTotal, fanPercent) = Hardware.ReadSnapshot();
        double? cpuTempC = _monitor.GetCpuTemperature();
        var (down, up) = _monitor.SampleNetworkRate();

        // A missing GPU reading is stored as 0 so the GPU history stays the same length as the
        // others.
        Push(_hCpu, _cpuNow);
        Push(_hRam, _ramNow);
        Push(_hGpu, gpu ?? 0);
        Push(_hDown, down);
        Push(_hUp, up);

        // Everything below is display work, skipped while the view is hidden; the history above
        // has already been recorded.
        if (MonitorView.Visibility != Visibility.Visible) return;

        MCpuBig.Text = $"{Math.Round(_cpuNow)}{StringTable.GetString113()}";
        // Without a CPU temperature the subtitle falls back to the core count.
        MCpuSub.Text = cpuTempC == null ? $"{Environment.ProcessorCount}{StringTable.GetString112()}" : $"{StringTable.GetString169()}{Math.Round(cpuTempC.Value)}{StringTable.GetString170()}";

        var (ramTotal, ramFree) = Format.TotalMemory();
        MRamBig.Text = $"{Math.Round(_ramNow)}{StringTable.GetString113()}";
        MRamSub.Text = $"{Format.FormatBytes(ramTotal - ramFree)}{StringTable.GetString117()}{Format.FormatBytes(ramTotal)}";

        MGpuBig.Text = gpu == null ? StringTable.GetString171() : $"{Math.Round(gpu.Value)}{StringTable.GetString113()}";
        var gpuBits = new List<string>();
        if (!string.IsNullOrEmpty(Hardware.GetGpuName())) gpuBits.Add(Hardware.GetGpuName());
        if (gpuTempC != null) gpuBits.Add($"{gpuTempC}{StringTable.GetString170()}");
        if (gpuMemTotal > 0) gpuBits.Add($"{StringTable.GetString172()}{Format.FormatBytes(gpuMemUsed)}{StringTable.GetString173()}{Format.FormatBytes(gpuMemTotal)}");
        if (fanPercent != null) gpuBits.Add($"{StringTable.GetString174()}{fanPercent}{StringTable.GetString113()}");
        MGpuSub.Text = gpuBits.Count > 0 ? string.Join(StringTable.GetString151(), gpuBits) : StringTable.GetString175();

        MNetBig.Text = Speed(down);
        MNetSub.Text = $"{StringTable.GetString176()}{Speed(down)}{StringTable.GetString177()}{Speed(up)}";

        var alerts = new List<string>();
        // Nullable comparisons are false when a reading is missing, so an absent sensor never
        // raises an alert.
        if (gpuTempC >= 85) alerts.Add($"{StringTable.GetString178()}{gpuTempC}{StringTable.GetString179()}");
        if (cpuTempC >= 85) alerts.Add($"{StringTable.GetString180()}{Math.Round(cpuTempC.Value)}{StringTable.GetString181()}");
        MonitorAlert.Visibility = alerts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Joins the alerts and upper-cases the first character; with no alerts the panel is
        // collapsed and its text cleared.
        MonitorAlertText.Text = alerts.Count > 0 ? char.ToUpper(alerts[0][0]) + string.Join(StringTable.GetString182(), alerts)[1..] : StringTable.GetString20();

        DrawCharts();

        // Top processes: less frequently.
        if (_tick % 2 == 0)
        {
            // Starting from tick 1, the tables update on ticks 2, 4 and so on, that is every four
            // seconds, and only on ticks where the view is visible.
            var procs = _monitor.GetProcessSamples();
            FillTop(TopCpu, procs.OrderByDescending(p => p.GetCpuPercent()).Take(6), p => p.GetCpuPercent() >= 0.5 ? $"{Math.Round(p.GetCpuPercent())}{StringTable.GetString113()}" : StringTable.GetString412());
            FillTop(TopRam, procs.OrderByDescending(p => p.GetMemoryBytes()).Take(6), p => Format.FormatBytes(p.GetMemoryBytes()));
        }

        // The note gets one extra suffix when no GPU temperature is available.
        MonitorNote.Text = StringTable.GetString183() + (gpuTempC != null ? StringTable.GetString20() : StringTable.GetString184());
    }

    /// <summary>
    /// Rebuilds a ranking panel with one row per process: name on the left, the formatted value on
    /// the right.
    /// </summary>
    private void FillTop(StackPanel panel, IEnumerable<ProcessInfo> items, Func<ProcessInfo, string> value)
    {
        panel.Children.Clear();
        foreach (var p in items)
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            var v = new TextBlock { Text = value(p), FontWeight = FontWeights.Medium, FontSize = 14 };
            // The value is docked right and added first, so the name, as the last child, fills the
            // remaining width and is trimmed with an ellipsis.
            DockPanel.SetDock(v, Dock.Right);
            row.Children.Add(v);
            row.Children.Add(new TextBlock
            {
                Text = p.GetName(), FontSize = 14, Foreground = (Brush)FindResource(StringTable.GetString145()),
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 12, 0),
            });
            panel.Children.Add(row);
        }
    }

    /// <summary>
    /// CPU, RAM and GPU are percentages on a fixed 0–100 scale; network down and up share one
    /// canvas and one scale.
    /// </summary>
    private void DrawCharts()
    {
        DrawChart(MCpuChart, _hCpu, 100, Blue);
        DrawChart(MRamChart, _hRam, 100, Blue);
        DrawChart(MGpuChart, _hGpu, 100, Blue);

        // Shared network scale: same amplitude for down and up.
        double netMax = Math.Max(65536, (_hDown.Concat(_hUp).DefaultIfEmpty(0).Max()) * 1.15);
        DrawChart(MNetChart, _hDown, netMax, Blue);
        // clear is false so the up line is drawn over the down line just drawn on the same canvas.
        DrawChart(MNetChart, _hUp, netMax, Orange, clear: false);
    }

    /// <summary>
    /// Draws a line and a translucent area under it, with the newest sample at the right edge and
    /// the x spacing fixed by HistoryLength rather than by the sample count.
    /// </summary>
    private static void DrawChart(Canvas canvas, List<double> data, double max, SolidColorBrush color, bool clear = true)
    {
        if (clear) canvas.Children.Clear();
        double w = canvas.ActualWidth, h = canvas.ActualHeight;
        // A canvas without size, such as one that is collapsed, draws nothing, and so does a
        // history with fewer than two points.
        if (w <= 0 || h <= 0 || data.Count < 2 || max <= 0) return;

        int len = HistoryLength - 1;
        double dx = w / len;
        // With width 590 the step is 590 / 59 = 10; ten samples then start at 590 − 9 × 10 = 500,
        // so a short history fills the chart from the right.
        double startX = w - (data.Count - 1) * dx;

        var line = new Polyline { Stroke = color, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
        // Fill uses the line colour at alpha 40 out of 255.
        var fill = new Polygon { Fill = new SolidColorBrush(Color.FromArgb(40, color.Color.R, color.Color.G, color.Color.B)) };
        fill.Points.Add(new Point(startX, h));

        for (int i = 0; i < data.Count; i++)
        {
            double x = startX + i * dx;
            // Values are clamped to the scale and kept 2 px from each edge: with h = 100, a value
            // equal to max lands at y = 2 and zero at y = 98.
            double y = h - System.Math.Clamp(data[i] / max, 0, 1) * (h - 4) - 2;
            line.Points.Add(new Point(x, y));
            fill.Points.Add(new Point(x, y));
        }
        // The polygon starts and ends on the bottom edge, which closes the area under the line.
        fill.Points.Add(new Point(startX + (data.Count - 1) * dx, h));

        // Fill is added before the line so the line is drawn on top.
        canvas.Children.Add(fill);
        canvas.Children.Add(line);
    }

    // ----- Disks view -----
    private void DisksRefresh_Click(object sender, RoutedEventArgs e) => LoadDisks();

    /// <summary>
    /// Parses a colour string into a new brush each call, so setting its Opacity does not touch any
    /// shared brush.
    /// </summary>
    private static SolidColorBrush Hex(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Loads the disk inventory off the UI thread, then builds a summary and one card per disk with
    /// a health badge, details and a usage bar per volume.
    /// </summary>
    private async void LoadDisks()
    {
        // Set before the await, so a return visit while loading does not start a second load.
        _disksLoaded = true;
        DisksRefresh.IsEnabled = false;
        DisksTitle.Text = StringTable.GetString450();
        DisksStatus.Text = StringTable.GetString451();
        DiskList.Children.Clear();

        // The inventory query runs on a worker thread; the refresh button stays disabled until the
        // cards are built.
        var disks = await Task.Run(() => DiskInventory.GetDiskRecords());

        bool admin = Startup.IsAdmin();
        int warn = disks.Count(d => d.GetHealth() == StringTable.GetString413() || d.GetHealth() == StringTable.GetString414());
        // A volume counts as full at 90% used: 500 GB with 40 GB free is 92% and is listed;
        // zero-size volumes are skipped.
        var fullVolumes = disks.SelectMany(d => d.GetVolumes())
            .Where(v => v.GetTotalSize() > 0 && (double)(v.GetTotalSize() - v.GetFreeSpace()) / v.GetTotalSize() >= 0.9)
            .ToList();
        // Health warnings take priority over full volumes when picking the title.
        DisksTitle.Text = warn > 0 ? StringTable.GetString454() : fullVolumes.Count > 0 ? StringTable.GetString453() : StringTable.GetString452();

        // Disks whose id matches this string are left out of the count and get no health badge.
        int known = disks.Count(d => d.GetId() != StringTable.GetString47());
        var notes = new List<string>
        {
            $"{known}{StringTable.GetString455()}{(known > 1 ? StringTable.GetString158() : StringTable.GetString20())}{StringTable.GetString456()}{(known > 1 ? StringTable.GetString158() : StringTable.GetString20())}{StringTable.GetString457()}{(known > 1 ? StringTable.GetString158() : StringTable.GetString20())}{StringTable.GetString131()}"
        };
        if (fullVolumes.Count > 0) notes.Add(StringTable.GetString458() + string.Join(StringTable.GetString130(), fullVolumes.Select(v => v.GetDriveLetter())) + StringTable.GetString459());
        if (!admin) notes.Add(StringTable.GetString460());
        DisksStatus.Text = string.Join(StringTable.GetString284(), notes);

        DisksAdminButton.Visibility = admin ? Visibility.Collapsed : Visibility.Visible;

        foreach (var disk in disks)
        {
            var stack = new StackPanel();
            var header = new DockPanel();

            // Health badge.
            if (disk.GetId() != StringTable.GetString47())
            {
                // Maps each health value to a label and colour; anything not matched gets the
                // last, default entry.
                var (label, back, fore) = disk.GetHealth() switch
                {
                    var h when h == StringTable.GetString461() => (StringTable.GetString462(), StringTable.GetString152(), StringTable.GetString152()),
                    var h when h == StringTable.GetString413() => (StringTable.GetString463(), StringTable.GetString215(), StringTable.GetString215()),
                    var h when h == StringTable.GetString414() => (StringTable.GetString464(), StringTable.GetString216(), StringTable.GetString216()),
                    _ => (StringTable.GetString465(), StringTable.GetString466(), StringTable.GetString466()),
                };
                var badgeBack = Hex(back);
                // Same colour for text and background, with the background at 16% opacity so the
                // label stays readable over it.
                badgeBack.Opacity = 0.16;
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(10, 3, 10, 3),
                    Background = badgeBack,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = label, Foreground = Hex(fore), FontSize = 13, FontWeight = FontWeights.Medium },
                };
                // Docked right and added before the heading, so the heading fills the remaining
                // width.
                DockPanel.SetDock(badge, Dock.Right);
                header.Children.Add(badge);
            }

            var heads = new StackPanel();
            heads.Children.Add(new TextBlock { Text = disk.GetFriendlyName(), FontSize = 17, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            var sub = new List<string>();
            if (!string.IsNullOrEmpty(disk.GetCategory())) sub.Add(disk.GetCategory());
            if (disk.GetSize() > 0) sub.Add(Format.FormatBytes(disk.GetSize()));
            if (disk.GetTemperature() != null) sub.Add($"{disk.GetTemperature()}{StringTable.GetString170()}");
            // Wear is shown only for disks whose category starts with the given prefix.
            if (disk.GetWear() != null && disk.GetCategory().StartsWith(StringTable.GetString35())) sub.Add($"{StringTable.GetString467()}{disk.GetWear()}{StringTable.GetString113()}");
            // Power-on hours are rendered with the uptime formatter.
            if (disk.GetPowerOnHours() != null) sub.Add($"{Format.FormatUptime(TimeSpan.FromHours(disk.GetPowerOnHours().Value))}{StringTable.GetString468()}");
            if (sub.Count > 0) heads.Children.Add(new TextBlock { Text = string.Join(StringTable.GetString151(), sub), Style = (Style)FindResource(StringTable.GetString143()), Margin = new Thickness(0, 2, 0, 0) });
            header.Children.Add(heads);

            stack.Children.Add(header);

            // Disks in one specific category get an extra explanatory line under the header.
            if (disk.GetCategory() == StringTable.GetString37())
                stack.Children.Add(new TextBlock { Text = StringTable.GetString469(), Style = (Style)FindResource(StringTable.GetString143()), Margin = new Thickness(0, 8, 0, 0) });

            foreach (var v in disk.GetVolumes())
            {
                // Percent used, with 0 for zero-size volumes; 200 GB total with 50 GB free gives
                // 75%.
                double pct = v.GetTotalSize() > 0 ? (double)(v.GetTotalSize() - v.GetFreeSpace()) / v.GetTotalSize() * 100 : 0;
                var vol = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
                var head2 = new DockPanel();
                var pctText = new TextBlock { Text = $"{Math.Round(pct)}{StringTable.GetString113()}", FontWeight = FontWeights.SemiBold, FontSize = 15 };
                DockPanel.SetDock(pctText, Dock.Right);
                head2.Children.Add(pctText);
                string line = $"{v.GetDriveLetter()}{(string.IsNullOrWhiteSpace(v.GetVolumeLabel()) ? StringTable.GetString20() : $"{StringTable.GetString470()}{v.GetVolumeLabel()}")}{(v.GetIsSystem() ? StringTable.GetString471() : StringTable.GetString20())}";
                head2.Children.Add(new TextBlock { Text = line, FontSize = 15, FontWeight = FontWeights.Medium });
                vol.Children.Add(head2);

                var bar = new ProgressBar { Style = (Style)FindResource(StringTable.GetString472()) };
                bar.Value = pct;
                bar.Margin = new Thickness(0, 8, 0, 6);
                // Volumes turn red from 90% here, while the dashboard disk gauge uses 92.
                bar.Foreground = Level(pct, 80, 90);
                vol.Children.Add(bar);
                vol.Children.Add(new TextBlock { Text = $"{Format.FormatBytes(v.GetTotalSize() - v.GetFreeSpace())}{StringTable.GetString117()}{Format.FormatBytes(v.GetTotalSize())}{StringTable.GetString118()}{Format.FormatBytes(v.GetFreeSpace())}{StringTable.GetString473()}{v.GetFileSystem()}{StringTable.GetString131()}", Style = (Style)FindResource(StringTable.GetString143()) });

                // Suggest freeing space if the system volume is full.
                if (v.GetIsSystem() && pct >= 75)
                {
                    // The button just switches to the clean view; the analysis there still has to
                    // be started by hand.
                    var act = new Button { Content = StringTable.GetString474(), Style = (Style)FindResource(StringTable.GetString193()), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
                    act.Click += (_, _) => ShowView(StringTable.GetString133());
                    vol.Children.Add(act);
                }

                stack.Children.Add(vol);
            }

            var card = new Border { Style = (Style)FindResource(StringTable.GetString146()), Margin = new Thickness(0, 0, 0, 12), Child = stack };
            DiskList.Children.Add(card);
        }

        DisksRefresh.IsEnabled = true;
    }

    // ----- Game Mode view -----
    private readonly Dictionary<OptimizationItem, CheckBox> _gameChecks = new();

    /// <summary>
    /// Reads the saved game-mode state and the active power plan, sets the header and buttons, and
    /// rebuilds the list of running targets as checkboxes.
    /// </summary>
    private void LoadGame()
    {
        var state = GameModeManager.LoadSettings();
        // High performance is detected by comparing the active plan's GUID with the known
        // high-performance GUID.
        bool highPerformance = GameModeManager.GetActivePlanGuid() == GameModeManager.HighPerformanceGuid;

        GameDot.Fill = state.Active ? Green : new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString185()));
        GameTitle.Text = state.Active ? StringTable.GetString187() : StringTable.GetString186();
        GameStatus.Text = state.Active ? StringTable.GetString189() : StringTable.GetString188();
        GameButton.Content = state.Active ? StringTable.GetString191() : StringTable.GetString190();
        GameButton.Style = (Style)FindResource(state.Active ? StringTable.GetString193() : StringTable.GetString192());

        GamePowerText.Text = highPerformance ? StringTable.GetString195() : StringTable.GetString194();

        // Background-process checkboxes.
        GameApps.Children.Clear();
        _gameChecks.Clear();

        var targets = GameModeManager.GetRunningTargets();
        var header = new TextBlock
        {
            Text = targets.Count > 0 ? StringTable.GetString197() : StringTable.GetString196(),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 10),
        };
        GameApps.Children.Add(header);

        foreach (var svc in targets)
        {
            var check = new CheckBox
            {
                Style = (Style)FindResource(StringTable.GetString142()),
                IsChecked = svc.GetEnabled(),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 16, 0),
                IsEnabled = !state.Active,
            };
            _gameChecks[svc] = check;

            var gain = new TextBlock
            {
                Text = Format.FormatBytes(svc.GetMemoryBytes()),
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                Margin = new Thickness(16, 0, 0, 0),
            };

            var textStack = new StackPanel();
            textStack.Children.Add(new TextBlock { Text = svc.DisplayName, FontSize = 15, FontWeight = FontWeights.SemiBold });
            textStack.Children.Add(new TextBlock { Text = svc.Description, Style = (Style)FindResource(StringTable.GetString143()), Margin = new Thickness(0, 2, 0, 0) });

            // Check docked left and memory size docked right; the text stack, added last, fills
            // the space in between.
            var row = new DockPanel();
            DockPanel.SetDock(check, Dock.Left);
            DockPanel.SetDock(gain, Dock.Right);
            row.Children.Add(check);
            row.Children.Add(gain);
            row.Children.Add(textStack);

            var card = new Border { Style = (Style)FindResource(StringTable.GetString146()), Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(20, 14, 20, 14) };
            card.Child = row;
            GameApps.Children.Add(card);
        }

        // Windows game mode (worth enabling if it is not already).
        GamePower.IsEnabled = !state.Active;
        bool gameModeOn = GameModeManager.ReadGameModeFlag();
        WinGameText.Text = gameModeOn ? StringTable.GetString199() : StringTable.GetString198();
        WinGameButton.Visibility = gameModeOn ? Visibility.Collapsed : Visibility.Visible;
        bool? hags = GameModeManager.ReadGpuSchedulingFlag();
        // Three-way text: on, off, or a third message when the flag could not be read (null).
        HagsText.Text = hags == true
            ? StringTable.GetString200()
            : hags == false ? StringTable.GetString201() : StringTable.GetString202();
    }

    /// <summary>
    /// Writes the flag, then reloads the view so the text and button come from the newly read
    /// state.
    /// </summary>
    private void WinGame_Click(object sender, RoutedEventArgs e)
    {
        GameModeManager.WriteGameModeFlag();
        LoadGame();
    }

    /// <summary>
    /// Toggles game mode: when active it restores the power plan, otherwise it applies the selected
    /// targets and optional plan switch and reports what happened.
    /// </summary>
    private async void GameButton_Click(object sender, RoutedEventArgs e)
    {
        var state = GameModeManager.LoadSettings();
        GameButton.IsEnabled = false;

        // Settings are read fresh here, not from the view, so the action matches the stored state
        // even if the view is out of date.
        if (state.Active)
        {
            bool ok = await Task.Run(() => GameModeManager.RestorePowerPlan());
            LoadGame();
            GameStatus.Text = ok ? StringTable.GetString437() : StringTable.GetString436();
            GameButton.IsEnabled = true;
            return;
        }

        // Selections are taken before LoadGame rebuilds _gameChecks and discards these checkboxes.
        var services = _gameChecks.Where(k => k.Value.IsChecked == true).Select(k => k.Key).ToList();
        bool power = GamePower.IsChecked == true;

        GameTitle.Text = StringTable.GetString438();
        GameStatus.Text = services.Count > 0
            ? StringTable.GetString440()
            : StringTable.GetString439();

        // Plan switch takes time: asynchronous to keep the UI responsive.
        var report = await Task.Run(() => GameModeManager.Optimize(services, power));
        // Reloading resets the header and status, so the report text below must be written after
        // this call.
        LoadGame();

        var parts = new List<string>();
        // The plan result is reported only if a plan switch was requested.
        if (power)
            parts.Add(report.PlanSwitched ? StringTable.GetString442() : StringTable.GetString441());
        if (report.ClosedCount > 0)
            parts.Add($"{report.ClosedCount}{StringTable.GetString157()}{(report.ClosedCount > 1 ? StringTable.GetString158() : StringTable.GetString20())}{StringTable.GetString443()}{(report.ClosedCount > 1 ? StringTable.GetString158() : StringTable.GetString20())}{StringTable.GetString130()}{Format.FormatBytes(report.FreedBytes)}{StringTable.GetString444()}");
        if (report.StillRunning.Count > 0)
            parts.Add($"{StringTable.GetString445()}{string.Join(StringTable.GetString130(), report.StillRunning)}{StringTable.GetString446()}");

        // Parts are joined and the first character upper-cased; when nothing happened, a fixed
        // message is used.
        GameStatus.Text = parts.Count > 0
            ? char.ToUpper(parts[0][0]) + string.Join(StringTable.GetString448(), parts)[1..] + StringTable.GetString449()
            : StringTable.GetString447();
        GameButton.IsEnabled = true;
    }

    // ----- Privacy view -----
    private List<PrivacySetting> _privacy = [];

    /// <summary>
    /// Builds one card per privacy tweak with a toggle that applies the change immediately;
    /// admin-only tweaks are locked without elevation.
    /// </summary>
    private void LoadPrivacy()
    {
        bool admin = Startup.IsAdmin();
        _privacy = Privacy.CreateTweaks();
        PrivacyList.Children.Clear();

        foreach (var setting in _privacy)
        {
            // Current state is read through Privacy.TryInvoke from each setting's IsEnabled.
            bool active = Privacy.TryInvoke(setting.IsEnabled);
            // Same rule as startup entries: tweaks that need admin rights are read-only without
            // elevation.
            bool editable = !setting.GetRequiresAdmin() || admin;

            var label = new TextBlock
            {
                Text = active ? StringTable.GetString204() : StringTable.GetString203(),
                Foreground = (Brush)FindResource(StringTable.GetString145()),
                FontSize = 13.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                MinWidth = 64,
                TextAlignment = TextAlignment.Right,
            };

            var check = new CheckBox
            {
                Style = (Style)FindResource(StringTable.GetString155()),
                IsChecked = active,
                IsEnabled = editable,
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (!editable) check.ToolTip = StringTable.GetString156();

            // A failed change flips the toggle back and leaves the label as it was; the summary is
            // recomputed either way.
            check.Click += (_, _) =>
            {
                bool want = check.IsChecked == true;
                try
                {
                    setting.ApplyChange(want);
                    label.Text = want ? StringTable.GetString204() : StringTable.GetString203();
                }
                catch
                {
                    check.IsChecked = !want;
                    MessageBox.Show(this, StringTable.GetString420(), StringTable.GetString421(), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // The summary reads the actual settings again rather than trusting the checkbox.
                UpdatePrivacySummary(admin);
            };

            var toggle = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(24, 0, 0, 0),
            };
            toggle.Children.Add(label);
            toggle.Children.Add(check);

            // Title + description + hint, with the toggle on the right.
            var heading = new StackPanel();
            heading.Children.Add(new TextBlock { Text = $"{setting.Title}{(setting.GetRequiresAdmin() ? StringTable.GetString205() : StringTable.GetString20())}", FontSize = 16, FontWeight = FontWeights.SemiBold });
            heading.Children.Add(new TextBlock
            {
                Text = setting.Description,
                Style = (Style)FindResource(StringTable.GetString143()),
                Margin = new Thickness(0, 4, 0, 0),
            });
            // The hint line is added only when the setting has one, and is drawn in the shared
            // orange brush.
            if (!string.IsNullOrEmpty(setting.GetHint()))
            {
                heading.Children.Add(new TextBlock
                {
                    Text = setting.GetHint(),
                    FontSize = 13,
                    Foreground = Orange,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0),
                });
            }

            var row = new DockPanel();
            DockPanel.SetDock(toggle, Dock.Right);
            row.Children.Add(toggle);
            row.Children.Add(heading);

            var card = new Border { Style = (Style)FindResource(StringTable.GetString146()), Margin = new Thickness(0, 0, 0, 10), Child = row };
            PrivacyList.Children.Add(card);
        }

        // The admin button shows only when running without elevation and at least one tweak needs
        // it.
        PrivacyAdminButton.Visibility = admin || !_privacy.Any(p => p.GetRequiresAdmin()) ? Visibility.Collapsed : Visibility.Visible;
        UpdatePrivacySummary(admin);
    }

    /// <summary>
    /// Recounts active tweaks from live state; an empty list counts as all active because 0 equals
    /// 0.
    /// </summary>
    private void UpdatePrivacySummary(bool admin)
    {
        int active = _privacy.Count(p => Privacy.TryInvoke(p.IsEnabled));
        // All active gives a fixed title; otherwise an "active of total" count, with a different
        // word form above one.
        PrivacyTitle.Text = active == _privacy.Count
            ? StringTable.GetString208()
            : $"{active}{StringTable.GetString206()}{(active > 1 ? StringTable.GetString158() : StringTable.GetString20())}{StringTable.GetString207()}{(active > 1 ? StringTable.GetString158() : StringTable.GetString20())}{StringTable.GetString160()}{_privacy.Count}";
        PrivacyStatus.Text = admin ? StringTable.GetString210() : StringTable.GetString209();
        // Apply-all is enabled only if some inactive tweak could be applied with the current
        // rights.
        PrivacyAllButton.IsEnabled = _privacy.Any(p => !Privacy.TryInvoke(p.IsEnabled) && (!p.GetRequiresAdmin() || admin));
    }

    /// <summary>
    /// Turns on every tweak the current rights allow after a confirmation that defaults to Yes,
    /// then rebuilds the view.
    /// </summary>
    private void PrivacyAll_Click(object sender, RoutedEventArgs e)
    {
        bool admin = Startup.IsAdmin();
        var result = MessageBox.Show(this, StringTable.GetString211(), StringTable.GetString212(),
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (result != MessageBoxResult.Yes) return;

        // Admin-only tweaks are skipped without elevation; tweaks that are already on are applied
        // again.
        foreach (var s in _privacy.Where(p => admin || !p.GetRequiresAdmin()))
        {
            // Individual failures are ignored here; the reload shows which tweaks are actually on.
            try { s.ApplyChange(true); } catch { }
        }
        // Rebuilding reads every setting again, so the cards and summary reflect what really
        // changed.
        LoadPrivacy();
    }
}
