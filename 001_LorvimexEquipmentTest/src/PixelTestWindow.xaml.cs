/*
 * Runs a timed two-phase screen check: a phase labelled white, then a black phase, counting down
 * once per second. `Completed` becomes true only when both phases run out, while Escape closes the
 * window early and leaves it false.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Lorvimex.EquipmentTest;

public partial class PixelTestWindow : Window
{
    public bool Completed { get; private set; }
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly int _secondsPerPhase;
    private int _remaining;
    private int _phase;

    public PixelTestWindow(int secondsPerPhase)
    {
        InitializeComponent();
        _secondsPerPhase = secondsPerPhase;
        _remaining = secondsPerPhase;
        _timer.Tick += Timer_Tick;
        // The timer starts only after loading, and focus is taken so the window receives Escape.
        Loaded += (_, _) => { Focus(); UpdateLabel(); _timer.Start(); };
        Closed += (_, _) => _timer.Stop();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        _remaining--;
        // With 5 seconds per phase, the label shows 4 down to 1, and the tick that reaches 0 moves
        // on to the next phase.
        if (_remaining > 0) { UpdateLabel(); return; }
        _phase++;
        if (_phase == 1)
        {
            Root.Background = Brushes.Black; _remaining = _secondsPerPhase; UpdateLabel();
            return;
        }
        // The second phase has finished, so the run counts as completed.
        _timer.Stop(); Completed = true; Close();
    }

    private void UpdateLabel() { TimerText.Text = $"{(_phase == 0 ? "TELA BRANCA" : "TELA PRETA")} · {_remaining}s · Esc para cancelar"; }
    private void Window_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { _timer.Stop(); Close(); } }
}
