/*
 * Builds the hardware test stages of the main window and handles the device, camera and microphone
 * events that feed them. Each stage builder adds its cards, notes and buttons to StageHost. It
 * then sets the current test's Status and Detail from the cached hardware readings and refreshes
 * the badge, progress and saved session. Async work (battery refresh, portal probe, load run) and
 * service callbacks re-check that the same test, or a test with the expected Id, is still current
 * before writing. Results that arrive after the technician has moved to another stage are
 * therefore dropped. State is shared through _current, _hardware, _settings and per-stage fields
 * such as _networkStates, _usbPorts and the camera and microphone flags.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net.Http;
using System.Printing;
using System.Runtime.InteropServices;
using Lorvimex.EquipmentTest.Models;
using Lorvimex.EquipmentTest.Services;
namespace Lorvimex.EquipmentTest;

public partial class MainWindow
{
    /// <summary>
    /// Renders the battery readings and decides pass or fail right away from charge detection and
    /// capacity health. The runtime dialog can later add autonomy data without changing that
    /// verdict.
    /// </summary>
    private void BuildBatteryStage()
    {
        StageHost.Children.Add(Label("ESTADO DA BATERIA"));
        // When no percentage is reported, the big value shows a not-detected text instead of a
        // number.
        StageHost.Children.Add(BigValue(_hardware.BatteryPercent is int p ? $"{p}%" : "Não detectada", _hardware.BatteryState));
        if (_hardware.BatteryHealthPercent is int health)
            StageHost.Children.Add(StatusCard("Saúde por capacidade", $"{health}% da capacidade de projeto", health >= 60));
        // Capacity passes when the full-charge capacity is at least 60% of design. For example,
        // design 50000 mWh and full 31000 mWh gives 31000 >= 30000, so the card is shown green.
        if (_hardware.BatteryDesignCapacityMWh is int design && _hardware.BatteryFullChargeCapacityMWh is int full)
            StageHost.Children.Add(StatusCard("Capacidade", $"Atual {full:N0} mWh · projeto {design:N0} mWh", full >= design * .60));
        if (_hardware.BatteryCycleCount is int cycles)
            StageHost.Children.Add(StatusCard("Ciclos informados", cycles.ToString("N0"), cycles < 1000));
        // The battery passes only when a charge percentage exists. Health blocks the pass only
        // when it is exposed and below 60, so a battery that reports no health value can still
        // pass.
        var ok = _hardware.BatteryPercent is not null && (_hardware.BatteryHealthPercent is null || _hardware.BatteryHealthPercent >= 60);
        _current!.Status = ok ? TestStatus.Passed : TestStatus.Failed;
        _current.Detail = _hardware.BatteryPercent is null
            ? "Bateria não detectada pelo Windows"
            : $"Carga {_hardware.BatteryPercent}% · saúde {_hardware.BatteryHealthPercent?.ToString() ?? "não exposta"}% · {_hardware.BatteryState}";
        StageHost.Children.Add(Note("Carga, estado e capacidade vêm dos drivers ACPI da bateria e são atualizados pelo Windows."));
        StageHost.Children.Add(ActionButton("↻  Atualizar bateria", async (_, _) =>
        {
            // Captures the test before the await so the check after the refresh can tell whether
            // the technician switched stages meanwhile.
            var test = _current;
            await RefreshHardwareAsync();
            if (_current != test) return; // o técnico já foi para outra etapa
            _current.Detail = $"{_hardware.BatteryPercent?.ToString() ?? "sem leitura"}% · {_hardware.BatteryState}";
            RenderCurrent();
        }));
        // The autonomy card appears only after a runtime has been recorded, from the dialog or an
        // earlier session value held in the field.
        if (_batteryRuntimeMinutes.HasValue)
            StageHost.Children.Add(StatusCard("Autonomia de produção", FormatBatteryRuntime(_batteryRuntimeMinutes.Value) + " · " + _batteryTestProfile + (_batteryRuntimeEstimated ? " · estimativa" : ""), true));
        StageHost.Children.Add(ActionButton("▶  Testar autonomia ou informar manualmente", (_, _) =>
        {
            // The dialog receives the serial number and any previous result so it can prefill
            // them. A null Result means it was closed without saving.
            var window = new BatteryAutonomyWindow(_hardware.SerialNumber, _batteryRuntimeMinutes, _batteryTestProfile) { Owner = this };
            window.ShowDialog();
            if (window.Result is null) return;
            _batteryRuntimeMinutes = window.Result.Minutes; _batteryTestProfile = window.Result.Profile; _batteryRuntimeEstimated = window.Result.Estimated;
            _batteryTestedAt = window.Result.TestedAt;
            _current.Detail = $"Carga {_hardware.BatteryPercent?.ToString() ?? "—"}% · saúde {_hardware.BatteryHealthPercent?.ToString() ?? "não exposta"}% · autonomia {FormatBatteryRuntime(window.Result.Minutes)} · {window.Result.Profile}{(window.Result.Estimated ? " (estimada)" : "")}";
            // Reuses the ok value computed when the stage was drawn, so autonomy data alone never
            // turns a failed battery into a pass.
            _current.Status = ok ? TestStatus.Passed : TestStatus.Failed; // mesma regra do redesenho da etapa: a autonomia não aprova bateria ausente ou com saúde baixa
            UpdateStatusBadge(); UpdateProgress(); SaveSession(); RenderCurrent();
        }, true));
        UpdateStatusBadge();
    }

    /// <summary>
    /// Formats minutes below an hour as minutes, otherwise as hours plus zero-padded minutes. For
    /// example, 45 gives "45 min", 60 gives "1h00" and 135 gives "2h15".
    /// </summary>
    private static string FormatBatteryRuntime(int minutes) => minutes < 60 ? $"{minutes} min" : $"{minutes / 60}h{minutes % 60:00}";

    /// <summary>
    /// Plays a tone per channel on demand and leaves the verdict to the technician, except when
    /// enumeration already reported an abnormal audio state.
    /// </summary>
    private void BuildAudioStage()
    {
        StageHost.Children.Add(Label("TESTE ESTÉREO DE ALTO-FALANTES"));
        AddInfoCards(_hardware.AudioDevices, "Nenhum dispositivo de áudio foi enumerado.");
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 8) };
        row.Children.Add(ActionButton("◀  Canal esquerdo", (_, _) =>
        {
            // true selects the left channel and false the right. Each button only updates Detail;
            // Status is left for manual evaluation.
            AudioTestService.PlayChannel(true);
            _current!.Detail = "Tom reproduzido nos canais esquerdo e/ou direito; aguardando avaliação";
        }));
        var right = ActionButton("Canal direito  ▶", (_, _) =>
        {
            AudioTestService.PlayChannel(false);
            _current!.Detail = "Tom reproduzido nos canais esquerdo e/ou direito; aguardando avaliação";
        });
        right.Margin = new Thickness(10, 0, 0, 0);
        row.Children.Add(right);
        StageHost.Children.Add(row);
        // A device-level audio fault fails the stage immediately. When audio reports working, the
        // status is left as it was.
        if (!_hardware.AudioWorking)
        {
            _current!.Status = TestStatus.Failed; _current.Detail = "Driver/dispositivo de áudio reportou estado anormal"; UpdateStatusBadge();
        }
        StageHost.Children.Add(Note("Cada canal começa baixo, sobe gradualmente, varre graves e agudos e termina com pulsos mais fortes limitados. Escute chiado, vibração, distorção ou estalos; a confirmação acústica continua sendo física."));
    }

    /// <summary>
    /// Shows the power-button protection state while this stage is open.
    /// </summary>
    private void BuildPowerStage()
    {
        // The guard is created only while the field is null. Re-rendering the stage therefore
        // reuses the same guard instead of activating it again.
        _powerButtonGuard ??= PowerButtonGuard.TryActivate();
        StageHost.Children.Add(Label("VALIDAÇÃO ASSISTIDA DE ENERGIA"));
        StageHost.Children.Add(BigValue("⏻", "botão físico / ACPI"));
        StageHost.Children.Add(StatusCard("Proteção contra desligamento", _powerButtonGuard.Detail, _powerButtonGuard.Active));
        StageHost.Children.Add(Note("Durante esta etapa, o sistema tenta configurar temporariamente o botão físico Power como “Nada a fazer”. Ao sair deste teste ou fechar o aplicativo, a configuração anterior do Windows é restaurada."));
    }

    /// <summary>
    /// Offers a full-screen white-then-black test, and the shown duration counts both phases.
    /// </summary>
    private void BuildPixelStage()
    {
        StageHost.Children.Add(Label("PIXELS MORTOS, MANCHAS E UNIFORMIDADE"));
        // Each phase lasts PixelPhaseSeconds, so with 30 the label reads 60s.
        StageHost.Children.Add(BigValue($"{_settings.PixelPhaseSeconds * 2}s", "branco + preto"));
        StageHost.Children.Add(Note("A tela ficará branca e depois preta em modo completo. Observe pontos coloridos, halos, manchas e pixels presos. Pressione Esc para cancelar."));
        StageHost.Children.Add(ActionButton("▶  Iniciar teste em tela cheia", (_, _) =>
        {
            var window = new PixelTestWindow(_settings.PixelPhaseSeconds) { Owner = this }; window.ShowDialog();
            // Completed is false when the window closed early, for example with Esc. Only Detail
            // changes; the verdict stays with the technician.
            _current!.Detail = window.Completed ? "Fases branca e preta concluídas; aguardando avaliação visual" : "Teste visual cancelado antes do fim";
        }, true));
    }

    /// <summary>
    /// Lists controllers and monitors and sets the verdict automatically.
    /// </summary>
    private void BuildVideoStage()
    {
        StageHost.Children.Add(Label("CONTROLADORAS DE VÍDEO"));
        AddInfoCards(_hardware.VideoControllers, "Nenhuma controladora foi enumerada.");
        StageHost.Children.Add(Label($"MONITORES ATIVOS ({_hardware.Monitors.Count})"));
        AddInfoCards(_hardware.Monitors, "Nenhum monitor foi enumerado pelo provedor WMI.");
        StageHost.Children.Add(Note("O Windows não informa de forma confiável se o conector físico usado é HDMI, VGA ou DisplayPort. Conecte o monitor de referência em cada porta e confirme manualmente."));
        // Passing needs a healthy video report and at least one active monitor. A pass then
        // triggers automatic advance to the next stage.
        var ok = _hardware.VideoHealthy && _hardware.Monitors.Count > 0;
        _current!.Status = ok ? TestStatus.Passed : TestStatus.Failed;
        _current.Detail = ok ? $"{_hardware.VideoControllers.Count} GPU(s), {_hardware.Monitors.Count} monitor(es) ativo(s)" : "Controladora em erro ou nenhum monitor ativo";
        UpdateStatusBadge();
        if (ok) AutoAdvanceCurrentIfPassed("video");
    }

    /// <summary>
    /// Reads the adapters fresh on each render. The stage cannot pass from local link alone;
    /// passing requires the HTTPS portal probe.
    /// </summary>
    private void BuildNetworkStage()
    {
        _networkStates = DeviceMonitoringService.GetNetworkAdapters();
        StageHost.Children.Add(Label("ETHERNET, WI-FI E ACESSO REAL AO PORTAL"));
        foreach (var adapter in _networkStates)
            StageHost.Children.Add(StatusCard(adapter.IsWifi ? "Wi‑Fi · " + adapter.Name : "Ethernet · " + adapter.Name, adapter.Connected ? $"CONECTADO · {adapter.IpAddress} · {adapter.SpeedMbps} Mbps" : "DESCONECTADO · " + adapter.Status, adapter.Connected));
        if (_networkStates.Count == 0) StageHost.Children.Add(StatusCard("Adaptadores físicos", "Nenhum Ethernet ou Wi‑Fi detectado", false));
        var connected = _networkStates.Count(x => x.Connected);
        // With at least one connected adapter the stage stays Running until the probe answers.
        // With none it fails at once and no probe is started.
        _current!.Status = connected > 0 ? TestStatus.Running : TestStatus.Failed;
        _current.Detail = connected > 0
            ? $"{connected} adaptador(es) com link; validando HTTPS no portal"
            : $"0 de {_networkStates.Count} adaptador(es) com link e IPv4 válido";
        var cloud = new TextBlock { Text = connected > 0 ? "Consultando o portal LORVIMEX…" : "Sem conexão para consultar o portal",
            Foreground = FindBrush(connected > 0 ? "Running" : "Fail"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0) };
        StageHost.Children.Add(cloud);
        StageHost.Children.Add(Note("Este teste é obrigatório e não avança sozinho. Verde exige adaptador físico ativo, IPv4 válido e resposta HTTPS do portal. Depois da validação, clique em “Aprovar e avançar”."));
        UpdateStatusBadge(); UpdateProgress(); SaveSession();
        if (connected > 0)
        {
            // Each render bumps the sequence, so a probe started by an earlier render sees a newer
            // number and discards its result.
            var sequence = ++_networkProbeSequence;
            _ = ProbeNetworkPortalAsync(sequence, connected, cloud);
        }
    }

    /// <summary>
    /// Sends one GET to the normalized portal base URL with a 10-second timeout. It writes the
    /// verdict only if the network stage is still current and this is the latest probe.
    /// </summary>
    private async Task ProbeNetworkPortalAsync(int sequence, int connectedAdapters, TextBlock status)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            string baseUrl = SettingsService.NormalizePortalBaseUrl(_settings.PortalBaseUrl);
            // ResponseHeadersRead completes as soon as headers arrive, because only the status
            // code is used.
            using var response = await client.GetAsync(baseUrl + "/", HttpCompletionOption.ResponseHeadersRead);
            if (_current?.Id != "network" || sequence != _networkProbeSequence) return;
            // Any status below 500 proves the portal answered, so 404 passes while 503 fails.
            // Codes below 200 also fail.
            bool responded = (int)response.StatusCode is >= 200 and < 500;
            _current!.Status = responded ? TestStatus.Passed : TestStatus.Failed;
            _current.Detail = responded ? $"{connectedAdapters} adaptador(es) ativo(s); portal HTTPS respondeu {(int)response.StatusCode}" : $"Link ativo, mas o portal respondeu HTTP {(int)response.StatusCode}";
            status.Text = responded ? $"Portal LORVIMEX acessível · HTTP {(int)response.StatusCode}" : _current.Detail;
            status.Foreground = FindBrush(responded ? "Ok" : "Fail");
        }
        catch (Exception ex)
        {
            // Timeouts and connection errors land here, and their message is stored in the Detail
            // shown to the technician.
            if (_current?.Id != "network" || sequence != _networkProbeSequence) return;
            _current!.Status = TestStatus.Failed;
            _current.Detail = "Link local ativo, mas sem acesso HTTPS ao portal: " + ex.Message;
            status.Text = _current.Detail; status.Foreground = FindBrush("Fail");
        }
        // Reached after both the success and the error path unless a stale-probe check returned
        // early.
        UpdateStatusBadge(); UpdateProgress(); SaveSession();
    }

    /// <summary>
    /// Marshals USB arrivals onto the UI thread. Removal notifications, which carry no arrived
    /// device, and events outside the USB stage are ignored.
    /// </summary>
    private void DeviceMonitor_UsbChanged(IReadOnlyList<UsbDeviceState> devices, UsbDeviceState? arrived)
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (_current?.Id != "usb" || arrived is null) return;
            // A port is identified by its location path, compared case-insensitively. Plugging a
            // second device into the same port updates that entry instead of adding one.
            var existing = _usbPorts.FirstOrDefault(x => x.LocationKey.Equals(arrived.LocationPath, StringComparison.OrdinalIgnoreCase));
            var isNewPort = existing is null;
            // New ports are numbered in order of first detection, so the third distinct location
            // becomes port 3.
            existing ??= new UsbPortResult(_usbPorts.Count + 1, arrived.LocationPath);
            if (isNewPort) _usbPorts.Add(existing);
            existing.Device = arrived.Name; existing.Timestamp = DateTime.Now;
            // Passed and Failed mirror the latest device on that port. A later good device on a
            // failed port clears that port's failure.
            existing.Passed = arrived.Working; existing.Failed = !arrived.Working;
            int validated = _usbPorts.Count(x => x.Passed);
            // This handler never sets Passed. The stage stays Running while all known ports are
            // good and fails as soon as any known port has failed.
            _current.Status = _usbPorts.Any(x => x.Failed) ? TestStatus.Failed : TestStatus.Running; // uma porta boa depois não apaga a falha de outra
            _current.Detail = existing.Failed
                ? $"Porta {existing.Number}: {arrived.Name}, erro do Gerenciador de Dispositivos {arrived.ErrorCode}"
                : isNewPort ? $"{validated} porta(s) física(s) única(s) responderam; última: porta {existing.Number}, {arrived.Name}"
                : $"Porta física {existing.Number} reconhecida novamente; {validated} porta(s) única(s) validada(s)";
            RenderCurrent(); UpdateProgress(); SaveSession();
        });
    }

    private void DeviceMonitor_NetworkChanged(IReadOnlyList<NetworkAdapterState> states)
    {
        // Só a etapa de rede atualiza os adaptadores: a avaliação final usa os que ela validou, não um cabo tirado depois.
        Dispatcher.InvokeAsync(() => { if (_current?.Id == "network") { _networkStates = states; RenderCurrent(); } });
    }

    /// <summary>
    /// Shows each frame on the UI thread. The camera counts as working once at least 8 frames have
    /// been received.
    /// </summary>
    private void CameraService_FrameReady(BitmapSource bitmap, CameraFrameMetrics metrics) => Dispatcher.InvokeAsync(() =>
    {
        if (_current?.Id != "webcam") return;
        if (_cameraImage is not null) _cameraImage.Source = bitmap;
        _cameraSignal = metrics.Frames >= 8;
        if (_cameraStatus is not null)
        {
            _cameraStatus.Text = _cameraSignal
                ? $"● CÂMERA FUNCIONANDO\n{bitmap.PixelWidth}×{bitmap.PixelHeight} · {metrics.Fps:0.0} FPS\nLuz {metrics.Brightness:0} · nitidez {metrics.Sharpness:0}"
                : $"Recebendo imagem… {metrics.Frames}/8";
            _cameraStatus.Foreground = FindBrush(_cameraSignal ? "Ok" : "Running");
        }
        UpdateWebcamCombinedStatus();
    });
    private void CameraService_Failed(string error) => Dispatcher.InvokeAsync(() =>
    {
        if (_current?.Id != "webcam") return;
        // On notebooks the failure detail also records whether the microphone had been confirmed,
        // because the stage covers both devices.
        _cameraSignal = false; _current.Status = TestStatus.Failed; _current.Detail = "Webcam: falha ao abrir (" + error + ")" + (_profile?.Kind == EquipmentKind.Notebook ? " · Microfone: " + (_microphoneSignal ? "OK" : "sem confirmação") : "");
        if (_cameraStatus is not null) { _cameraStatus.Text = "● CÂMERA SEM SINAL\n" + error; _cameraStatus.Foreground = FindBrush("Fail"); }
        UpdateStatusBadge(); SaveSession();
    });
    /// <summary>
    /// Feeds the level meter and latches microphone confirmation. Once _microphoneSignal is true,
    /// quieter readings never reset it.
    /// </summary>
    private void MicrophoneService_LevelChanged(double db, int samples) => Dispatcher.InvokeAsync(() =>
    {
        if (_current?.Id != "webcam") return;
        // Clamps to the -60..0 dB window, so a -75 dB reading shows as an empty bar.
        if (_microphoneBar is not null) _microphoneBar.Value = Math.Clamp(db, -60, 0);
        // Confirmation needs a peak above -38 dB after more than 4 samples. For example, -30 dB at
        // sample 5 confirms, while -30 dB at sample 3 does not.
        if (db > -38 && samples > 4) _microphoneSignal = true;
        if (_microphoneText is not null) { _microphoneText.Text = _microphoneSignal ? $"● MICROFONE FUNCIONANDO · pico {db:0.0} dB" : $"Fale normalmente · nível {db:0.0} dB"; _microphoneText.Foreground = FindBrush(_microphoneSignal ? "Ok" : "Running"); }
        UpdateWebcamCombinedStatus();
    });

    private void MicrophoneService_Failed(string error) => Dispatcher.InvokeAsync(() =>
    {
        if (_current?.Id != "webcam") return;
        // Resets the bar to its floor through SetValue so the null-conditional call works when the
        // bar is absent.
        _microphoneBar?.SetValue(System.Windows.Controls.Primitives.RangeBase.ValueProperty, (double)-60);
        if (_microphoneText is not null) { _microphoneText.Text = "● MICROFONE SEM SINAL\n" + error; _microphoneText.Foreground = FindBrush("Fail"); }
        UpdateWebcamCombinedStatus();
    });

    /// <summary>
    /// Marks the webcam stage passed when video is confirmed, and on notebooks also the microphone.
    /// It never sets Failed, so failures come only from the Failed handlers.
    /// </summary>
    private void UpdateWebcamCombinedStatus()
    {
        if (_current is null || _current.Id != "webcam") return;
        bool notebook = _profile?.Kind == EquipmentKind.Notebook;
        if (_cameraSignal && (!notebook || _microphoneSignal)) { _current.Status = TestStatus.Passed; _current.Detail = notebook ? "Webcam recebeu vídeo e microfone recebeu voz" : "Webcam recebeu vídeo contínuo"; UpdateStatusBadge(); UpdateProgress(); SaveSession(); }
    }

    /// <summary>
    /// Shows the load stage and auto-starts the run unless the test already passed.
    /// </summary>
    private void BuildLoadStage(bool graphics)
    {
        StageHost.Children.Add(Label(graphics ? "RENDERIZAÇÃO GRÁFICA CONTROLADA" : "CARGA CONTROLADA DE CPU"));
        StageHost.Children.Add(BigValue($"{_settings.StressTestSeconds}s", graphics ? "renderização WPF contínua" : "até 50% dos processadores lógicos"));
        StageHost.Children.Add(Note(graphics ? "Este teste exercita a composição gráfica do Windows e observa travamentos. Não acessa sensores privados da GPU e não substitui FurMark/OCCT." : "Este teste não mede os rails da fonte por software. Ele aplica carga limitada para observar travamento, reinício ou instabilidade sem simular uma medição inexistente."));
        var start = ActionButton(_current?.Id is "cpu" or "gpu" ? "↻  Reiniciar diagnóstico" : "Iniciar diagnóstico", async (_, _) => await RunControlledLoadAsync(graphics), true);
        StageHost.Children.Add(start);

        if (_current?.Status == TestStatus.Passed) return;
        // Queued at ApplicationIdle with a 350 ms delay so the stage draws first. The Id check
        // skips the run if the technician has already left the cpu or gpu stage.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(350);
            if (_current?.Id is "cpu" or "gpu") await RunControlledLoadAsync(graphics);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Runs CPU or graphics load for StressTestSeconds while updating a progress bar. It then
    /// passes the test only if nothing changed its Running status during the run.
    /// </summary>
    private async Task RunControlledLoadAsync(bool graphics)
    {
        if (_current is null) return;
        var test = _current;
        test.Status = TestStatus.Running; // um "Reprovar" ou "Ignorar" durante a carga tira o teste deste estado, e o fim da carga o respeita
        StageHost.Children.Clear();
        StageHost.Children.Add(Label("DIAGNÓSTICO EM ANDAMENTO"));
        var progress = new ProgressBar { Minimum = 0, Maximum = _settings.StressTestSeconds, Height = 9, Width = 520, Foreground = FindBrush("Purple"), Background = FindBrush("BgCard"), Margin = new Thickness(0, 30, 0, 16) };
        var reading = BigValue("0s", "sem anormalidades observadas");
        StageHost.Children.Add(progress);
        StageHost.Children.Add(reading);
        var started = DateTime.UtcNow;
        // The token also cancels itself after the configured time, so workers stop even if the
        // loop below exits late.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(_settings.StressTestSeconds));
        var workers = new List<Task>();
        Canvas? scene = null;
        if (!graphics)
        {
            // Uses half of the logical processors, with a minimum of one. For example, 8
            // processors give 4 workers and 1 processor gives 1.
            int workerCount = Math.Max(1, Environment.ProcessorCount / 2);
            for (int i = 0; i < workerCount; i++) workers.Add(Task.Run(() =>
            {
                // Busy arithmetic that only checks the token, so each worker keeps one core loaded
                // until cancellation.
                double value = 1; while (!cts.IsCancellationRequested) value = Math.Sqrt(value + 12345.6789);
            }, cts.Token));
        }
        else
        {
            // Carga gráfica real: composição contínua do WPF/GPU dentro da própria UI.
            scene = new Canvas { Width = 520, Height = 180, Background = System.Windows.Media.Brushes.Black, ClipToBounds = true };
            StageHost.Children.Insert(1, scene);
            // Builds 180 rectangles whose size, color and position come from modulo arithmetic, so
            // the scene is identical on each run. For example, i = 1 gives a 23×13 rectangle at
            // (37, 53).
            for (int i = 0; i < 180; i++)
            {
                var rect = new System.Windows.Shapes.Rectangle { Width = 22 + i % 31, Height = 12 + i % 19, Fill = new SolidColorBrush(Color.FromRgb((byte)(40 + i % 180), (byte)(30 + i * 3 % 180), (byte)(100 + i * 7 % 155))), Opacity = .72 };
                Canvas.SetLeft(rect, i * 37 % 520); Canvas.SetTop(rect, i * 53 % 180); scene.Children.Add(rect);
            }
        }
        // The loop ticks every 100 ms on the UI thread. The elapsed value is truncated to whole
        // seconds, so 2.9 s shows as "2s".
        while (DateTime.UtcNow - started < TimeSpan.FromSeconds(_settings.StressTestSeconds))
        {
            int elapsed = (int)(DateTime.UtcNow - started).TotalSeconds;
            // Depends on BigValue returning a StackPanel whose first child is the value TextBlock.
            progress.Value = elapsed; ((TextBlock)((StackPanel)reading).Children[0]).Text = $"{elapsed}s";
            // Moves each shape 3 px right per tick and wraps it at the canvas width of 520.
            if (scene is not null) foreach (UIElement shape in scene.Children) Canvas.SetLeft(shape, (Canvas.GetLeft(shape) + 3) % 520);
            await Task.Delay(100);
        }
        // Waiting on workers can throw OperationCanceledException when a worker was cancelled
        // before it started, so that exception is swallowed.
        cts.Cancel(); try { await Task.WhenAll(workers); } catch (OperationCanceledException) { }
        if (test.Status != TestStatus.Running) return;
        test.Detail = $"{_settings.StressTestSeconds}s concluídos sem travamento observado; carga {(graphics ? "gráfica WPF" : "CPU limitada")}";
        // The screen is redrawn only if this test is still shown, but progress and the session are
        // saved in either case.
        test.Status = TestStatus.Passed; if (_current == test) RenderCurrent(); UpdateProgress(); SaveSession();
        AutoAdvanceCurrentIfPassed(test.Id);
    }
}
