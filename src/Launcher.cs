/*
 * Builds the launcher as a fixed-size canvas that is scaled to fit the window, with a menu whose
 * buttons go through Open to settings dialogs, a game-file import flow, hardware and bug-report
 * panels, and game start. Settings live in one Settings object loaded from Store, and each
 * settings dialog edits a copy that replaces the field only on save. Play turns the settings into
 * a controls file and a key-value settings file, starts the runtime that Verify prepared, and
 * hides the launcher while it runs. After a clean exit it reads some values back. CheckPages
 * drives the same window invisibly to check that each page opens with the expected title, and can
 * also run a full play-and-return cycle.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SecondSight;

/// <summary>
/// Borderless main window. Every dialog it opens is an owned child window made by PanelWindow, and
/// the launcher music, settings and running process are shared through its fields.
/// </summary>
public sealed class Launcher : Window
{
    /// <summary>
    /// Dark fill and accent stroke shared by every panel window and action button.
    /// </summary>
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(12, 22, 29));
    private static readonly Brush Edge = new SolidColorBrush(Color.FromRgb(64, 173, 193));
    /// <summary>
    /// Current committed settings. Edit swaps in a saved draft, while Import and Play's read-back
    /// change this object and save it through Store.
    /// </summary>
    private Settings settings;
    /// <summary>
    /// One player serves both the looping background track and the preview buttons on the Audio
    /// page, so those buttons act on the same playback.
    /// </summary>
    private readonly MediaPlayer music = new();
    /// <summary>
    /// Path returned by FirstRunCompiler.Prepare in Verify. Play starts this file, so a successful
    /// Verify must run before each start.
    /// </summary>
    private string? preparedRuntime;
    /// <summary>
    /// Set only while the started game is alive, so CheckPages can find its process and window.
    /// </summary>
    private Process? runningGame;

    public Launcher()
    {
        // Settings are loaded first because PlayMusic and the first-run check at the end of the
        // constructor read them.
        settings = Store.Load();
        // The native caption is removed and WindowChrome keeps a 6-pixel resize border, so moving,
        // maximising and closing are handled by the drag strip and the three caption buttons
        // below.
        WindowStyle = WindowStyle.None;
        System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });
        Title = "Second Sight — Launcher";
        Width = 1280; Height = 760; MinWidth = 900; MinHeight = 560; Background = Brushes.Black;
        // Every element is placed in the 1672 × 941 coordinate space of the background image. The
        // Viewbox then scales the whole canvas uniformly, so the positions below stay aligned with
        // the picture at any window size.
        Canvas root = new() { Width = 1672, Height = 941 };
        root.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/assets/launcher-reference.png")), Width = 1672, Height = 941 });
        // A transparent strip over the top of the image acts as the title bar: a double click
        // toggles maximised, and a single press starts a window drag.
        Border drag = new() { Width = 1480, Height = 210, Background = Brushes.Transparent };
        root.Children.Add(drag);
        drag.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; else DragMove(); };
        Viewbox scaled = new() { Stretch = Stretch.Uniform };
        scaled.Child = root;
        Content = scaled;

        // The order of this array is the index that Open switches on, so adding or reordering
        // entries must be matched in Open and in the expected titles in CheckPages.
        string[] items = ["Play Game", "Graphics", "Controls", "Audio", "Game Files", "Hardware", "Report a Bug", "Credits", "Exit"];
        for (int i = 0; i < items.Length; i++)
        {
            // A copy of the loop counter is captured because the lambda would otherwise see the
            // shared counter, which ends at 9, and every button would call Open(9).
            int index = i;
            Button b = new()
            {
                Content = items[i], Width = 255, Height = i == 0 ? 56 : 51, FontSize = 25,
                FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb((byte)(i == 0 ? 94 : 8), 15, 20)),
                BorderBrush = Brushes.CadetBlue
            };
            // The first button is taller and sits apart. The rest step 59.5 units from 310, so
            // Exit (i = 8) lands at 310 + 7 × 59.5 = 726.5.
            Canvas.SetLeft(b, 24); Canvas.SetTop(b, i == 0 ? 243 : 310 + ((i - 1) * 59.5));
            root.Children.Add(b);
            b.Click += (_, _) => Open(index);
        }

        // Minimise, maximise/restore and close stand in for the removed native caption buttons.
        string[] glyphs = ["—", "□", "×"];
        for (int i = 0; i < 3; i++)
        {
            int n = i;
            Button b = new()
            {
                Content = glyphs[i], Width = 51, Height = 42, FontSize = 29, Foreground = Brushes.White,
                Background = i == 2 ? Brushes.DarkRed : Brushes.Black
            };
            // The three buttons sit at x = 1493, 1550 and 1607 along the top edge.
            Canvas.SetLeft(b, 1493 + (i * 57)); Canvas.SetTop(b, 10);
            root.Children.Add(b);
            b.Click += (_, _) => { if (n == 0) WindowState = WindowState.Minimized; else if (n == 1) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; else Close(); };
        }

        TextBlock version = new()
        {
            Text = "Second Sight • Development build", Foreground = Brushes.White,
            Background = Brushes.Black, FontSize = 22, Padding = new Thickness(12)
        };
        Canvas.SetLeft(version, 980); Canvas.SetTop(version, 862);
        root.Children.Add(version);
        // Restarting at zero on MediaEnded makes the launcher track loop for as long as it is
        // open.
        music.MediaEnded += (_, _) => { music.Position = TimeSpan.Zero; music.Play(); };
        Closed += (_, _) => music.Close();
        PlayMusic();
        // The prompt appears only once the window has rendered, and only when the saved disc image
        // is missing. CheckPages creates the window with ShowInTaskbar off, which skips this
        // prompt during the check.
        ContentRendered += async (_, _) => { if (ShowInTaskbar && !File.Exists(settings.ImagePath)) await FirstRunPrompt(); };
    }

    /// <summary>
    /// Close runs first so a previous track is released before reopening. If the configured file is
    /// absent, playback stays stopped.
    /// </summary>
    private void PlayMusic()
    {
        music.Close();
        if (File.Exists(settings.MusicPath))
        {
            // LauncherVolume is kept on a 0–100 scale while the player takes 0–1, so 40 becomes
            // 0.4.
            music.Open(new Uri(settings.MusicPath)); music.Volume = settings.LauncherVolume / 100;
            music.Play();
        }
    }

    /// <summary>
    /// Maps a menu index to its page. Any exception thrown while building or showing a page is
    /// shown in a message panel instead of escaping the click handler.
    /// </summary>
    private void Open(int index)
    {
        try
        {
            switch (index)
            {
                // Play is async void and catches its own exceptions, so this catch only sees what
                // happens before Play's first await returns control.
                case 0: Play(); break;
                case 1: Edit("Graphics", GraphicsPage); break;
                case 2: Edit("Controls", ControlsPage); break;
                case 3: Edit("Audio", AudioPage); break;
                case 4: GameFiles(); break;
                case 5: Hardware(); break;
                case 6: Report(); break;
                // Credits uses the plain message panel with fixed text.
                case 7: Info("Credits", "Second Sight: Recompiled PC Port  •  v1.0.0\nCreated by TalnoDex\n\nOriginal game developed by Free Radical Design and published by Codemasters.\n\nRuntime credits: gcn-recomp, SDL2 and the MinGW toolchain. Full notices are included in the licenses folder.\n\nSpecial thanks to the players testing this port."); break;
                case 8: Close(); break;
            }
        }
        catch (Exception ex) { Info("Second Sight", ex.Message); }
    }

    /// <summary>
    /// Makes sure a prepared runtime exists, then writes the control and settings files the runtime
    /// reads and starts it with the disc image. While waiting for it to exit, it polls for in-game
    /// bug-report requests.
    /// </summary>
    private async void Play()
    {
        try
        {
            // With no image, the first-run import runs, and that import itself calls Verify. With
            // an image, Verify runs directly. Either way preparedRuntime is refreshed before the
            // start below.
            if (!File.Exists(settings.ImagePath))
            {
                if (!await FirstRunPrompt()) return;
            }
            else if (!await Verify(settings.ImagePath, "Preparing Second Sight"))
            {
                return;
            }
            // Covers the case where the prompt returned without an image being set.
            if (!File.Exists(settings.ImagePath)) return;
            // The controls file is regenerated on every launch, so edits made directly to it do
            // not survive. Lasting extra lines belong in extra-controls.txt, which is appended
            // below.
            string generated = Path.Combine(Store.Root, "launcher-controls.txt");
            List<string> controls = [
                "defaults = off", "A = pad a", "B = pad x", "X = pad b", "Y = pad y",
                "Z = pad rightshoulder", "start = pad start", "L = pad lefttrigger", "R = pad righttrigger",
                "stick_x = pad leftx", "stick_y = pad lefty invert", "cstick_x = pad rightx", "cstick_y = pad righty invert",
                "dpad_up = pad dpup", "dpad_down = pad dpdown", "dpad_left = pad dpleft", "dpad_right = pad dpright",
                "stick_left = key Left", "stick_right = key Right", "stick_up = key Up", "stick_down = key Down",
                "dpad_up = key I", "dpad_down = key K", "dpad_left = key J", "dpad_right = key L",
                "cstick_x = mouse x", "cstick_y = mouse y", "R = mouse left", "L = mouse right"];
            // The built-in pad lines are dropped so that only the pad bindings derived from the
            // settings below are written. The keyboard and mouse defaults remain.
            controls.RemoveAll(line => line.Contains(" = pad "));
            // Slot 0 means any controller and writes plain "pad"; slot 2 writes "pad2".
            string pad = settings.PadSlot == 0 ? "pad" : "pad" + settings.PadSlot;
            foreach (var pair in settings.PadButtons) controls.Add($"{pair.Key} = {pad} {pair.Value}");
            // Each stick axis gets one line with the dead zone and gain in invariant two-decimal
            // form. The movement stick's vertical axis is always inverted, and the camera axis is
            // inverted unless PadInvertY is set. For example, PadInvertY false, dead zone 0.12 and
            // gain 1 give "cstick_y = pad righty deadzone 0.12 gain 1.00 invert".
            foreach (var (item, source, invert) in new[] { ("stick_x", "leftx", false), ("stick_y", "lefty", true), ("cstick_x", "rightx", false), ("cstick_y", "righty", !settings.PadInvertY) })
                controls.Add(FormattableString.Invariant($"{item} = {pad} {source} deadzone {settings.StickDeadzone:F2} gain {settings.StickGain:F2}{(invert ? " invert" : "")}"));
            // The plain mouse lines are replaced by versions that carry the configured gain and
            // inversion.
            controls.Remove("cstick_x = mouse x"); controls.Remove("cstick_y = mouse y");
            controls.Add(FormattableString.Invariant($"cstick_x = mouse x gain {settings.MouseX:F2}{(settings.InvertX ? " invert" : "")}"));
            controls.Add(FormattableString.Invariant($"cstick_y = mouse y gain {settings.MouseY:F2}{(settings.InvertY ? " invert" : "")}"));
            // Saved key bindings are appended after the defaults. A binding stored as "Enter" is
            // written as "Return", the same name ControlFields records.
            foreach (var pair in settings.Keys)
            {
                string key = pair.Value.Trim();
                if (string.Equals(key, "Enter", StringComparison.OrdinalIgnoreCase)) key = "Return";
                // Empty names and names with anything other than letters, digits or spaces are
                // skipped, so the quoted value never contains quotes or separators. "Left Shift"
                // passes, while a name with punctuation is dropped.
                if (key.Length == 0 || !key.All(ch => char.IsLetterOrDigit(ch) || ch == ' ')) continue;
                // The "Start" action maps to the lowercase "start" target, and other action names
                // are written as stored. For example, Keys["Start"] = "Enter" yields start = key
                // "Return".
                string target = pair.Key == "Start" ? "start" : pair.Key;
                controls.Add(target + " = key \"" + key + "\"");
            }
            string extra = Path.Combine(Store.Root, "extra-controls.txt");
            if (File.Exists(extra)) controls.AddRange(File.ReadAllLines(extra));
            File.WriteAllLines(generated, controls);
            string ini = Path.Combine(Store.Root, "settings.ini");
            // Resolution labels like "1920 × 1080" become "1920x1080", and the fullscreen value
            // appends the rate, e.g. "1920x1080@60".
            string resolution = settings.Resolution.Replace(" ", "").Replace("×", "x");
            var combined = new Dictionary<string, string>
            {
                ["display_mode"] = settings.WindowMode.ToLowerInvariant(), ["window_size"] = resolution,
                ["fullscreen_resolution"] = resolution + "@" + settings.RefreshRate,
                ["aspect"] = settings.Scaling == "Stretch" ? "stretch" : "original", ["vsync"] = settings.VSync ? "on" : "off",
                ["master_volume"] = Math.Clamp((int)settings.GameVolume, 0, 100).ToString()
            };
            combined["controller_rumble"] = settings.Rumble ? "1" : "0";
            combined["monitor"] = settings.DisplayNumber.ToString();
            combined["filter"] = settings.Filter;
            combined["show_fps"] = settings.ShowFps ? "on" : "off";
            combined["internal_resolution"] = settings.RenderScale;
            // Music and effects volumes are truncated to whole numbers here. Only the master
            // volume is clamped to 0–100.
            combined["music_volume"] = ((int)settings.MusicVolume).ToString();
            combined["effects_volume"] = ((int)settings.EffectsVolume).ToString();
            // Existing lines are kept unless their key (the text before the first '=') is one
            // written below, so keys the launcher does not manage survive. A missing file starts
            // empty.
            var current = File.Exists(ini) ? File.ReadAllLines(ini).Where(line => !combined.ContainsKey(line.Split('=', 2)[0].Trim())) : [];
            // Writing to a temporary file and moving it over the original means the runtime never
            // reads a half-written settings file.
            File.WriteAllLines(ini + ".tmp", current.Concat(combined.Select(pair => pair.Key + " = " + pair.Value)));
            File.Move(ini + ".tmp", ini, true);
            // preparedRuntime is set here because reaching this line requires a Verify that
            // returned true.
            ProcessStartInfo start = new(preparedRuntime!) { UseShellExecute = false, WorkingDirectory = Store.Root };
            // The audio device is passed only when something other than the default is chosen.
            if (settings.OutputDevice != "System default") start.Environment["SECOND_SIGHT_AUDIO_DEVICE"] = settings.OutputDevice;
            start.ArgumentList.Add("--controls=" + generated);
            start.ArgumentList.Add(settings.ImagePath);
            // A fresh, uniquely named auto-reset event in the session-local namespace lets the
            // game ask the launcher to open the bug report. The game learns the name from the
            // environment variable set below.
            string eventName = "Local\\SecondSightReport-" + Guid.NewGuid().ToString("N");
            using var reportEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
            start.Environment["SECOND_SIGHT_REPORT_EVENT"] = eventName;
            // Points the runtime at the launcher's menu assets next to the executable.
            start.Environment["SECOND_SIGHT_MENU_DIR"] = Path.Combine(AppContext.BaseDirectory, "assets", "menu");
            using Process? game = Process.Start(start);
            // If no process started, nothing is hidden or paused and the launcher stays as it is.
            if (game == null) return;
            runningGame = game;
            music.Pause();
            // The launcher stays hidden with its music paused for the whole run. The finally below
            // undoes both however the wait ends.
            Hide();
            // Polling on the UI dispatcher every 150 ms lets Report open its modal window on the
            // UI thread.
            DispatcherTimer reportTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
            bool reporting = false;
            reportTimer.Tick += (_, _) =>
            {
                // WaitOne(0) returns at once and, because the event is auto-reset, consumes the
                // signal. The reporting flag is needed because Report's modal loop keeps this
                // timer ticking, and a second signal during it would otherwise open another report
                // window.
                if (!reportEvent.WaitOne(0) || reporting) return;
                reporting = true;
                try { Report(); }
                finally { reporting = false; }
            };
            reportTimer.Start();
            try { await game.WaitForExitAsync(); }
            finally { reportTimer.Stop(); runningGame = null; Show(); PlayMusic(); }
            // Recover runtime UI settings changed from the game's native menu before saving launcher-owned settings.
            if (game.ExitCode == 0 && File.Exists(ini))
            {
                // Only lines of the form key = value are read. Values are matched exactly, so "On"
                // for vsync reads as off.
                foreach (string line in File.ReadLines(ini))
                {
                    string[] parts = line.Split('=', 2);
                    if (parts.Length != 2) continue;
                    string value = parts[1].Trim();
                    switch (parts[0].Trim())
                    {
                        case "controller_rumble": settings.Rumble = value == "1"; break;
                        case "show_fps": settings.ShowFps = value == "on"; break;
                        case "vsync": settings.VSync = value == "on"; break;
                        // Volumes that fail to parse keep their current value, and parsed ones are
                        // clamped, so "150" becomes 100.
                        case "master_volume": if (int.TryParse(value, out int master)) settings.GameVolume = Math.Clamp(master, 0, 100); break;
                        case "music_volume": if (int.TryParse(value, out int music)) settings.MusicVolume = Math.Clamp(music, 0, 100); break;
                        case "effects_volume": if (int.TryParse(value, out int effects)) settings.EffectsVolume = Math.Clamp(effects, 0, 100); break;
                    }
                }
                // Settings are saved only after a clean exit. A nonzero exit leaves the stored
                // settings as they were before the run.
                Store.Save(settings);
            }
            // A nonzero exit code is shown to the player after the launcher reappears.
            if (game.ExitCode != 0) Info("Game closed", $"The runtime exited with code {game.ExitCode}.");
        }
        catch (Exception ex) { Info("Play Game", ex.Message); }
    }

    /// <summary>
    /// Shows a progress panel that cannot be closed while FirstRunCompiler.Prepare runs on a worker
    /// thread, and disables the launcher meanwhile. On success the returned path goes into
    /// preparedRuntime and the method returns true. On failure the panel is closed, the error is
    /// shown, and it returns false.
    /// </summary>
    private async Task<bool> Verify(string path, string title)
    {
        var panel = PanelWindow(title, out var content);
        var label = Note(content, "Opening the disc image…");
        content.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 5, Margin = new Thickness(0, 12, 0, 0) });
        bool busy = true;
        // Cancelling Closing while busy stops Escape, the Close button and the system close from
        // dismissing the panel mid-preparation.
        panel.Closing += (_, e) => e.Cancel = busy;
        IsEnabled = false; panel.Show();
        try
        {
            // Stage messages from the worker are applied to the label through its dispatcher,
            // since only the UI thread may change it.
            var progress = new Progress<string>(stage => label.Dispatcher.InvokeAsync(() => label.Text = stage));
            // Prepare runs off the UI thread so the window keeps rendering. preparedRuntime is
            // overwritten only when it returns normally.
            preparedRuntime = await Task.Run(() => FirstRunCompiler.Prepare(path, progress));
            return true;
        }
        catch (Exception ex) { busy = false; panel.Close(); IsEnabled = true; Info("ISO setup failed", ex.Message); return false; }
        finally { busy = false; if (panel.IsVisible) panel.Close(); IsEnabled = true; }
    }

    /// <summary>
    /// Fixed step-by-step text, reused by both the first-run prompt and Game Files.
    /// </summary>
    private void DumpGuide() => Info("How to Dump Your Game",
        "1. Use your original Second Sight USA GameCube disc (GISE36, revision 0).\n\n" +
        "2. On a compatible Wii or GameCube dumping setup, use a disc-dumping tool such as CleanRip. Follow its prompts to read and verify your own disc.\n\n" +
        "3. Transfer the complete ISO to your PC. If your tool split the backup, join the parts using its instructions first.\n\n" +
        "4. In Second Sight: Recompiled, open Game Files and choose Import Game. Select your ISO and wait for verification and native compilation to finish.\n\n" +
        "5. Keep your ISO where you selected it. Choose Play Game.");

    /// <summary>
    /// Modal explanation of why a disc image is needed. It returns true only when the player picks
    /// Import and that import verifies, so Cancel, Escape or the Close button all yield false.
    /// </summary>
    private async Task<bool> FirstRunPrompt()
    {
        var panel = PanelWindow("Second Sight — Game File Required", out var content);
        Note(content, "Second Sight is not included with this PC port. To play, you must provide your own legally dumped copy of the original GameCube game. This project does not provide or download copyrighted game files.");
        Note(content, "Select your Second Sight USA ISO (GISE36, revision 0). The first import recompiles the game for Windows on this computer.");
        bool choose = false;
        // The import does not run inside the click while the modal panel is open. The flag is set
        // and the panel closed, and Import runs after ShowDialog returns.
        ActionButton(content, "Import Game — Select ISO", () => { choose = true; panel.Close(); });
        ActionButton(content, "How to Dump Your Game", DumpGuide);
        ActionButton(content, "Cancel", panel.Close);
        panel.ShowDialog();
        return choose && await Import();
    }

    /// <summary>
    /// The chosen path is stored and saved only after Verify succeeds, so a failed import leaves
    /// the previous image setting untouched.
    /// </summary>
    private async Task<bool> Import()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Select your own legally dumped Second Sight USA ISO",
            Filter = "Second Sight ISO files (*.iso, including *.nkit.iso)|*.iso|GameCube disc dumps (*.gcm)|*.gcm",
            DefaultExt = ".iso"
        };
        if (dialog.ShowDialog() != true) return false;
        if (!await Verify(dialog.FileName, "Verify ISO and recompile Second Sight")) return false;
        settings.ImagePath = dialog.FileName; Store.Save(settings); return true;
    }

    /// <summary>
    /// Adds a labelled drop-down. If current is not among the options, nothing is preselected and
    /// the setting keeps its value until a choice is made. changed only receives string selections.
    /// </summary>
    private static void Choice(StackPanel p, string label, IReadOnlyList<string> options, string current, Action<string> changed)
    {
        p.Children.Add(new TextBlock { Text = label });
        var combo = new ComboBox { ItemsSource = options, SelectedItem = current, Margin = new Thickness(0, 4, 0, 14) };
        combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is string v) changed(v); };
        p.Children.Add(combo);
    }

    /// <summary>
    /// Labelled 0–100 slider. changed fires on every movement, so callers see each intermediate
    /// value.
    /// </summary>
    private static void Volume(StackPanel p, string label, double value, Action<double> changed)
    {
        p.Children.Add(new TextBlock { Text = label });
        var slider = new Slider { Minimum = 0, Maximum = 100, Value = value, Margin = new Thickness(0, 8, 0, 14) };
        slider.ValueChanged += (_, _) => changed(slider.Value);
        p.Children.Add(slider);
    }

    /// <summary>
    /// Wrapped light text line. It is returned so callers can change its text later, as the status
    /// and error lines do.
    /// </summary>
    private static TextBlock Note(Panel panel, string text)
    {
        var block = new TextBlock { Text = text, Foreground = Brushes.Gainsboro, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) };
        panel.Children.Add(block);
        return block;
    }

    /// <summary>
    /// The button is returned so callers can attach more handlers or disable it.
    /// </summary>
    private static Button ActionButton(Panel panel, string text, Action action)
    {
        var button = new Button
        {
            Content = text, Background = Ink, Foreground = Brushes.White, BorderBrush = Edge,
            Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 5, 0, 2), HorizontalContentAlignment = HorizontalAlignment.Left
        };
        button.Click += (_, _) => action();
        panel.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Builds the shared borderless child window: centred on the launcher and capped at 660 × 650,
    /// or at the work area if that is smaller. It has a draggable title bar with a Close button,
    /// closes on Escape, and returns a scrolling vertical body through body. Callers fill body and
    /// then show the window.
    /// </summary>
    private Window PanelWindow(string title, out StackPanel body)
    {
        Window window = new() { Owner = this, Title = title, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.CanResizeWithGrip };
        window.Width = Math.Min(660, SystemParameters.WorkArea.Width);
        window.Height = Math.Min(650, SystemParameters.WorkArea.Height);
        window.MinWidth = 320; window.MinHeight = 260; window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.Background = Ink; window.Foreground = Brushes.White; window.ShowInTaskbar = false;
        DockPanel root = new();
        window.Content = new Border { BorderBrush = Edge, BorderThickness = new Thickness(1), Child = root };
        DockPanel titleBar = new() { Background = new SolidColorBrush(Color.FromRgb(38, 20, 29)), LastChildFill = true };
        DockPanel.SetDock(titleBar, Dock.Top);
        root.Children.Add(titleBar);
        Button close = new() { Content = "Close", Padding = new Thickness(14, 5, 14, 5), Background = Brushes.DarkRed, Foreground = Brushes.White };
        close.Click += (_, _) => window.Close();
        DockPanel.SetDock(close, Dock.Right);
        titleBar.Children.Add(close);
        titleBar.Children.Add(new TextBlock { Text = title, FontSize = 24, Margin = new Thickness(18, 10, 10, 10) });
        // The pressed check keeps DragMove from being called without the left button down, which
        // it requires.
        titleBar.MouseLeftButtonDown += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) window.DragMove(); };
        body = new() { Margin = new Thickness(22, 12, 22, 20) };
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body });
        window.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };
        return window;
    }

    /// <summary>
    /// Modal message panel. It blocks until closed, so code after Info runs only once the player
    /// dismisses it.
    /// </summary>
    private void Info(string title, string text)
    {
        var panel = PanelWindow(title, out var content); Note(content, text);
        ActionButton(content, "Close", panel.Close); panel.ShowDialog();
    }

    /// <summary>
    /// fill builds the page against a copy of the settings, so control changes touch only the
    /// draft. Save writes the draft through Store and only then adopts it, while any other close
    /// discards it. Errors from saving appear inside the panel instead of closing it.
    /// </summary>
    private void Edit(string title, Action<StackPanel, Settings> fill)
    {
        Settings draft = settings.Copy();
        var panel = PanelWindow(title, out var content); fill(content, draft);
        var error = Note(content, "");
        ActionButton(content, "Save changes", () =>
        {
            try
            {
                // Keys are compared case-insensitively, so {Jump: "Space", Crouch: "space"} gives
                // one distinct value for two actions and the save is refused.
                if (title == "Controls" && draft.Keys.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != draft.Keys.Count)
                {
                    error.Text = "Two actions use the same key. Choose a different key before saving."; return;
                }
                Store.Save(draft); settings = draft; panel.Close();
            }
            catch (Exception ex) { error.Text = ex.Message; }
        });
        // The Audio page changes the shared player live. Reopening from the committed settings on
        // close keeps the new track after a save and returns to the previous one after a cancel.
        if (title == "Audio")
            panel.Closed += (_, _) =>
            {
                PlayMusic();
            };
        panel.ShowDialog();
    }

    /// <summary>
    /// Checkbox that reports its new state on each click; an indeterminate state reads as false.
    /// </summary>
    private static void Toggle(Panel p, string label, bool value, Action<bool> change)
    {
        var box = new CheckBox { Content = label, IsChecked = value, Foreground = Brushes.White, Margin = new Thickness(0, 8, 0, 4) };
        box.Click += (_, _) => change(box.IsChecked == true);
        p.Children.Add(box);
    }

    /// <summary>
    /// Display choices are numbered from 1 and stored 1-based. A saved number outside the current
    /// display count is clamped, so 3 with two displays becomes 2 in the draft.
    /// </summary>
    private void GraphicsPage(StackPanel p, Settings s)
    {
        var displays = Devices.Displays();
        if (displays.Count > 0)
        {
            var names = displays.Select((x, i) => $"{i + 1} · {x.Name}").ToArray();
            int displayIndex = Math.Clamp(s.DisplayNumber - 1, 0, displays.Count - 1); s.DisplayNumber = displayIndex + 1;
            Choice(p, "Display", names, names[displayIndex], v => s.DisplayNumber = Array.IndexOf(names, v) + 1);
        }
        // Mode lists from all displays are merged. The saved value and 1280 × 720 are always
        // offered, so the list is never empty even when no displays are found.
        var resolutions = displays.SelectMany(x => x.Modes).ToList();
        Choice(p, "Resolution", resolutions.Select(x => x.Name).Append(s.Resolution).Append("1280 × 720").Distinct().ToArray(), s.Resolution, v => s.Resolution = v);
        // Rates are shown sorted, with 0 and the saved rate always present, and the chosen text is
        // parsed back to an integer.
        Choice(p, "Fullscreen refresh rate (0 = automatic)", resolutions.Select(x => x.Refresh).Append(0).Append(s.RefreshRate).Distinct().OrderBy(n => n).Select(n => n.ToString()).ToArray(), s.RefreshRate.ToString(), v => s.RefreshRate = int.Parse(v));
        Choice(p, "Display mode", ["Windowed", "Borderless", "Fullscreen"], s.WindowMode, v => s.WindowMode = v);
        Choice(p, "Aspect ratio", ["Keep aspect ratio", "Stretch"], s.Scaling, v => s.Scaling = v);
        Choice(p, "Internal resolution multiplier", ["auto", "1", "2", "3", "4"], s.RenderScale, v => s.RenderScale = v);
        Choice(p, "Scaling filter", ["sharp", "smooth"], s.Filter, v => s.Filter = v);
        Toggle(p, "Vertical sync", s.VSync, v => s.VSync = v);
        Toggle(p, "Show FPS", s.ShowFps, v => s.ShowFps = v);
    }

    /// <summary>
    /// Adds named control profiles above the control fields, stored as JSON files in a profiles
    /// folder under Store.Root. Loading a profile or restoring defaults copies only control-related
    /// fields into the draft and rebuilds the fields. Nothing is stored in the settings until the
    /// Edit panel's save.
    /// </summary>
    private void ControlsPage(StackPanel panel, Settings s)
    {
        StackPanel controls = new();
        string profiles = Path.Combine(Store.Root, "profiles"); Directory.CreateDirectory(profiles);
        // The editable box lists existing profile names and also accepts a new name to save under.
        var names = new ComboBox { IsEditable = true, ItemsSource = Directory.GetFiles(profiles, "*.json").Select(Path.GetFileNameWithoutExtension).ToArray(), Text = "My controls" };
        TextBlock status;
        // Throws unless the trimmed name is 1 to 48 letters, digits, spaces, underscores or
        // hyphens, so the resulting path stays inside the profiles folder. "My controls" passes
        // and "../x" fails.
        string ProfilePath() { string name = names.Text.Trim(); if (!System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z0-9 _-]{1,48}$")) throw new InvalidDataException("Use a profile name with letters, numbers, spaces, _ or -."); return Path.Combine(profiles, name + ".json"); }
        // Copies every control setting, rumble included, then rebuilds the fields so the buttons
        // and drop-downs show the new values.
        void ApplyProfile(Settings from) { s.Keys = from.Keys; s.PadButtons = from.PadButtons; s.MouseX = from.MouseX; s.MouseY = from.MouseY; s.InvertX = from.InvertX; s.InvertY = from.InvertY; s.PadSlot = from.PadSlot; s.PadInvertY = from.PadInvertY; s.StickGain = from.StickGain; s.StickDeadzone = from.StickDeadzone; s.Rumble = from.Rumble; controls.Children.Clear(); ControlFields(controls, s); }
        Note(panel, "Control profile"); panel.Children.Add(names); status = Note(panel, "");
        // Only the control fields are serialised. Writing to a temporary file and moving it over
        // keeps an existing profile intact if the write fails, and the name list is refreshed
        // afterwards.
        ActionButton(panel, "Save named profile", () => { try { string file = ProfilePath(); File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(new { Keys = s.Keys, PadButtons = s.PadButtons, s.MouseX, s.MouseY, s.InvertX, s.InvertY, s.PadSlot, s.PadInvertY, s.StickGain, s.StickDeadzone, s.Rumble })); File.Move(file + ".tmp", file, true); names.ItemsSource = Directory.GetFiles(profiles, "*.json").Select(Path.GetFileNameWithoutExtension).ToArray(); status.Text = "Profile saved."; } catch (Exception ex) { status.Text = ex.Message; } });
        // The file is read into a full Settings. A profile without Keys or PadButtons is rejected,
        // since the fields page enumerates both.
        ActionButton(panel, "Load named profile", () => { try { var loaded = JsonSerializer.Deserialize<Settings>(File.ReadAllText(ProfilePath())); if (loaded?.Keys is null || loaded.PadButtons is null) throw new InvalidDataException("Invalid profile."); ApplyProfile(loaded); status.Text = "Profile loaded. Save changes to apply it."; } catch (Exception ex) { status.Text = ex.Message; } });
        // A fresh Settings supplies the default for every control field at once.
        ActionButton(panel, "Restore all control defaults", () => ApplyProfile(new Settings()));
        panel.Children.Add(controls); ControlFields(controls, s);
    }

    /// <summary>
    /// Builds key-binding buttons, controller choices and mouse options for the draft s.
    /// ControlsPage clears the panel and calls this again after a profile change.
    /// </summary>
    private void ControlFields(StackPanel p, Settings s)
    {
        Note(p, "Select a binding, then press the new key.");
        Dictionary<string, Button> buttons = new();
        // Each action gets a button showing its current key. A click arms capture, and the next
        // key press is stored as that action's binding.
        foreach (var action in s.Keys.Keys.ToArray()) { Button button = ActionButton(p, action + "   ·   " + s.Keys[action], () => { }); buttons[action] = button; bool capture = false;
            button.Click += (_, _) => { capture = true; button.Content = action + "   ·   Press a key"; };
            // Capture converts WPF key names into the names written to the controls file. Return
            // and the Shift and Ctrl keys get fixed names, and top-row digits lose their D prefix,
            // so D5 becomes "5". Escape ends capture without changing the binding, and the press
            // is marked handled so it does not also act on the dialog.
            button.PreviewKeyDown += (_, e) => { if (!capture) return; string key = e.Key switch { Key.Return => "Return", Key.LeftShift => "Left Shift", Key.RightShift => "Right Shift", Key.LeftCtrl => "Left Ctrl", Key.RightCtrl => "Right Ctrl", var k => k.ToString() }; if (key is ['D', >= '0' and <= '9']) key = key[1..]; if (e.Key != Key.Escape) s.Keys[action] = key; button.Content = action + "   ·   " + s.Keys[action]; capture = false; e.Handled = true; };
            // Moving focus away abandons capture and restores the label to the stored key.
            button.LostKeyboardFocus += (_, _) => { capture = false; button.Content = action + "   ·   " + s.Keys[action]; }; }
        // Replaces only the key map with the defaults and relabels the existing buttons, looking
        // up each old action name in the new map.
        ActionButton(p, "Restore default keys", () => { s.Keys = new Settings().Keys; foreach (var item in buttons) item.Value.Content = item.Key + "   ·   " + s.Keys[item.Key]; });
        Note(p, "Controller");
        var pads = Devices.Controllers();
        // Entry 0 means any controller, and connected controllers are listed as "n · name"
        // starting at 1.
        var padChoices = new List<string> { "Any connected controller" };
        padChoices.AddRange(pads.Select((name, i) => $"{i + 1} · {name}"));
        // A saved slot beyond the connected list stays visible as "n · Disconnected", so opening
        // the page does not reset it. For example, slot 3 with one pad adds "3 · Disconnected".
        if (s.PadSlot >= padChoices.Count) padChoices.Add($"{s.PadSlot} · Disconnected");
        // The selection is parsed from its leading number. "Any connected controller" fails to
        // parse and gives slot 0.
        Choice(p, "Input device", padChoices.ToArray(), s.PadSlot == 0 ? padChoices[0] : padChoices.LastOrDefault(v => v.StartsWith(s.PadSlot + " ·")) ?? padChoices[0], v => s.PadSlot = int.TryParse(v.Split(' ')[0], out int slot) ? slot : 0);
        // Options are every default pad button plus a few extra names, each listed once.
        string[] buttonOptions = new Settings().PadButtons.Values.Concat(["leftshoulder", "leftstick", "rightstick", "back"]).Distinct().ToArray();
        foreach (string target in s.PadButtons.Keys.ToArray())
            Choice(p, "GameCube " + target, buttonOptions, s.PadButtons[target], v => s.PadButtons[target] = v);
        var culture = CultureInfo.InvariantCulture;
        // Values are formatted and parsed with the invariant culture, so "0.12" round-trips
        // whatever the system's decimal separator. A saved value not in the list shows nothing
        // selected.
        Choice(p, "Stick dead zone", ["0", "0.05", "0.12", "0.2", "0.3"], s.StickDeadzone.ToString(culture), v => s.StickDeadzone = double.Parse(v, culture));
        Choice(p, "Stick sensitivity", ["0.5", "0.75", "1", "1.5", "2"], s.StickGain.ToString(culture), v => s.StickGain = double.Parse(v, culture));
        Toggle(p, "Controller vibration (when supported)", s.Rumble, v => s.Rumble = v);
        Toggle(p, "Invert controller camera Y", s.PadInvertY, v => s.PadInvertY = v);
        string[] choices = ["0.25", "0.5", "1", "1.5", "2", "3", "4"];
        Choice(p, "Horizontal mouse sensitivity", choices, s.MouseX.ToString(CultureInfo.InvariantCulture), v => s.MouseX = double.Parse(v, CultureInfo.InvariantCulture));
        Choice(p, "Vertical mouse sensitivity", choices, s.MouseY.ToString(CultureInfo.InvariantCulture), v => s.MouseY = double.Parse(v, CultureInfo.InvariantCulture));
        Toggle(p, "Invert mouse X", s.InvertX, v => s.InvertX = v);
        Toggle(p, "Invert mouse Y", s.InvertY, v => s.InvertY = v);
    }

    /// <summary>
    /// Audio page for the draft. The launcher music slider and track buttons act on the shared
    /// player at once, while game volumes only reach the draft.
    /// </summary>
    private void AudioPage(StackPanel p, Settings s)
    {
        var outputs = Devices.Audio();
        // A saved device not in the current list falls back to preselecting "System default",
        // though the draft keeps the old name until another choice is made.
        Choice(p, "Audio output", outputs.ToArray(), outputs.Contains(s.OutputDevice) ? s.OutputDevice : "System default", v => s.OutputDevice = v);
        Volume(p, "Game master volume", s.GameVolume, v => s.GameVolume = v);
        Volume(p, "Music and voices", s.MusicVolume, v => s.MusicVolume = v);
        Volume(p, "Effects", s.EffectsVolume, v => s.EffectsVolume = v);
        // Updates both the draft and live playback, so the level can be heard while dragging.
        Volume(p, "Launcher music", s.LauncherVolume, v => { s.LauncherVolume = v; music.Volume = v / 100; });
        var track = Note(p, File.Exists(s.MusicPath) ? Path.GetFileName(s.MusicPath) : "No launcher track selected");
        ActionButton(p, "Choose track", () => {
            OpenFileDialog f = new() { Filter = "Music|*.mp3;*.wav;*.wma" };
            // The chosen track is opened at once for preview but stored only in the draft.
            if (f.ShowDialog() == true) { s.MusicPath = f.FileName; track.Text = Path.GetFileName(f.FileName); music.Open(new Uri(f.FileName)); }
        });
        // Opens the draft's track only if nothing is loaded yet, then starts or resumes playback.
        ActionButton(p, "Play", () => { if (File.Exists(s.MusicPath)) { if(music.Source==null)music.Open(new Uri(s.MusicPath));music.Play(); } });
        ActionButton(p, "Pause", music.Pause);
        ActionButton(p, "Stop", music.Stop);
    }

    /// <summary>
    /// Shows where the disc image is and how to import one, and relabels the path line after a
    /// successful import. The panel is disabled while importing, so a second import cannot start on
    /// top of the first.
    /// </summary>
    private void GameFiles()
    {
        var panel = PanelWindow("Game Files", out var content);
        var path = Note(content, File.Exists(settings.ImagePath) ? settings.ImagePath : "Dump your legally owned Second Sight USA GameCube disc, then select the image here.");
        Note(content, "1. Use your own USA revision 0 disc (GISE36).\n2. Select your own legally dumped Second Sight USA ISO. A game disc or ISO is required and is supplied by the player.\n3. Wait while the launcher verifies your ISO and recompiles it for Windows. Keep the ISO for game assets.\n4. Choose Play Game. Future launches reuse your compiled game.");
        ActionButton(content, "How to Dump Your Game", DumpGuide);
        Note(content, "Import supports .iso, .nkit.iso and .gcm for this USA revision. For an RVZ backup, convert your own file to ISO first. TGC containers require a full supported game dump.");
        ActionButton(content, "Import Game — Select ISO", async () => {
            panel.IsEnabled = false;
            try { if (await Import()) path.Text = "Ready to play · " + settings.ImagePath; }
            finally { panel.IsEnabled = true; }
        });
        panel.ShowDialog();
    }

    /// <summary>
    /// Fills the panel after it loads, so the window appears before the slower queries run. The
    /// text combines CIM queries run through PowerShell, a registry CPU name, device lists from
    /// Devices and installation details.
    /// </summary>
    private void Hardware()
    {
        var panel = PanelWindow("Hardware Information", out var content); var result = Note(content, "Reading this computer’s hardware…");
        panel.Loaded += async (_, _) => {
            try {
                var startInfo = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                startInfo.ArgumentList.Add("-NoProfile"); startInfo.ArgumentList.Add("-Command");
                // Errors inside the script are silenced, so a failing query produces less output
                // rather than an exception. The combined text appears after the launcher's own
                // lines.
                startInfo.ArgumentList.Add("$ErrorActionPreference='SilentlyContinue'; Get-CimInstance Win32_Processor | Format-List Manufacturer,Name,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed; Get-CimInstance Win32_VideoController | Format-List Name,DriverVersion,CurrentHorizontalResolution,CurrentVerticalResolution,CurrentRefreshRate; Get-CimInstance Win32_OperatingSystem | Format-List Caption,Version,BuildNumber,OSArchitecture,TotalVisibleMemorySize,FreePhysicalMemory; Get-CimInstance Win32_SoundDevice | Select-Object -Expand Name");
                using var child = Process.Start(startInfo)!;
                // Reading stdout starts before waiting for exit, so a full output pipe cannot keep
                // the child from finishing.
                Task<string> read = child.StandardOutput.ReadToEndAsync();
                await child.WaitForExitAsync();
                string output = (await read).Trim();
                // Falls back to "Unavailable" when the value is absent.
                var cpu = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", "Unavailable");
                var controllers = Devices.Controllers();
                // Free space is shifted right by 30 bits to whole GiB, so 53,687,091,200 bytes
                // shows as 50.
                result.Text = $"CPU   {cpu}\nLogical processors   {Environment.ProcessorCount}\nRAM   {Devices.Memory()}\nArchitecture   {RuntimeInformation.OSArchitecture}\nAudio outputs   {string.Join(", ", Devices.Audio())}\nControllers   {(controllers.Count == 0 ? "None detected" : string.Join(", ", controllers))}\n\n{(output.Length == 0 ? "Windows hardware information unavailable." : output)}\n\nInstallation   {AppContext.BaseDirectory}\nFree space   {new DriveInfo(Path.GetPathRoot(AppContext.BaseDirectory)!).AvailableFreeSpace >> 30} GiB\nDisc image   {(File.Exists(settings.ImagePath) ? "Present" : "Missing")}\n.NET   {Environment.Version}";
            } catch (Exception ex) { result.Text = ex.Message; }
        };
        panel.ShowDialog();
    }

    /// <summary>
    /// Builds the bug-report form: title, description and steps, classification choices, optional
    /// diagnostics, log excerpt and screenshot. Payload serialises the current form. Submit posts
    /// it to an endpoint read from a file next to the executable, and Save local copy writes the
    /// same JSON to disk. Play also opens this form when the running game signals its report event.
    /// </summary>
    private void Report()
    {
        // Local helper that styles a Note as a section heading.
        void Heading(StackPanel parent, string name)
        {
            var heading = Note(parent, name);
            heading.FontSize = 16;
            heading.FontWeight = FontWeights.SemiBold;
            heading.Foreground = Brushes.White;
            heading.Background = new SolidColorBrush(Color.FromRgb(85, 13, 19));
            heading.Padding = new Thickness(8);
        }
        var panel = PanelWindow("Report a Bug", out var content);
        var fields = new Dictionary<string, TextBox>();
        string banner = Path.Combine(AppContext.BaseDirectory, "assets", "menu", "report.png");
        // The banner is optional and skipped when the image file is absent.
        if (File.Exists(banner)) content.Children.Add(new Image { Source = new BitmapImage(new Uri(banner)), Stretch = Stretch.Uniform });
        // This panel is larger than the default panel size but still capped to the work area.
        panel.Width = Math.Min(1060, SystemParameters.WorkArea.Width); panel.Height = Math.Min(880, SystemParameters.WorkArea.Height);
        panel.Background = new SolidColorBrush(Color.FromRgb(21, 5, 8));
        Grid columns = new();
        // Two columns split 3:2 between issue entry and classification and system information.
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        content.Children.Add(columns);
        StackPanel issueColumn = new() { Margin = new Thickness(0, 0, 12, 0) };
        StackPanel detailColumn = new();
        columns.Children.Add(issueColumn);
        Grid.SetColumn(detailColumn, 1);
        columns.Children.Add(detailColumn);
        Heading(issueColumn, "Issue details");
        // These two keys are the required fields checked before submission and become the field
        // names in the payload.
        foreach (var field in new[] { "Problem", "What were you doing?" })
        {
            Note(issueColumn, field == "Problem" ? "Bug title" : "Description");
            var entry = new TextBox { AcceptsReturn = field != "Problem", TextWrapping = TextWrapping.Wrap, MinHeight = field == "Problem" ? 28 : 96, MaxLength = 3000 };
            issueColumn.Children.Add(entry);
            fields[field] = entry;
        }
        Heading(issueColumn, "Steps to reproduce");
        var steps = new StackPanel();
        issueColumn.Children.Add(steps);
        var stepFields = new List<TextBox>();
        // Adds one removable step row, up to 20. Remove drops the box from both the list Payload
        // reads and the visible panel.
        void AddStep()
        {
            if (stepFields.Count >= 20) return;
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            steps.Children.Add(row);
            var entry = new TextBox { MaxLength = 300, MinHeight = 26 };
            var remove = new Button { Content = "Remove", Padding = new Thickness(6, 0, 6, 0) };
            remove.Click += (_, _) => { stepFields.Remove(entry); steps.Children.Remove(row); };
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove); row.Children.Add(entry);
            stepFields.Add(entry);
        }
        AddStep();
        ActionButton(issueColumn, "Add step", AddStep);
        Heading(detailColumn, "Classification");
        // The selections live in locals captured by the Choice callbacks and are read when Payload
        // runs.
        string category = "Gameplay", severity = "Normal", frequency = "Once";
        Choice(detailColumn, "Category", ["Gameplay", "Game crash", "Launcher", "Graphics", "Audio", "Controller", "Keyboard or mouse", "Performance", "Save file", "Compatibility", "Other"], category, v => category = v);
        Choice(detailColumn, "Severity", ["Low", "Normal", "High", "Critical"], severity, v => severity = v);
        Choice(detailColumn, "Reproducibility", ["Always", "Often", "Sometimes", "Rarely", "Once"], frequency, v => frequency = v);
        Heading(detailColumn, "System information");
        // Built once when the form opens, and included in the payload only if the toggle is
        // checked.
        string diagnostic = $"Windows {Environment.OSVersion.Version}; CPU {Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")}; RAM {Devices.Memory()}; .NET {Environment.Version}";
        bool attach = false;
        Toggle(detailColumn, "Include diagnostics: " + diagnostic, false, v => attach = v);
        Heading(issueColumn, "Attachments");
        var preview = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 12000, Height = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Loads a small text log into the editable preview so the player can trim it. Files over
        // 12000 bytes are refused before reading.
        ActionButton(issueColumn, "Review a diagnostic log…", () => {
            OpenFileDialog open = new() { Filter = "Text logs|*.log;*.txt" };
            if (open.ShowDialog() != true) return;
            FileInfo file = new(open.FileName);
            if (file.Length > 12000) { Info("Diagnostic log", "Choose a text log smaller than 12 KB."); return; }
            preview.Text = File.ReadAllText(file.FullName);
        });
        Note(issueColumn, "Reviewed excerpt to attach (optional). Remove any private details.");
        issueColumn.Children.Add(preview);
        byte[]? screenshot = null;
        var attachment = Note(issueColumn, "Optional screenshot · PNG up to 2 MiB");
        // Accepts a PNG up to 2 MiB (2,097,152 bytes) whose first eight bytes match a fixed
        // signature. The bytes are kept in memory and sent with the payload.
        ActionButton(issueColumn, "Add screenshot", () => {
            OpenFileDialog open = new() { Filter = "PNG screenshot|*.png" };
            if (open.ShowDialog(panel) != true) return;
            try {
                FileInfo file = new(open.FileName);
                if (file.Length > 2097152) { Info("Screenshot", "Choose a PNG smaller than 2 MiB."); return; }
                var bytes = File.ReadAllBytes(file.FullName);
                if (!bytes.AsSpan().StartsWith((byte[])[137, 80, 78, 71, 13, 10, 26, 10])) { Info("Screenshot", "Choose a valid PNG file."); return; }
                screenshot = bytes; attachment.Text = $"{file.Name} ({bytes.Length / 1024} KiB)";
            } catch (IOException ex) { Info("Screenshot", ex.Message); }
        });
        ActionButton(issueColumn, "Remove screenshot", () => { screenshot = null; attachment.Text = "No screenshot attached"; });
        // Serialises the form when called, so submit and save reflect the latest edits. Steps are
        // trimmed, blank ones dropped and the rest renumbered, so ["Open map", "", " Jump "]
        // becomes "1. Open map\n2. Jump". The screenshot bytes are written by System.Text.Json as
        // a base64 string, or null when none is attached.
        string Payload() => JsonSerializer.Serialize(new {
            app = "1.0.0", category, severity, frequency,
            fields = fields.ToDictionary(x => x.Key, x => x.Value.Text).Concat([KeyValuePair.Create("Steps to reproduce", string.Join("\n", stepFields.Select(t => t.Text.Trim()).Where(t => t.Length > 0).Select((t, i) => $"{i + 1}. {t}"))) ]).ToDictionary(x => x.Key, x => x.Value),
            diagnostic = attach ? diagnostic : null, log = preview.Text, screenshotPng = screenshot
        });
        var status = Note(content, "");
        // The empty action stands in for the async handler below, which needs the button reference
        // to disable it.
        var send = ActionButton(content, "Submit report", () => { });
        send.Click += async (_, _) => {
            // Both text fields must contain non-whitespace, and at least one step must be
            // non-blank.
            if (fields.Values.Any(x => string.IsNullOrWhiteSpace(x.Text)) || string.Join("\n", stepFields.Select(t => t.Text.Trim()).Where(t => t.Length > 0)).Length == 0)
            { status.Text = "Enter a bug title, description and at least one step."; return; }
            string service = Path.Combine(AppContext.BaseDirectory, "report-service.url");
            // Delivery is tried only when the file holds an absolute https URL. Otherwise the
            // local copy is the remaining option.
            if (!File.Exists(service) || !Uri.TryCreate(File.ReadAllText(service).Trim(), UriKind.Absolute, out Uri? endpoint) || endpoint.Scheme != "https")
            { status.Text = "Report delivery is offline. You can save a copy below."; return; }
            // The button is disabled during the request to prevent duplicate submissions and
            // re-enabled only on failure, so a confirmed report cannot be sent twice from the same
            // form.
            send.IsEnabled = false;
            try {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                using var reply = await client.PostAsync(endpoint, new StringContent(Payload(), System.Text.Encoding.UTF8, "application/json"));
                reply.EnsureSuccessStatusCode();
                using var json = JsonDocument.Parse(await reply.Content.ReadAsStringAsync());
                string? id = json.RootElement.GetProperty("id").GetString();
                // The receipt ID must be exactly six uppercase letters or digits with exactly one
                // letter. "4K9210" is accepted, while "AB1234" or a null id is rejected and shown
                // as an unconfirmed delivery.
                if (!System.Text.RegularExpressions.Regex.IsMatch(id ?? "", "^(?=[A-Z0-9]{6}$)(?:\\d*[A-Z]\\d*)$")) throw new InvalidDataException("Invalid delivery receipt.");
                status.Text = "REPORT SUCCESSFULLY SENT\nThank you for your feedback! Your report ID is " + id + ". Keep this code for future reference.";
            } catch (Exception ex) { status.Text = "Delivery could not be confirmed. " + ex.Message; send.IsEnabled = true; }
        };
        ActionButton(content, "Save local copy", () => {
            SaveFileDialog save = new() { FileName = "SecondSight-report.json", Filter = "Report|*.json" };
            if (save.ShowDialog() == true) File.WriteAllText(save.FileName, Payload());
        });
        panel.ShowDialog();
    }

    /// <summary>
    /// Self-check entry point that returns 0 on success and 1 on failure, writing the exception
    /// text to ui-check-error.txt under Store.Root. It shows an invisible launcher, opens pages 1
    /// to 7 and checks each dialog's title. If the test-disc variable is set, it also plays the
    /// game, triggers an in-game report and closes the game.
    /// </summary>
    internal static int CheckPages()
    {
        try
        {
            // Explicit shutdown keeps the application alive while dialogs open and close during
            // the check.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // With ShowInTaskbar off, the constructor's first-run prompt does not appear.
            var window = new Launcher { ShowActivated = false, ShowInTaskbar = false, Opacity = 0 };
            window.Show();
            if (window.WindowStyle != WindowStyle.None) throw new Exception("Native caption present");
            foreach (int n in new[] { 1, 2, 3, 4, 5, 6, 7 })
            {
                string? title = null;
                // Each page opens a modal dialog, so Open(n) does not return until that dialog
                // closes. The idle-priority callback queued first runs inside the dialog's loop,
                // records the newest non-launcher window's title and closes it, which lets Open(n)
                // return.
                _ = window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    var child = app.Windows.OfType<Window>().LastOrDefault(w => !ReferenceEquals(w, window));
                    if (child != null) { title = child.Title; child.Close(); }
                }));
                window.Open(n);
                // Expected titles by index. Index 5 uses the panel's own title, which differs from
                // its menu label, and index 0 is unused.
                string expected = new[] { "", "Graphics", "Controls", "Audio", "Game Files", "Hardware Information", "Report a Bug", "Credits" }[n];
                if (title != expected) throw new Exception($"Page {n}: expected {expected}, got {title}");
            }
            // Optional, developer-only test: launch a supplied ISO and close after the native Return path reaches readiness.
            string? knownDisc = Environment.GetEnvironmentVariable("SECOND_SIGHT_TEST_DISC");
            if (knownDisc != null)
            {
                // The disc path is set in memory only. Play's read-back saves the settings after the
                // game exits, so the saved path is put back once the run ends.
                string savedImage = window.settings.ImagePath;
                window.settings.ImagePath = knownDisc;
                // Play is queued on the dispatcher and runs once the frame below starts pumping.
                window.Dispatcher.BeginInvoke(window.Play);
                // The nested frame pumps messages until the timer sets Continue to false, keeping
                // both the launcher and the monitoring ticks running on this thread.
                DispatcherFrame frame = new();
                DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
                Stopwatch watch = Stopwatch.StartNew(); bool observed = false, closed = false; bool reportRequested = false, reportSeen = false;
                timer.Tick += (_, _) => {
                    // A setup-failure dialog or 30 minutes elapsed ends the run, and the final
                    // check below then fails.
                    Window? failure = app.Windows.OfType<Window>().FirstOrDefault(w => w.Title == "ISO setup failed");
                    if (failure != null || watch.Elapsed.TotalMinutes > 30) { failure?.Close(); frame.Continue = false; return; }
                    Process? game = window.runningGame;
                    // The timer acts only after 8 seconds, while the game is running and the
                    // launcher is hidden.
                    if (game != null && !game.HasExited && !window.IsVisible && watch.Elapsed.TotalSeconds > 8)
                    {
                        observed = true;
                        if (!reportRequested)
                        {
                            // The report event is signalled once, using the name Play put in the
                            // game's environment, and the tick returns so Play's own timer can
                            // open the report window.
                            reportRequested = true;
                            using EventWaitHandle report = EventWaitHandle.OpenExisting(game.StartInfo.Environment["SECOND_SIGHT_REPORT_EVENT"]!);
                            report.Set();
                            return;
                        }
                        if (!reportSeen)
                        {
                            // Waits across ticks until Play has opened the report window, then
                            // closes it.
                            Window? reportWindow = app.Windows.OfType<Window>().FirstOrDefault(w => w.Title == "Report a Bug" && w.IsVisible);
                            if (reportWindow == null) return;
                            reportSeen = true; reportWindow.Close();
                        }
                        else EnumWindows((handle, _) =>
                        {
                            // Top-level windows are scanned for one owned by the game process
                            // whose class name contains the checked text. A message is posted to
                            // it, and the scan stops.
                            GetWindowThreadProcessId(handle, out uint owner);
                            if (owner == (uint)game.Id)
                            {
                                var name = new System.Text.StringBuilder(128); GetClassName(handle, name, 128);
                                // closed records whether the post succeeded.
                                if (name.ToString().Contains("SDL")) { closed = PostMessage(handle, 0x0010, nint.Zero, nint.Zero); return false; }
                            }
                            return true;
                        }, nint.Zero);
                    }
                    // Success needs the game observed, its window messaged, and the launcher shown
                    // again by Play's finally.
                    if ((observed && closed && window.IsVisible) || watch.Elapsed.TotalMinutes > 30) frame.Continue = false;
                };
                timer.Start();
                Dispatcher.PushFrame(frame);
                timer.Stop();
                // The saved image path is restored and written back, because Play's read-back
                // saves the in-memory settings with the test path in them.
                window.settings.ImagePath = savedImage; Store.Save(window.settings);
                // All four steps must have happened, so a timeout or setup failure ends here as an
                // error.
                if (!observed || !reportSeen || !closed || !window.IsVisible) throw new Exception("Play Game and return were not verified");
            }
            window.Close(); app.Shutdown(); return 0;
        }
        catch (Exception ex) { File.WriteAllText(Path.Combine(Store.Root, "ui-check-error.txt"), ex.ToString()); return 1; }
    }

    /// <summary>
    /// Native window functions used only by the self-check to find the game's window and post a
    /// message to it.
    /// </summary>
    [DllImport("user32", EntryPoint = "EnumWindows")] private static extern bool EnumWindows(EnumWindow cb, nint p);
    private delegate bool EnumWindow(nint h, nint p);
    [DllImport("user32", EntryPoint = "GetWindowThreadProcessId")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint h, System.Text.StringBuilder name, int cap);
    [DllImport("user32", EntryPoint = "PostMessage")] private static extern bool PostMessage(nint h, uint m, nint w, nint l);
}
