/*
 * Runs a background loop that loads settings, polls the portal for a print job, prints it on the
 * UI dispatcher and reports success or failure back. Each step raises StatusChanged with a status
 * text and an online flag. Start launches the loop, and Stop cancels it through the shared token
 * source. The last error message is sent with the next poll, and it keeps a repeating
 * communication failure from being logged again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvimex.PrintAgent;

public sealed class AgentWorker : IDisposable
{
    private readonly SettingsStore _store;
    private readonly PortalClient _portal = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public event Action<string, bool>? StatusChanged;

    public AgentWorker(SettingsStore store) { _store = store; }

    public void Start()
    {
        // A loop that is still running is left alone, so repeated Start calls never run two loops
        // at once. A completed loop gets a fresh token source.
        if (_loop is { IsCompleted: false }) return;
        _cts = new CancellationTokenSource();
        _loop = RunAsync(_cts.Token);
    }

    public void Stop() => _cts?.Cancel();

    private async Task RunAsync(CancellationToken ct)
    {
        string? lastError = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                AgentSettings settings = _store.Load();
                // Polling waits 3 seconds and retries when the agent is disabled, has no token, or
                // has neither an asset printer nor a box printer name.
                if (!settings.AgentEnabled || string.IsNullOrWhiteSpace(settings.Token) ||
                    (string.IsNullOrWhiteSpace(settings.AssetPrinterName) && string.IsNullOrWhiteSpace(settings.PrinterName)))
                {
                    StatusChanged?.Invoke("Aguardando configuração", false);
                    await Task.Delay(3000, ct);
                    continue;
                }

                IReadOnlyList<string> installed = PrinterEngine.GetInstalledPrinters();
                AgentPollResult result = await _portal.PollAsync(settings, installed, lastError, ct);
                // Cleared after a successful poll, so an error reaches the portal only on the poll
                // right after it happened.
                lastError = null;

                if (result.Job is null)
                {
                    StatusChanged?.Invoke("Online · patrimônio: " + settings.AssetPrinterName + " · caixa: " + settings.PrinterName, true);
                    await Task.Delay(3000, ct);
                    continue;
                }

                StatusChanged?.Invoke($"Imprimindo #{result.Job.Id} · {result.Job.Label.EquipmentId}", true);
                try
                {
                    // Printing is run on the WPF application's dispatcher thread, not on the
                    // loop's thread.
                    await System.Windows.Application.Current!.Dispatcher.InvokeAsync(() => PrinterEngine.Print(settings, result.Job));
                    await _portal.ReportAsync(settings, result.Job.Id, true, null, ct);
                    StatusChanged?.Invoke($"Concluído #{result.Job.Id}", true);
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    AgentLog.Write($"Falha ao imprimir o trabalho #{result.Job.Id}.", ex);
                    await _portal.ReportAsync(settings, result.Job.Id, false, ex.Message, ct);
                    StatusChanged?.Invoke("Falha: " + ex.Message, false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // A message equal to the previous one is not logged again, so a portal that stays
                // unreachable produces one entry instead of one every 5 seconds.
                bool newError = !string.Equals(lastError, ex.Message, StringComparison.Ordinal);
                lastError = ex.Message;
                if (newError) AgentLog.Write("Falha na comunicação do agente.", ex);
                StatusChanged?.Invoke("Offline: " + ex.Message, false);
                try { await Task.Delay(5000, ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    public void Dispose() { Stop(); _cts?.Dispose(); }
}
