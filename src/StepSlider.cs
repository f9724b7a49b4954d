using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FSFreeSize;

/// <summary>
/// A slider with one stop per label. The thumb snaps to the stops, and each label is shown under
/// its stop.
/// </summary>
public sealed class StepSlider : UserControl
{
    private readonly Slider _slider = new()
    {
        Minimum = 0,
        Maximum = 0,
        TickFrequency = 1,
        IsSnapToTickEnabled = true,
        IsMoveToPointEnabled = true,
        TickPlacement = TickPlacement.BottomRight
    };
    private readonly Grid _labelPanel = new();
    private IReadOnlyList<string> _labels = [];

    public StepSlider()
    {
        var panel = new StackPanel();
        panel.Children.Add(_slider);
        panel.Children.Add(_labelPanel);
        Content = panel;
        // Snapping makes every value change a change of stop.
        _slider.ValueChanged += (_, _) => SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        _slider.SizeChanged += (_, _) => PlaceLabels();
    }

    public event EventHandler? SelectedIndexChanged;

    public int SelectedIndex => (int)Math.Round(_slider.Value);

    public IReadOnlyList<string> Labels
    {
        get => _labels;
        set
        {
            _labels = value;
            _labelPanel.Children.Clear();
            foreach (string label in value)
            {
                _labelPanel.Children.Add(new TextBlock { Text = label, HorizontalAlignment = HorizontalAlignment.Left });
            }
            _slider.Maximum = Math.Max(0, value.Count - 1);
            PlaceLabels();
        }
    }

    private void PlaceLabels()
    {
        // The thumb's centre runs from half a thumb inside one end of the slider to half a thumb
        // inside the other, so the stops lie evenly on that span.
        double thumbWidth = (_slider.Template?.FindName("PART_Track", _slider) as Track)?.Thumb?.ActualWidth ?? 0;
        double span = Math.Max(0, _slider.ActualWidth - thumbWidth);
        for (int index = 0; index < _labelPanel.Children.Count; index++)
        {
            var label = (TextBlock)_labelPanel.Children[index];
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double stop = thumbWidth / 2 + (_labelPanel.Children.Count > 1 ? span * index / (_labelPanel.Children.Count - 1) : 0);
            // Each label is centred under its stop, but kept inside the control at both ends.
            double left = Math.Max(0, Math.Min(stop - label.DesiredSize.Width / 2, _slider.ActualWidth - label.DesiredSize.Width));
            label.Margin = new Thickness(left, 0, 0, 0);
        }
    }
}
