/*
 * Builds the interactive stages of an equipment test inside StageHost: keyboard, webcam and
 * microphone, touchpad, sensor readings and driver health. Key presses arrive from three sources:
 * WPF PreviewKeyDown, PreviewTextInput and a physical capture callback. Each one goes through
 * RecordKeyboardKey, which updates the shared _pressedKeys set, highlights the button, refreshes
 * the counters and the current test's status, then saves the session. RecordKeyboardKey reads
 * _keyboardExpected and _keyboardButtons, which BuildKeyboardStage fills. The other stages start
 * services or a timer, while the driver stage sets pass or fail directly from the enumerated
 * hardware.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shapes;
using Lorvimex.EquipmentTest.Models;
using Lorvimex.EquipmentTest.Services;

namespace Lorvimex.EquipmentTest;

public partial class MainWindow
{
    private void BuildKeyboardStage()
    {
        var header = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The compact profile applies only when the profile kind is Notebook. A null profile gets
        // the full layout with the numeric pad.
        bool compact = _profile?.Kind == EquipmentKind.Notebook;
        string[][] rows = KeyboardRows(_keyboardLayout, compact);
        // The expected set collapses duplicate labels and ignores case. Full ABNT2 gives
        // 15+14+14+13+13+11+16 = 96 keys and compact ABNT2 gives 78. Full US gives 95 and compact
        // US gives 77.
        _keyboardExpected = rows.SelectMany(x => x).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // _pressedKeys is not cleared here, so keys pressed before a rebuild still count. Only
        // labels in the current expected set are counted, so a numeric-pad key pressed under the
        // compact profile adds nothing.
        int detected = _pressedKeys.Count(_keyboardExpected.Contains);
        string profile = compact ? "COMPACTO · NOTEBOOK" : "COMPLETO · DESKTOP";
        // This initial text includes the profile name. RecordKeyboardKey later overwrites it with
        // a shorter "LAYOUT:" format that has no profile.
        _keyboardCounter = Label($"AUTOMÁTICO: {_keyboardLayout} · {profile} · {detected} / {_keyboardExpected.Count} TECLAS");
        header.Children.Add(_keyboardCounter);
        var selector = new ComboBox { Width = 170, ItemsSource = new[] { "ABNT2", "US" }, SelectedItem = _keyboardLayout };
        // Labels differ between layouts (for example "AltGr" and "Alt D"), so a layout change
        // clears the captured keys and rebuilds the whole stage from scratch.
        selector.SelectionChanged += (_, _) =>
        {
            if (selector.SelectedItem is string layout)
            {
                _keyboardLayout = layout;
                _pressedKeys.Clear();
                BuildKeyboardStageFresh();
            }
        };
        Grid.SetColumn(selector, 1);
        header.Children.Add(selector);
        StageHost.Children.Add(header);

        // The button map is reset so that RecordKeyboardKey highlights the buttons of this build
        // rather than ones from a previous build.
        _keyboardButtons.Clear();
        foreach (var row in rows)
        {
            var panel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 3) };
            foreach (var key in row)
            {
                // Width rule: "Espaço" gets 240, labels longer than seven characters such as "Caps
                // Lock", "Backspace" or "Num Lock" get 72, and everything else, including the
                // seven-character "Shift E", gets 43.
                var button = new Button { Content = key, Tag = key, MinWidth = key == "Espaço" ? 240 : key.Length > 7 ? 72 : 43, Height = 39, Margin = new Thickness(3), Style = (Style)FindResource("ButtonBase"), Padding = new Thickness(8, 4, 8, 4), FontSize = 11 };
                // TryAdd keeps the first button if a label ever repeated, so only that button
                // would be highlighted.
                _keyboardButtons.TryAdd(key, button);
                // Keys captured before this rebuild are highlighted again immediately.
                if (_pressedKeys.Contains(key)) MarkKey(button);
                panel.Children.Add(button);
            }
            StageHost.Children.Add(panel);
        }
        StageHost.Children.Add(Note($"Tipo detectado pelo Windows: {_keyboardCapture.KeyboardType} · {_keyboardCapture.FunctionKeyCount} teclas de função. O perfil {(compact ? "compacto remove automaticamente numérico, Pause e Menu que não existem na maioria dos notebooks de 14 polegadas" : "completo inclui o bloco numérico")}. O capturador físico reconhece também Windows, Print Screen e modificadores."));
        // The physical capturer starts only after the buttons, counter and expected set exist for
        // RecordKeyboardKey to use.
        _keyboardCapture.Start();
    }
    private void BuildKeyboardStageFresh()
    {
        StageHost.Children.Clear();
        BuildKeyboardStage();
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Keys are ignored while the layout ComboBox has focus so it stays navigable. Otherwise
        // every key is marked handled so it does not also act on the window.
        if (_current?.Id != "keyboard" || System.Windows.Input.Keyboard.FocusedElement is ComboBox) return;
        e.Handled = true;
        // For Alt combinations WPF reports Key.System and puts the real key in SystemKey, so
        // LeftAlt or F10 pressed with Alt still map correctly.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        var label = MapKey(key);
        // MapKey returns an empty string for unlisted keys, and those are dropped.
        if (string.IsNullOrEmpty(label)) return;
        RecordKeyboardKey(label);
    }
    private void KeyboardCapture_KeyDown(int virtualKey)
    {
        // Physical capture is ignored while the window is not active, so typing in other
        // applications does not count.
        if (_current?.Id != "keyboard" || !IsActive) return;
        // These three virtual keys get fixed labels. Every other key is converted to a WPF Key and
        // passed through the same MapKey used by PreviewKeyDown.
        string label = virtualKey switch
        {
            0x2C => "Print",
            0x13 => "Pause",
            0x5D => "Menu",
            _ => MapKey(System.Windows.Input.KeyInterop.KeyFromVirtualKey(virtualKey))
        };
        if (string.IsNullOrWhiteSpace(label)) return;
        // Recording is queued on the window's dispatcher so that all UI and session updates run
        // there.
        Dispatcher.InvokeAsync(() => RecordKeyboardKey(label));
    }
    private void Window_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        if (_current?.Id != "keyboard" || string.IsNullOrWhiteSpace(e.Text)) return;
        e.Handled = true;
        // Text input is consumed during this stage, but only a cedilla is recorded. Upper-casing
        // with pt-BR makes both "ç" and "Ç" count as the "Ç" key.
        if (e.Text.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) == "Ç") RecordKeyboardKey("Ç");
    }

    private void RecordKeyboardKey(string label)
    {
        // The same key can arrive from both PreviewKeyDown and the physical capturer. The set
        // makes the second arrival harmless.
        _pressedKeys.Add(label);
        if (_keyboardButtons.TryGetValue(label, out var button)) MarkKey(button);
        // The detected count is recomputed from scratch against the expected set, so it never
        // exceeds the expected count.
        int detected = _pressedKeys.Count(_keyboardExpected.Contains);
        if (_keyboardCounter is not null) _keyboardCounter.Text = $"LAYOUT: {_keyboardLayout} · {detected} / {_keyboardExpected.Count} TECLAS";
        _current!.Detail = $"{detected} de {_keyboardExpected.Count} teclas capturadas · layout {_keyboardLayout}";
        CurrentSubtitleText.Text = $"{_current.Subtitle} · {detected}/{_keyboardExpected.Count}";
        // The test passes once every expected label has been seen, for example 78 of 78 on a
        // compact ABNT2 notebook. Below that, the status is left unchanged.
        if (detected >= _keyboardExpected.Count)
        {
            _current.Status = TestStatus.Passed;
            _current.Detail = $"Todas as {_keyboardExpected.Count} teclas responderam no layout {_keyboardLayout}";
        }
        // The badge is refreshed, progress is updated and the session is saved after every
        // recorded key.
        UpdateStatusBadge();
        UpdateProgress();
        SaveSession();
    }



    private static string[][] KeyboardRowsAbnt2() =>
    [
        ["Esc", "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12", "Print", "Pause"],
        ["'", "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "-", "=", "Backspace"],
        ["Tab", "Q", "W", "E", "R", "T", "Y", "U", "I", "O", "P", "´", "[", "Enter"],
        ["Caps Lock", "A", "S", "D", "F", "G", "H", "J", "K", "L", "Ç", "~", "]"],
        ["Shift E", "\\", "Z", "X", "C", "V", "B", "N", "M", ",", ".", ";", "Shift D"],
        ["Ctrl E", "Windows", "Alt E", "Espaço", "AltGr", "Menu", "Ctrl D", "←", "↑", "↓", "→"],
        ["Num Lock", "Num /", "Num *", "Num -", "Num 7", "Num 8", "Num 9", "Num +", "Num 4", "Num 5", "Num 6", "Num 1", "Num 2", "Num 3", "Num 0", "Num ."]
    ];

    private static string[][] KeyboardRowsUs() =>
    [
        ["Esc", "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12", "Print", "Pause"],
        ["`", "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "-", "=", "Backspace"],
        ["Tab", "Q", "W", "E", "R", "T", "Y", "U", "I", "O", "P", "[", "]", "\\"],
        ["Caps Lock", "A", "S", "D", "F", "G", "H", "J", "K", "L", ";", "'", "Enter"],
        ["Shift E", "Z", "X", "C", "V", "B", "N", "M", ",", ".", "/", "Shift D"],
        ["Ctrl E", "Windows", "Alt E", "Espaço", "Alt D", "Menu", "Ctrl D", "←", "↑", "↓", "→"],
        ["Num Lock", "Num /", "Num *", "Num -", "Num 7", "Num 8", "Num 9", "Num +", "Num 4", "Num 5", "Num 6", "Num 1", "Num 2", "Num 3", "Num 0", "Num ."]
    ];

    private static string[][] KeyboardRows(string layout, bool compact)
    {
        // Any layout string other than "ABNT2" falls back to the US rows.
        string[][] rows = layout == "ABNT2" ? KeyboardRowsAbnt2() : KeyboardRowsUs();
        if (!compact) return rows;
        // The compact profile keeps the first six rows, drops the numeric-pad row and removes
        // Pause and Menu. For ABNT2 that turns 96 keys into 78.
        return rows.Take(6).Select(row => row.Where(key => key is not ("Pause" or "Menu")).ToArray()).ToArray();
    }
    private string MapKey(System.Windows.Input.Key key)
    {
        // Only treat real keys as physical capture; media, launch and browser
        // keys map to an empty label. AltGr is normalized as part of ABNT2.
        if (key >= System.Windows.Input.Key.A && key <= System.Windows.Input.Key.Z) return key.ToString();
        // D0 through D9 are consecutive enum values, so the subtraction yields the digit itself;
        // for example, D7 minus D0 gives 7, which becomes "7".
        if (key >= System.Windows.Input.Key.D0 && key <= System.Windows.Input.Key.D9) return (key - System.Windows.Input.Key.D0).ToString();
        // F1 to F12 already print as the labels used in the rows. F13 and higher fall through to
        // the empty default.
        if (key >= System.Windows.Input.Key.F1 && key <= System.Windows.Input.Key.F12) return key.ToString();
        // Layout-dependent OEM keys return the label of the same physical position in each layout;
        // for example, OemSemicolon becomes "Ç" under ABNT2 and ";" under US. Oem102 is "\\" in
        // both.
        return key switch
        {
            System.Windows.Input.Key.Escape => "Esc",
            System.Windows.Input.Key.Back => "Backspace",
            System.Windows.Input.Key.Tab => "Tab",
            System.Windows.Input.Key.Return => "Enter",
            System.Windows.Input.Key.Space => "Espaço",
            System.Windows.Input.Key.CapsLock => "Caps Lock",
            System.Windows.Input.Key.LeftShift => "Shift E",
            System.Windows.Input.Key.RightShift => "Shift D",
            System.Windows.Input.Key.LeftCtrl => "Ctrl E",
            System.Windows.Input.Key.RightCtrl => "Ctrl D",
            System.Windows.Input.Key.LeftAlt => "Alt E",
            System.Windows.Input.Key.RightAlt => _keyboardLayout == "ABNT2" ? "AltGr" : "Alt D",
            System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin => "Windows",
            System.Windows.Input.Key.Apps => "Menu",
            System.Windows.Input.Key.Left => "←",
            System.Windows.Input.Key.Up => "↑",
            System.Windows.Input.Key.Down => "↓",
            System.Windows.Input.Key.Right => "→",
            System.Windows.Input.Key.PrintScreen => "Print",
            System.Windows.Input.Key.Pause => "Pause",
            System.Windows.Input.Key.OemComma => ",",
            System.Windows.Input.Key.OemPeriod => ".",
            System.Windows.Input.Key.OemMinus => "-",
            System.Windows.Input.Key.OemPlus => "=",
            System.Windows.Input.Key.OemSemicolon => _keyboardLayout == "ABNT2" ? "Ç" : ";",
            System.Windows.Input.Key.OemQuestion => _keyboardLayout == "ABNT2" ? ";" : "/",
            System.Windows.Input.Key.Oem3 => _keyboardLayout == "ABNT2" ? "'" : "`",
            System.Windows.Input.Key.Oem4 => _keyboardLayout == "ABNT2" ? "´" : "[",
            System.Windows.Input.Key.Oem6 => _keyboardLayout == "ABNT2" ? "[" : "]",
            System.Windows.Input.Key.Oem5 => _keyboardLayout == "ABNT2" ? "]" : "\\",
            System.Windows.Input.Key.Oem7 => _keyboardLayout == "ABNT2" ? "~" : "'",
            System.Windows.Input.Key.Oem102 => "\\",
            System.Windows.Input.Key.NumLock => "Num Lock",
            System.Windows.Input.Key.Divide => "Num /",
            System.Windows.Input.Key.Multiply => "Num *",
            System.Windows.Input.Key.Subtract => "Num -",
            System.Windows.Input.Key.Add => "Num +",
            System.Windows.Input.Key.Decimal => "Num .",
            System.Windows.Input.Key.NumPad0 => "Num 0", System.Windows.Input.Key.NumPad1 => "Num 1", System.Windows.Input.Key.NumPad2 => "Num 2",
            System.Windows.Input.Key.NumPad3 => "Num 3", System.Windows.Input.Key.NumPad4 => "Num 4", System.Windows.Input.Key.NumPad5 => "Num 5",
            System.Windows.Input.Key.NumPad6 => "Num 6", System.Windows.Input.Key.NumPad7 => "Num 7", System.Windows.Input.Key.NumPad8 => "Num 8",
            System.Windows.Input.Key.NumPad9 => "Num 9",
            _ => ""
        };
    }
    private void BuildWebcamStage()
    {
        // Both signal flags are reset on every build, so a pass has to come from signals received
        // during this visit to the stage.
        _cameraSignal = false;
        _microphoneSignal = false;
        StageHost.Children.Add(Label(_profile?.Kind == EquipmentKind.Notebook ? "WEBCAM E MICROFONE AO VIVO" : "WEBCAM AO VIVO"));
        var grid = new Grid { MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Center };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _cameraImage = new Image { Stretch = System.Windows.Media.Stretch.Uniform, Height = 350 };
        grid.Children.Add(new Border { Child = _cameraImage, Background = Brushes.Black, BorderBrush = FindBrush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), ClipToBounds = true, Padding = new Thickness(2) });
        var side = new StackPanel { Margin = new Thickness(18, 0, 0, 0) };
        _cameraStatus = new TextBlock { Text = "Abrindo câmera…", TextWrapping = TextWrapping.Wrap, Foreground = FindBrush("Running"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 18) };
        side.Children.Add(_cameraStatus);
        if (_profile?.Kind == EquipmentKind.Notebook)
        {
            side.Children.Add(new TextBlock { Text = "MICROFONE", Foreground = FindBrush("TextDim"), FontSize = 10, FontWeight = FontWeights.Bold });
            // The level bar starts at its minimum, -60, the bottom of a range that runs up to 0.
            _microphoneBar = new ProgressBar { Minimum = -60, Maximum = 0, Value = -60, Height = 13, Foreground = FindBrush("Ok"), Background = FindBrush("BgCard"), Margin = new Thickness(0, 8, 0, 6) };
            _microphoneText = new TextBlock { Text = "Fale normalmente para testar", Foreground = FindBrush("TextMuted"), TextWrapping = TextWrapping.Wrap, FontSize = 12 };
            side.Children.Add(_microphoneBar); side.Children.Add(_microphoneText);
            side.Children.Add(Note("A câmera fica verde após receber quadros reais. O microfone fica verde quando a fala ultrapassa o nível mínimo."));
        }
        else side.Children.Add(Note("A câmera fica verde somente depois de receber uma sequência de quadros reais."));
        Grid.SetColumn(side, 1); grid.Children.Add(side);
        StageHost.Children.Add(grid);
        AddInfoCards(_hardware.Cameras, "Nenhuma webcam foi enumerada; a tentativa de captura ainda será feita.");
        _cameraService.Start();
        // The microphone service starts only under the notebook profile, which is the only profile
        // that creates the level bar and text.
        if (_profile?.Kind == EquipmentKind.Notebook) _microphoneService.Start();
    }

    private void BuildTouchpadStage()
    {
        StageHost.Children.Add(Label("PERCORRA TODA A SUPERFÍCIE E CLIQUE NOS DOIS BOTÕES"));
        var status = new TextBlock { Text = "Cobertura: 0% · botões ainda não confirmados", Foreground = FindBrush("TextMuted"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
        var canvas = new Canvas { Background = FindBrush("BgCard"), Width = 430, Height = 240, Cursor = System.Windows.Input.Cursors.Cross };
        var pad = new Border { Child = canvas, BorderBrush = FindBrush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), HorizontalAlignment = HorizontalAlignment.Center };

        var cells = new HashSet<(int, int)>(); // quadros de 30 px tocados: 15 x 8 = 120 na área de 430 x 240
        canvas.MouseMove += (_, e) =>
        {
            var point = e.GetPosition(canvas);
            // Cells are indexed by integer division by 30. A point at (95, 40) falls in cell (3,
            // 1). Add returns false for a cell already touched, so each cell is painted and
            // counted once.
            if (!cells.Add(((int)(point.X / 30), (int)(point.Y / 30)))) return;
            var cell = new Rectangle { Width = 30, Height = 30, Fill = new SolidColorBrush(Color.FromArgb(45, 37, 99, 235)), IsHitTestVisible = false };
            // The rectangle is centred on the pointer rather than snapped to the grid and is
            // clamped at the left and top edges. It only marks coverage visually.
            Canvas.SetLeft(cell, Math.Max(0, point.X - 15)); Canvas.SetTop(cell, Math.Max(0, point.Y - 15));
            canvas.Children.Add(cell);
            int painted = cells.Count;
            // Integer percentage with a cap of 100; for example, 72 touched cells give 72*100/120
            // = 60%.
            status.Text = $"Cobertura visual: {Math.Min(100, painted * 100 / 120)}% · clique nos dois botões";
        };
        canvas.MouseDown += (_, e) =>
        {
            // Buttons other than left and right keep the current status text.
            status.Text = e.ChangedButton switch
            {
                System.Windows.Input.MouseButton.Left => "Botão esquerdo identificado",
                System.Windows.Input.MouseButton.Right => "Botão direito identificado",
                _ => status.Text
            };
            // The |= operators latch each flag, so once a button has been seen it stays confirmed.
            // Other buttons leave both flags unchanged.
            _touchpadLeft |= e.ChangedButton == System.Windows.Input.MouseButton.Left;
            _touchpadRight |= e.ChangedButton == System.Windows.Input.MouseButton.Right;
            var button = e.ChangedButton == System.Windows.Input.MouseButton.Left ? "ESQUERDO" : "DIREITO";
            // The caption is added only for left or right clicks, and only when no caption with
            // that text exists yet, so repeated clicks add nothing.
            if (e.ChangedButton is System.Windows.Input.MouseButton.Left or System.Windows.Input.MouseButton.Right && canvas.Children.OfType<TextBlock>().All(x => x.Text != button))
                canvas.Children.Add(new TextBlock { Text = button, Foreground = System.Windows.Media.Brushes.White, FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(16) });
        };
        StageHost.Children.Add(status);
        StageHost.Children.Add(pad);
        StageHost.Children.Add(Note((_hardware.TouchpadDetected ? "Touchpad identificado pelo Windows. " : "O nome do touchpad não foi identificado; o teste de movimento continua disponível. ") + "Percorra ao menos 60% da área e pressione os dois botões para aprovação automática."));
    }

    private void BuildSensorStage(bool fan)
    {
        StageHost.Children.Add(Label(fan ? "ROTAÇÃO DOS COOLERS EM TEMPO REAL" : "TEMPERATURAS EM TEMPO REAL"));
        // The symbol has a RotateTransform centred on the glyph so it can be rotated in place.
        var visual = new TextBlock { Text = fan ? "✺" : "♨", FontSize = 90, Foreground = fan ? FindBrush("Blue") : FindBrush("Running"), HorizontalAlignment = HorizontalAlignment.Center, RenderTransformOrigin = new Point(.5,.5), RenderTransform = new RotateTransform() };
        var value = new TextBlock { Text = "Lendo sensores…", FontSize = 34, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,4,0,14) };
        var list = new StackPanel { MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Stretch };
        StageHost.Children.Add(visual); StageHost.Children.Add(value); StageHost.Children.Add(list);
        // The first read is fired immediately without awaiting, so readings appear before the
        // first timer tick.
        _ = RefreshSensorStageAsync(fan, visual, value, list);
        // The sensors are re-read every two seconds on the UI dispatcher, with the same visual,
        // value and list elements that the first read uses.
        _sensorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _sensorTimer.Tick += async (_, _) => await RefreshSensorStageAsync(fan, visual, value, list);
        _sensorTimer.Start();
    }

    private void BuildDriverStage()
    {
        StageHost.Children.Add(Label("SAÚDE DOS DRIVERS E IDENTIFICAÇÃO DO MODELO"));
        // The model card shows as OK only when a non-blank model name was found.
        StageHost.Children.Add(StatusCard("Modelo comercial", _hardware.Model, !string.IsNullOrWhiteSpace(_hardware.Model)));
        if (!string.IsNullOrWhiteSpace(_hardware.SystemSku)) StageHost.Children.Add(StatusCard("SKU / identificação de fábrica", _hardware.SystemSku, true));
        // This stage decides its result on build: it passes with zero driver issues and fails
        // otherwise.
        if (_hardware.DriverIssues.Count == 0)
        {
            StageHost.Children.Add(StatusCard("Gerenciador de dispositivos", "Nenhum dispositivo presente com erro de configuração", true));
            _current!.Status = TestStatus.Passed; _current.Detail = "Nenhum dispositivo presente com erro de driver";
        }
        else
        {
            // At most 20 issue cards are shown, but the detail reports the full count; 25 issues
            // give 20 cards and a detail saying 25.
            foreach (var issue in _hardware.DriverIssues.Take(20)) StageHost.Children.Add(StatusCard("Driver pendente", issue, false));
            _current!.Status = TestStatus.Failed; _current.Detail = $"{_hardware.DriverIssues.Count} dispositivo(s) com erro de driver/configuração";
        }
        StageHost.Children.Add(Note("O motor LibreHardwareMonitor já acompanha o aplicativo para telemetria. Drivers OEM não são empacotados genericamente: o Windows escolhe o pacote correto pelos IDs reais do hardware, evitando instalar um driver de outro modelo."));
        // A settings URI needs UseShellExecute so the shell resolves it instead of starting it as
        // an executable.
        StageHost.Children.Add(ActionButton("Abrir drivers opcionais do Windows Update", (_,_) => Process.Start(new ProcessStartInfo("ms-settings:windowsupdate-optionalupdates") { UseShellExecute = true }), compact: false));
        // The manufacturer support button appears only when a non-blank URL is returned for the
        // manufacturer.
        var supportUrl = ManufacturerSupportUrl(_hardware.Manufacturer);
        if (!string.IsNullOrWhiteSpace(supportUrl)) StageHost.Children.Add(ActionButton("Abrir suporte oficial " + _hardware.Manufacturer, (_,_) => Process.Start(new ProcessStartInfo(supportUrl) { UseShellExecute = true }), compact: false));
        // The result set above is reflected in the badge and progress, then saved, in the same
        // order RecordKeyboardKey uses.
        UpdateStatusBadge(); UpdateProgress(); SaveSession();
    }
}
