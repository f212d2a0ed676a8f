/*
 * Closes out a diagnostic session in the main window, and tears down its devices when the user
 * switches equipment or closes the app. Finishing freezes the timer and the completion time and
 * builds one DiagnosticRecord from the hardware snapshot and the test list. It then saves the
 * record to local history, uploads or queues it once per session, writes a text report, offers the
 * asset label and deletes the saved session file. Changing equipment and closing both use
 * DiagnosticInProgress to decide whether to ask first, and both stop the stage devices through
 * StopStageDevices.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Lorvimex.EquipmentTest.Models;
using Lorvimex.EquipmentTest.Services;

namespace Lorvimex.EquipmentTest;

public partial class MainWindow
{
    /// <summary>
    /// True once a profile is chosen and at least one test has left Pending, but only while no
    /// completion time is set. An untouched test list or a finished diagnostic does not count, so
    /// no confirmation is asked in those cases.
    /// </summary>
    private bool DiagnosticInProgress => _profile is not null && _diagnosticCompletedAt is null && _tests.Any(t => t.Status != TestStatus.Pending);

    private async void FinishDiagnostic_Click(object sender, RoutedEventArgs e)
    {
        // Finishing needs a profile and every test settled; if any test is still Pending or
        // Running, the click does nothing.
        if (_profile is null || _tests.Any(t => t.Status is TestStatus.Pending or TestStatus.Running)) return;
        FinishButton.IsEnabled = false;
        _diagnosticTimer.Stop();
        // ??= keeps the first completion time, so finishing again reuses it and the record and
        // report name stay the same.
        _diagnosticCompletedAt ??= DateTime.Now;
        UpdateDiagnosticTimer();
        var record = BuildDiagnosticRecord(_profile, _diagnosticCompletedAt.Value);
        // A history failure only shows a message; the upload and the report still go ahead.
        try { _historyService.Save(record); }
        catch (Exception exception) { PortalSyncText.Text = "Histórico local não gravado: " + exception.Message; }

        string? lookupUrl = null;
        // HashSet.Add returns false when this session was already requested, so a second finish
        // does not upload it again. The catch removes the id so that a later finish can retry.
        if (_uploadRequested.Add(_sessionId))
        {
            try
            {
                // Offline mode or disabled auto upload only queues the record; otherwise the
                // service submits it or queues it. The lookup link it returns goes onto the label.
                var upload = _offlineMode || !_settings.AutoUploadDiagnostics
                    ? await _portalService.QueueOnlyAsync(record, SelectedLotId)
                    : await _portalService.SubmitOrQueueAsync(record, SelectedLotId, _settings);
                lookupUrl = upload.LookupUrl;
                PortalSyncText.Text = upload.Message;
            }
            catch (Exception exception)
            {
                _uploadRequested.Remove(_sessionId);
                PortalSyncText.Text = "Diagnóstico não enviado: " + exception.Message;
            }
        }

        string reportMessage;
        try
        {
            Directory.CreateDirectory(_settings.ReportFolder);
            // The file name joins the asset code and the completion time to the second, so
            // finishing the same session again overwrites the same report.
            var reportPath = Path.Combine(_settings.ReportFolder, $"{AssetCode}_{record.CompletedAt:yyyyMMdd-HHmmss}.txt");
            File.WriteAllText(reportPath, ReportService.BuildText(AssetCode, record.Technician, _profile, _hardware, _tests, _processorOrigin, _memoryOrigin, _storageOrigin));
            reportMessage = $"Diagnóstico finalizado: {record.OverallResult}.\n\nRelatório salvo em:\n{reportPath}";
        }
        catch (Exception exception)
        {
            reportMessage = $"Diagnóstico finalizado: {record.OverallResult}.\n\nNão foi possível salvar o relatório: {exception.Message}";
        }

        // The label question is asked only while this flag is clear; after that, the report
        // message appears in a plain OK box.
        if (!_completionPrintPromptShown)
        {
            _completionPrintPromptShown = true;
            if (DarkMessageBox.Show(this, reportMessage + "\n\nImprimir a etiqueta patrimonial agora?", "Diagnóstico finalizado", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                PrintAssetLabel(record, lookupUrl);
        }
        else DarkMessageBox.Show(this, reportMessage, "Diagnóstico finalizado", MessageBoxButton.OK, MessageBoxImage.Information);

        // The saved session is discarded after finishing, and a failed delete is ignored so the
        // button is still re-enabled.
        try { File.Delete(SessionPath); } catch { }
        FinishButton.IsEnabled = true;
    }

    /// <summary>
    /// Maps the hardware snapshot, component origins, battery run, technician and tests into one
    /// record. The result is Reprovado if any test failed, else Aprovado. Durations are truncated
    /// whole seconds, so a 90.7 s span gives 90, and null when a start or end time is missing. The
    /// OEM system is kept only when a key is embedded, and the user id only when it is above zero.
    /// </summary>
    private DiagnosticRecord BuildDiagnosticRecord(EquipmentProfile profile, DateTime completedAt) => new(
        _sessionId,
        AssetCode,
        _hardware.SerialNumber,
        _hardware.Manufacturer,
        _hardware.Model,
        profile.Name,
        _hardware.Processor,
        _hardware.ProcessorFrequency,
        _hardware.Memory,
        _hardware.MemoryFrequency,
        _hardware.Disks.Count == 0 ? "Não informado" : string.Join(" | ", _hardware.Disks),
        string.Join(" | ", _hardware.VideoControllers),
        _processorOrigin,
        _memoryOrigin,
        _storageOrigin,
        _hardware.TotalMemoryDevices,
        _hardware.UpgradeableMemorySlots,
        _hardware.UsedUpgradeableMemorySlots,
        _hardware.SolderedMemoryModules,
        _hardware.HasEmbeddedOemKey ? _hardware.EmbeddedOemOperatingSystem : null,
        _hardware.BatteryHealthPercent,
        _hardware.BatteryCycleCount,
        _hardware.BatteryDesignCapacityMWh,
        _hardware.BatteryFullChargeCapacityMWh,
        _batteryRuntimeMinutes,
        string.IsNullOrWhiteSpace(_batteryTestProfile) ? null : _batteryTestProfile,
        _batteryTestedAt,
        _signedInUser is { Id: > 0 } user ? user.Id : null,
        _signedInUser?.FullName ?? _settings.TechnicianName,
        _diagnosticStartedAt,
        completedAt,
        _diagnosticStartedAt is { } startedAt ? (int)(completedAt - startedAt).TotalSeconds : null,
        _tests.Any(t => t.Status == TestStatus.Failed) ? "Reprovado" : "Aprovado",
        _tests.Select(t => new DiagnosticTestRecord(t.Id, t.Name, t.StatusLabel, t.Detail, t.StartedAt, t.CompletedAt,
            t.StartedAt is { } start && t.CompletedAt is { } end ? (int)(end - start).TotalSeconds : null)).ToList(),
        BuildComponentAssessments());

    /// <summary>
    /// Without a lookup link from the upload, the label link is built from the portal address with
    /// trailing slashes removed and the equipment id escaped, so A B becomes A%20B. Print errors
    /// are shown in a box, not thrown.
    /// </summary>
    private void PrintAssetLabel(DiagnosticRecord record, string? lookupUrl)
    {
        var data = new EquipmentLabelData(record.EquipmentId, record.SerialNumber, record.Manufacturer, record.Model, record.Processor, record.Memory,
            record.Storage, record.Technician, record.OverallResult, record.CompletedAt,
            lookupUrl ?? _settings.PortalBaseUrl.TrimEnd('/') + "/?page=equipamento&code=" + Uri.EscapeDataString(record.EquipmentId),
            _tests.Where(t => t.Status == TestStatus.Failed).Select(t => t.Name).ToList(), record.Gpu, record.BatteryRuntimeMinutes);
        try { PrinterService.PrintLabels(PrinterService.ResolvePrinterName(_settings.DefaultPrinterName), _settings, data, _settings.LabelCopies); }
        catch (Exception exception) { DarkMessageBox.Show(this, exception.Message, "Não foi possível imprimir a etiqueta", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void ChangeEquipment_Click(object sender, RoutedEventArgs e)
    {
        // Confirmation is asked only while a diagnostic is in progress; any answer but Yes keeps
        // the current equipment.
        if (DiagnosticInProgress && DarkMessageBox.Show(this, "O diagnóstico deste equipamento ainda não foi finalizado.\n\nDeseja voltar à escolha do equipamento?", "Trocar equipamento", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Devices and the timer are stopped before the profile and tests are cleared, and then the
        // view returns to equipment selection.
        StopStageDevices();
        _diagnosticTimer.Stop();
        _current = null;
        _profile = null;
        _tests.Clear();
        SelectionView.Visibility = Visibility.Visible;
        WizardView.Visibility = Visibility.Collapsed;
        Footer.Visibility = Visibility.Collapsed;
        HeaderEquipment.Visibility = Visibility.Collapsed;
        ChangeEquipmentButton.Visibility = Visibility.Collapsed;
    }

    private void StopStageDevices()
    {
        _cameraService.Stop();
        _microphoneService.Stop();
        _keyboardCapture.Stop();
        _sensorTimer?.Stop();
        // The timer is nulled so that a later stage creates its own timer.
        _sensorTimer = null;
        RestorePowerButtonGuard();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // _isClosingConfirmed skips the question once the user has agreed. The question comes only
        // when settings ask for it and a diagnostic is in progress, and No cancels the close.
        if (!_isClosingConfirmed && _settings.ConfirmBeforeClosing && DiagnosticInProgress)
        {
            if (DarkMessageBox.Show(this, "Há um diagnóstico em andamento. O progresso fica salvo neste computador.\n\nDeseja fechar o aplicativo?", "Fechar", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _isClosingConfirmed = true;
        }
        // Only an unfinished diagnostic is saved, which keeps the promise made in the closing
        // message.
        if (_diagnosticCompletedAt is null) SaveSession();
        StopStageDevices();
        _diagnosticTimer.Stop();
        _portalSyncTimer.Stop();
        _cameraService.Dispose();
        _microphoneService.Dispose();
        _keyboardCapture.Dispose();
        _deviceMonitor.Dispose();
        _sensorService.Dispose();
        base.OnClosing(e);
    }
}
