using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FSFreeSize;

/// <summary>
/// Holds one immutable ring slice. Render shows ToolTipText in the slice's tooltip.
/// </summary>
public sealed class PieSlice
{
    public required string Label { get; init; }
    public required double Percent { get; init; }
    public required long Bytes { get; init; }
    public required Brush Fill { get; init; }
    public bool IsOthers { get; init; }
    public string OthersDescription { get; init; } = "free space, files in the root, smaller folders";
    public string PercentText => $"{Percent:N1} %";
    public string ToolTipText => IsOthers
        ? $"Others ({OthersDescription})\n{DriveSharePie.FormatBytes(Bytes)} · {Percent:N2} %"
        : $"{Label}\n{DriveSharePie.FormatBytes(Bytes)} · {Percent:N2} %";
}

public static class DriveSharePie
{
    /// <summary>
    /// This must not exceed the six SlotBrushes. With at most six visible folders a free slot
    /// always exists, and the First call in BuildSlices throws if none does.
    /// </summary>
    public const int MaxFolders = 6;
    public const int TooltipDelayMilliseconds = 50;

    private static Brush CreateBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        // Freezing makes these shared static brushes read-only and usable from any thread.
        brush.Freeze();
        return brush;
    }

    private static readonly Brush[] SlotBrushes =
    [
        CreateBrush(0x2A, 0x78, 0xD6),
        CreateBrush(0xEB, 0x68, 0x34),
        CreateBrush(0x1B, 0xAF, 0x7A),
        CreateBrush(0xED, 0xA1, 0x00),
        CreateBrush(0xE8, 0x7B, 0xA4),
        CreateBrush(0x00, 0x83, 0x00)
    ];

    private static readonly Brush OthersBrush = CreateBrush(0xC3, 0xC2, 0xB7);
    private static readonly Brush GapBrush = Brushes.White;

    public static IReadOnlyList<PieSlice> BuildSlices(
        IEnumerable<FolderViewModel> folders,
        double minimumVisiblePercent,
        long driveTotalBytes,
        Dictionary<string, int> slotMemory,
        string othersDescription = "free space, files in the root, smaller folders")
    {
        // A non-positive total yields no slices. Render then clears the canvas if it still holds
        // paths.
        if (driveTotalBytes <= 0)
        {
            return [];
        }

        // The 1e-7 tolerance keeps a folder sitting exactly at the threshold from being dropped by
        // floating-point rounding. The largest six remaining folders are kept.
        var visible = folders
            .Where(folder => !string.IsNullOrEmpty(folder.FullPath)
                             && folder.SizeBytes > 0
                             && folder.EffectiveDrivePercent + 0.0000001 >= minimumVisiblePercent)
            .OrderByDescending(folder => folder.SizeBytes)
            .Take(MaxFolders)
            .ToList();

        var slots = new Dictionary<FolderViewModel, int>();
        var usedSlots = new HashSet<int>();

        // We try to keep known folders in their previous place, even if another folder is no longer shown.
        foreach (var folder in visible)
        {
            // Folders are visited largest first. If two visible folders remember the same slot,
            // the larger one keeps it and the other gets a new slot in the next pass.
            if (slotMemory.TryGetValue(folder.FullPath, out int previous) && usedSlots.Add(previous))
            {
                slots[folder] = previous;
            }
        }

        // New folders first go into gaps; only if there is none do we use the lowest free color index.
        foreach (var folder in visible.Where(folder => !slots.ContainsKey(folder)))
        {
            // This picks the lowest unused index. For example, with slots 0 and 2 taken, a new
            // folder gets 1. Memory entries of folders no longer shown are not removed, so several
            // paths can remember the same slot.
            int slot = Enumerable.Range(0, SlotBrushes.Length).First(index => !usedSlots.Contains(index));
            usedSlots.Add(slot);
            slots[folder] = slot;
            slotMemory[folder.FullPath] = slot;
        }

        long allocated = visible.Sum(folder => folder.SizeBytes);
        // For example, on a 500 GB drive with folders of 100 GB and 50 GB, the slices are 20 % and
        // 10 %, and Others is 350 GB at 70 %. If the folder sizes add up to more than the total,
        // the sum becomes the base, the slices add up to 100 % and no Others slice is added.
        long baseBytes = Math.Max(driveTotalBytes, allocated);
        // Ordering by slot, not by size, keeps each colour at a fixed position around the ring.
        var result = visible
            .OrderBy(folder => slots[folder])
            .Select(folder => new PieSlice
            {
                Label = folder.Name,
                Percent = folder.SizeBytes * 100.0 / baseBytes,
                Bytes = folder.SizeBytes,
                Fill = SlotBrushes[slots[folder]]
            })
            .ToList();

        long others = baseBytes - allocated;
        if (others > 0)
        {
            result.Add(new PieSlice
            {
                Label = "Others",
                Percent = others * 100.0 / baseBytes,
                Bytes = others,
                Fill = OthersBrush,
                IsOthers = true,
                OthersDescription = othersDescription
            });
        }

        return result;
    }

    public static string GetSignature(IReadOnlyList<PieSlice> slices)
        => string.Join("|", slices.Select(slice => $"{slice.Label}:{slice.Percent:F2}:{slice.Fill.GetHashCode()}"));

    public static void Render(Canvas canvas, IReadOnlyList<PieSlice> slices, Action<PieSlice?> hoverChanged)
    {
        // When the count is unchanged, the existing paths keep their event handlers and only their
        // data, fill, tooltip and Tag are updated. The handlers read Tag at event time, so they
        // report the current slice.
        var paths = canvas.Children.OfType<Path>().ToList();
        if (paths.Count != slices.Count)
        {
            // Clearing also removes any children that are not paths.
            canvas.Children.Clear();
            paths.Clear();
            foreach (var slice in slices)
            {
                var path = new Path
                {
                    Stroke = GapBrush,
                    StrokeThickness = 2,
                    StrokeLineJoin = PenLineJoin.Round,
                    ToolTip = new ToolTip()
                };
                ToolTipService.SetInitialShowDelay(path, TooltipDelayMilliseconds);
                ToolTipService.SetBetweenShowDelay(path, 0);
                path.MouseEnter += (sender, _) => hoverChanged((sender as Path)?.Tag as PieSlice);
                path.MouseLeave += (_, _) => hoverChanged(null);
                canvas.Children.Add(path);
                paths.Add(path);
            }
        }

        // The canvas needs explicit Width and Height. The ring sits in the top-left square of the
        // smaller side. Subtracting 1 keeps the outer half of the 2-pixel stroke inside that
        // square.
        double size = Math.Min(canvas.Width, canvas.Height);
        var center = new Point(size / 2, size / 2);
        double outer = size / 2 - 1;
        double inner = outer * 0.58;
        // Screen y grows downward, so -90 degrees is the top of the ring and increasing angles run
        // clockwise. Each percent is 3.6 degrees, so 25 % sweeps 90 degrees.
        double angle = -90;

        for (int index = 0; index < slices.Count; index++)
        {
            var slice = slices[index];
            double sweep = slice.Percent * 3.6;
            paths[index].Data = CreateSegment(center, outer, inner, angle, sweep);
            paths[index].Fill = slice.Fill;
            ((ToolTip)paths[index].ToolTip!).Content = slice.ToolTipText;
            paths[index].Tag = slice;
            angle += sweep;
        }
    }

    public static void Highlight(Canvas canvas, PieSlice? slice)
    {
        foreach (var path in canvas.Children.OfType<Path>())
        {
            path.Opacity = slice is null || ReferenceEquals(path.Tag, slice) ? 1 : 0.35;
        }
    }

    private static System.Windows.Media.Geometry CreateSegment(
        Point center,
        double outerRadius,
        double innerRadius,
        double startAngle,
        double sweep)
    {
        // A near-full sweep cannot be drawn as an arc because its start and end points coincide.
        // Instead, two even-odd ellipses form the ring.
        if (sweep >= 359.99)
        {
            var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
            group.Children.Add(new EllipseGeometry(center, outerRadius, outerRadius));
            group.Children.Add(new EllipseGeometry(center, innerRadius, innerRadius));
            return group;
        }

        double endAngle = startAngle + sweep;
        // Without the large-arc flag, ArcSegment takes the shorter of the two possible arcs, which
        // is wrong for sweeps over 180 degrees.
        bool largeArc = sweep > 180;
        // The figure runs along the outer arc clockwise, goes in to the inner radius, runs back
        // along the inner arc counterclockwise, and IsClosed draws the final line to the start.
        var figure = new PathFigure { StartPoint = PointAt(center, outerRadius, startAngle), IsClosed = true };
        figure.Segments.Add(new ArcSegment(PointAt(center, outerRadius, endAngle), new Size(outerRadius, outerRadius), 0, largeArc, SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(PointAt(center, innerRadius, endAngle), true));
        figure.Segments.Add(new ArcSegment(PointAt(center, innerRadius, startAngle), new Size(innerRadius, innerRadius), 0, largeArc, SweepDirection.Counterclockwise, true));
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    private static Point PointAt(Point center, double radius, double angleDegrees)
    {
        double radians = angleDegrees * Math.PI / 180;
        return new Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
    }

    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        int index = 0;
        // The value is divided by 1024 until it drops below 1024 or reaches PB. For example, 1536
        // becomes "1.5 KB". Negative values stay in bytes.
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return $"{value:N1} {units[index]}";
    }
}
