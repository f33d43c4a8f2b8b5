/*
 * Shows the ten newest export jobs as rows inside a rounded, themed border, and keeps one row per
 * job id across refreshes. Refresh takes the whole job list, creates rows for ids it hasn't seen,
 * updates every listed row, and drops rows whose jobs fell out of the ten. Each _jobs entry's
 * Panel is also a child of _rows, and every add, remove and clear changes both together.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Theme;
using Dalrenor.Media.Export;

namespace Dalrenor.App.Controls;

public sealed class ExportQueueView : UserControl
{
    private readonly StackPanel _rows = new() { Spacing = 10 };
    private readonly TextBlock _empty = new()
    {
        Text = "No exports yet",
        Foreground = AppTheme.Text.TertiaryBrush,
    };
    private readonly Dictionary<string, JobRow> _jobs = new();

    public ExportQueueView()
    {
        Content = new Border
        {
            Background = AppTheme.Background.RaisedBrush,
            CornerRadius = new CornerRadius(6),
            Padding = AppTheme.Padding.Lg,
            Child = _rows,
        };
    }

    public void Refresh(IEnumerable<ExportJob> jobs)
    {
        // Sorting newest first and then taking ten keeps the ten most recent jobs, and ToArray
        // makes the input be enumerated only once.
        var current = jobs.OrderByDescending(job => job.CreatedAt).Take(10).ToArray();
        // With no jobs, existing rows and _jobs entries are removed and only the placeholder is
        // shown, and the Contains check keeps the placeholder from being added twice.
        if (current.Length == 0)
        {
            _rows.Children.Clear();
            _jobs.Clear();
            if (!_rows.Children.Contains(_empty)) _rows.Children.Add(_empty);
            return;
        }
        // The placeholder is taken out before rows are inserted so it never sits among them.
        _rows.Children.Remove(_empty);
        foreach (var job in Enumerable.Reverse(current))
        {
            // If the same id appears twice, the second sighting finds the row made earlier in this
            // loop. Its later Update, for the newer job, is the one that stays.
            if (!_jobs.TryGetValue(job.Id, out var row))
            {
                row = new JobRow(job.OutputPath);
                _jobs.Add(job.Id, row);
                // Insert at index 0 puts each new job above the existing rows. Jobs are walked
                // oldest first, so in one call a batch of new jobs ends up newest on top.
                _rows.Children.Insert(0, row.Panel);
            }
            row.Update(job);
        }
        // The keys are copied with ToArray because _jobs is changed inside the loop. Example: the
        // rows are A, B and C and the current jobs are B, C and D, so only A is removed.
        foreach (var id in _jobs.Keys.Except(current.Select(job => job.Id)).ToArray())
        {
            _rows.Children.Remove(_jobs[id].Panel);
            _jobs.Remove(id);
        }
    }

    /// <summary>
    /// The path is set once when the row is built, so a later change to the same job's OutputPath
    /// is not shown.
    /// </summary>
    private sealed class JobRow
    {
        private readonly TextBlock _state, _audio, _error;
        private readonly ProgressBar _progress;

        public StackPanel Panel { get; } = new() { Spacing = 6 };

        public JobRow(string path)
        {
            _state = new TextBlock { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
            _audio = new TextBlock
            {
                Foreground = AppTheme.Text.SecondaryBrush,
                FontSize = 12,
            };
            _progress = new ProgressBar { Minimum = 0, Maximum = 100 };
            _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = AppTheme.Status.ErrorBrush };
            Panel.Children.Add(_state);
            var name = new TextBlock { Text = Path.GetFileName(path), TextTrimming = TextTrimming.CharacterEllipsis, Foreground = AppTheme.Text.SecondaryBrush, FontSize = 12 };
            ToolTipService.SetToolTip(name, path);
            Panel.Children.Add(name);
            Panel.Children.Add(_audio);
            Panel.Children.Add(_progress);
            Panel.Children.Add(_error);
        }

        public void Update(ExportJob job)
        {
            // Any state not listed reads "Export failed". Math.Round rounds halves to even, so a
            // Progress of 0.125 shows 12%.
            _state.Text = job.State switch
            {
                ExportJobState.Waiting => "Queued",
                ExportJobState.Rendering => $"Rendering · {Math.Round(job.Progress * 100):0}%",
                ExportJobState.Completed => "Export complete",
                ExportJobState.Cancelled => "Export cancelled",
                _ => "Export failed",
            };
            // Loudness is shown only for completed jobs. A null LUFS reads "Below loudness gate"
            // and a null peak reads "Silent".
            var measurement = job.State == ExportJobState.Completed ? job.AudioMeasurement : null;
            _audio.Visibility = measurement is null ? Visibility.Collapsed : Visibility.Visible;
            if (measurement is not null)
            {
                var lufs = measurement.IntegratedLufs is { } value
                    ? $"{value:F1} LUFS"
                    : "Below loudness gate";
                var peak = measurement.TruePeakDbtp is { } maximum
                    ? $"{maximum:F1} dBTP"
                    : "Silent";
                _audio.Text = $"{lufs} · {peak}";
            }
            // Progress is a 0–1 fraction scaled to the bar's 0–100 range. The bar is shown only
            // while IsPending() returns true.
            _progress.Value = job.Progress * 100;
            _progress.IsIndeterminate = job.State == ExportJobState.Waiting;
            _progress.Visibility = job.State.IsPending() ? Visibility.Visible : Visibility.Collapsed;
            // A null Error becomes empty text, and an error made only of whitespace is hidden.
            _error.Text = job.Error ?? "";
            _error.Visibility = string.IsNullOrWhiteSpace(job.Error) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
