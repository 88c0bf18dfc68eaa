/*
 * Draws a measured folder tree as a two-level treemap and turns pointer input on it into events.
 * OnRender sizes the root's children, plus one slice for the root's loose files, into squarified
 * rectangles, then nests each large enough child's own children inside it. Every drawn cell is
 * recorded in _blocks in drawing order, and the mouse handlers hit-test that list. Hover, tooltip,
 * drill-in and open requests therefore always reflect the most recent render, and _hover carries
 * the highlight from one render to the next.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using FastFolder.Core;

namespace FastFolder.UI;

/// <summary>
/// Treemap of a measured folder tree. First level shows immediate children
/// (double-click to drill in); second level shows the largest grandchildren
/// inside each block, so big leaf directories are still discoverable.
/// Layout uses the squarified algorithm.
/// </summary>
public sealed class TreemapControl : FrameworkElement
{
    /// <summary>
    /// Gap kept around the whole map and around each block's nested area.
    /// </summary>
    private const double Pad = 3;
    /// <summary>
    /// Height reserved for a parent block's label above its nested cells; DrawLabel also uses it as
    /// slack when deciding whether the size fits.
    /// </summary>
    private const double HeaderHeight = 18;
    /// <summary>
    /// Picked by rank after sorting, as Colours[i % 14], so the fifteenth largest child reuses the
    /// first colour.
    /// </summary>
    private static readonly Color[] Colours =
    {
        Hex("#4C9AFF"), Hex("#3FD68C"), Hex("#FFA94D"), Hex("#FF6B6B"), Hex("#B197FC"),
        Hex("#63E6E2"), Hex("#FFD43B"), Hex("#F783AC"), Hex("#74C0FC"), Hex("#8CE99A"),
        Hex("#FFC078"), Hex("#E599F7"), Hex("#A9E34B"), Hex("#66D9E8"),
    };

    private FolderNode? _root;
    private Block? _hover;
    /// <summary>
    /// Rebuilt on every render, parents before their nested cells, so HitTest can let the last
    /// match win.
    /// </summary>
    private readonly List<Block> _blocks = new();

    public event Action<FolderNode>? NodeActivated;
    public event Action<string>? OpenRequested;

    public FolderNode? Root
    {
        get => _root;
        // The old hover belongs to the previous tree's blocks, so it is dropped before the
        // re-render.
        set { _root = value; _hover = null; InvalidateVisual(); }
    }

    public TreemapControl()
    {
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        MouseMove += OnMouseMove;
        MouseLeave += (_, _) => { _hover = null; ToolTip = null; InvalidateVisual(); };
        MouseLeftButtonDown += OnLeftButtonDown;
        MouseRightButtonUp += OnRightButtonUp;
    }

    /// <summary>
    /// Node is null for a loose-files slice, whose Path is the folder's own path; IsFiles tells
    /// that slice apart from a folder block with the same path.
    /// </summary>
    private sealed record Block(Rect Rect, string Name, long Size, string Path, FolderNode? Node, bool IsFiles);

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;

        var panel = FindBrush("PanelBrush", Brushes.Black);
        dc.DrawRectangle(panel, null, new Rect(0, 0, w, h));
        // Cleared before the placeholder returns so that clicks on an empty map hit nothing.
        _blocks.Clear();

        if (_root is null || w < 20 || h < 20)
        {
            DrawCentred(dc, "Measure a folder to see its treemap.", w, h, FindBrush("MutedBrush", Brushes.Gray), 13);
            return;
        }

        // Children sorted by size; loose files in this folder form their own slice.
        var items = new List<(string Name, long Size, string Path, FolderNode? Node, bool IsFiles)>();
        // Zero-size children get no block at all.
        foreach (var child in _root.Children.Where(c => c.TotalSize > 0))
        {
            items.Add((child.Name, child.TotalSize, child.FullPath, child, false));
        }
        if (_root.OwnSize > 0)
        {
            items.Add(($"{Format.Count(_root.OwnFiles)} files here", _root.OwnSize, _root.FullPath, null, true));
        }
        if (items.Count == 0)
        {
            DrawCentred(dc, "Nothing measured under this folder.", w, h, FindBrush("MutedBrush", Brushes.Gray), 13);
            return;
        }

        // Largest first, which Squarify's row-building relies on and which also fixes each child's
        // colour.
        items.Sort((a, b) => b.Size.CompareTo(a.Size));

        var bounds = new Rect(Pad, Pad, Math.Max(0, w - Pad * 2), Math.Max(0, h - Pad * 2));
        var rects = Squarify(items.Select(i => (double)i.Size).ToList(), bounds);

        var labelBrush = new SolidColorBrush(Color.FromRgb(11, 18, 32));
        labelBrush.Freeze();

        for (var i = 0; i < items.Count; i++)
        {
            var rect = rects[i];
            // Cells under one pixel are neither drawn nor recorded, so they cannot be hovered or
            // clicked.
            if (rect.Width < 1 || rect.Height < 1)
            {
                continue;
            }
            var (name, size, path, node, isFiles) = items[i];
            var colour = Colours[i % Colours.Length];
            var block = new Block(rect, name, size, path, node, isFiles);
            _blocks.Add(block);

            // Matching by path and IsFiles keeps the highlight across renders; IsFiles stops a
            // folder lighting up when only its files slice is hovered.
            var hovered = ReferenceEquals(_hover?.Path, path) && _hover?.IsFiles == isFiles;
            DrawBlock(dc, rect, colour, hovered);

            // Nesting needs children and more than 90×60 pixels; otherwise the block gets a plain
            // label, and only above 54×26.
            if (node is null || node.Children.Length == 0 || rect.Width <= 90 || rect.Height <= 60)
            {
                if (rect.Width > 54 && rect.Height > 26)
                {
                    DrawLabel(dc, rect, name, Format.Bytes(size), labelBrush, header: false);
                }
                continue;
            }

            DrawLabel(dc, rect, name, Format.Bytes(size), labelBrush, header: true);

            // Second level: squarify the grandchildren into the block below the header.
            var inner = new Rect(rect.X + Pad, rect.Y + HeaderHeight + Pad, Math.Max(0, rect.Width - Pad * 2), Math.Max(0, rect.Height - HeaderHeight - Pad * 2));
            // The first 40 non-empty children, in the order Children holds them, are laid out
            // without re-sorting.
            var grand = node.Children.Where(c => c.TotalSize > 0).Take(40).ToList();
            if (node.OwnSize > 0)
            {
                // A synthetic childless node stands for the loose files; it is recognised below by
                // its name and by sharing the parent's path.
                grand.Add(new FolderNode { Name = "files here", FullPath = node.FullPath, TotalSize = node.OwnSize, OwnFiles = node.OwnFiles });
            }
            if (grand.Count == 0 || inner.Width <= 8 || inner.Height <= 8)
            {
                continue;
            }

            var gRects = Squarify(grand.Select(g => (double)g.TotalSize).ToList(), inner);
            for (var gi = 0; gi < grand.Count; gi++)
            {
                var gr = gRects[gi];
                if (gr.Width < 2 || gr.Height < 2)
                {
                    continue;
                }
                // Lightens by 0.28, 0.33 or 0.38 in turn, so neighbouring nested cells differ in
                // shade.
                var gColour = Blend(colour, Colors.White, 0.28 + 0.05 * (gi % 3));
                var isFilesSlice = grand[gi].Children.Length == 0 && grand[gi].FullPath == node.FullPath && grand[gi].Name == "files here";
                var gBlock = new Block(gr, grand[gi].Name, grand[gi].TotalSize, grand[gi].FullPath,
                    isFilesSlice ? null : grand[gi], isFilesSlice);
                _blocks.Add(gBlock);

                // _hover comes from the previous render's list, so reference equality alone fails
                // after a redraw; the path and name check keeps the highlight.
                var gHover = ReferenceEquals(_hover, gBlock) || (_hover is not null && _hover.Path == gBlock.Path && _hover.Name == gBlock.Name);
                DrawBlock(dc, gr, gColour, gHover);

                if (gr.Width > 54 && gr.Height > 26)
                {
                    DrawLabel(dc, gr, grand[gi].Name, Format.Bytes(grand[gi].TotalSize), labelBrush, header: false);
                }
            }
        }
    }

    private static void DrawBlock(DrawingContext dc, Rect r, Color colour, bool hovered)
    {
        var fill = new SolidColorBrush(hovered ? Blend(colour, Colors.White, 0.18) : colour);
        fill.Freeze();
        var border = new Pen(new SolidColorBrush(Blend(colour, Colors.Black, 0.35)), 1);
        border.Freeze();
        // The half-pixel offset and one-pixel shrink put the border on whole pixels inside the
        // cell.
        dc.DrawRectangle(fill, border, new Rect(r.X + 0.5, r.Y + 0.5, Math.Max(0, r.Width - 1), Math.Max(0, r.Height - 1)));
    }

    private void DrawLabel(DrawingContext dc, Rect r, string name, string size, Brush ink, bool header)
    {
        // Keeps a 10-pixel margin; when less than 20 pixels remain, no label is drawn.
        var maxWidth = r.Width - 10;
        if (maxWidth < 20)
        {
            return;
        }
        var y = r.Y + 3;
        var sizeText = Text(size, 11, FontWeights.Normal, ink, maxWidth);

        dc.PushClip(new RectangleGeometry(r));
        if (header)
        {
            // The name gets the width left after the size and an 8-pixel gap, but never less than
            // 20.
            var nameText = Text(name, 12, FontWeights.SemiBold, ink, Math.Max(20, maxWidth - sizeText.Width - 8));
            dc.DrawText(nameText, new Point(r.X + 5, y));
            // Example: with a 60-wide name and a 40-wide size, the size shows only if the block is
            // at least 118 wide.
            if (nameText.Width + sizeText.Width + HeaderHeight <= r.Width)
            {
                dc.DrawText(sizeText, new Point(r.Right - sizeText.Width - 6, y + 1));
            }
        }
        else
        {
            var nameText = Text(name, 12, FontWeights.SemiBold, ink, maxWidth);
            dc.DrawText(nameText, new Point(r.X + 5, y));
            // The size goes on a second line, 16 below the name, only in cells taller than 42.
            if (r.Height > 42)
            {
                dc.DrawText(sizeText, new Point(r.X + 5, y + 16));
            }
        }
        dc.Pop();
    }

    private FormattedText Text(string s, double size, FontWeight weight, Brush brush, double maxWidth) =>
        new(s, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        { MaxTextWidth = Math.Max(1, maxWidth), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };

    private void DrawCentred(DrawingContext dc, string s, double w, double h, Brush brush, double size)
    {
        var t = Text(s, size, FontWeights.Normal, brush, Math.Max(1, w - 20));
        dc.DrawText(t, new Point((w - t.Width) / 2, (h - t.Height) / 2));
    }

    private Brush FindBrush(string key, Brush fallback) =>
        TryFindResource(key) as Brush ?? fallback;

    private static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Per-channel linear mix, truncated to byte: red 76 moved 0.28 toward 255 gives 76 + 179 ×
    /// 0.28 = 126.12, stored as 126.
    /// </summary>
    private static Color Blend(Color a, Color b, double t) =>
        Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    // Squarified treemap layout (Bruls/Huijsen/van Wijk).

    public static List<Rect> Squarify(List<double> values, Rect bounds)
    {
        // Prefilled with empty rectangles so that result i always belongs to values[i], even when
        // the method returns early.
        var results = new List<Rect>(new Rect[values.Count]);
        var total = values.Sum();
        if (total <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return results;
        }

        // Scale values to pixel areas.
        var scale = bounds.Width * bounds.Height / total;
        // Example: a 100×50 area and a total of 10 give a scale of 500, so a value of 4 gets 2000
        // square pixels.
        var areas = values.Select(v => v * scale).ToList();

        var remaining = bounds;
        var row = new List<int>();
        double rowSum = 0;

        for (var i = 0; i < areas.Count; i++)
        {
            // Rows are laid along the shorter side of what remains.
            var side = Math.Min(remaining.Width, remaining.Height);
            // An item joins the current row while that does not worsen the row's worst aspect
            // ratio; otherwise the row is fixed and a new one starts with it.
            if (row.Count == 0 || Worst(row, rowSum + areas[i], areas, side, areas[i]) <= Worst(row, rowSum, areas, side, null))
            {
                row.Add(i);
                rowSum += areas[i];
            }
            else
            {
                LayoutRow(row, rowSum, areas, ref remaining, results);
                row = new List<int> { i };
                rowSum = areas[i];
            }
        }
        if (row.Count > 0)
        {
            LayoutRow(row, rowSum, areas, ref remaining, results);
        }
        return results;
    }

    /// <summary>
    /// Returns the worst aspect ratio of the row's cells, plus an optional extra cell, when a total
    /// of sum is laid along side. Example: side 10 and one area of 50 give max(100·50/2500,
    /// 2500/(100·50)) = 2, a 10×5 cell.
    /// </summary>
    private static double Worst(List<int> row, double sum, List<double> areas, double side, double? extra)
    {
        if (sum <= 0 || side <= 0)
        {
            return double.MaxValue;
        }
        double max = extra ?? double.MinValue, min = extra ?? double.MaxValue;
        foreach (var i in row)
        {
            max = Math.Max(max, areas[i]);
            min = Math.Min(min, areas[i]);
        }
        if (row.Count == 0 && extra is null)
        {
            return double.MaxValue;
        }
        var s2 = sum * sum;
        var w2 = side * side;
        return Math.Max(w2 * max / s2, s2 / (w2 * min));
    }

    private static void LayoutRow(List<int> row, double rowSum, List<double> areas, ref Rect remaining, List<Rect> result)
    {
        if (rowSum <= 0)
        {
            return;
        }
        // A wide space gets a column at its left edge. Example: 100×50 remaining and a row sum of
        // 2000 give a 40-wide column and leave 60×50.
        if (remaining.Width >= remaining.Height)
        {
            // Lay the row vertically along the left edge.
            var colWidth = Math.Min(remaining.Width, rowSum / remaining.Height);
            double y = remaining.Y;
            foreach (var i in row)
            {
                var cellH = areas[i] / colWidth;
                result[i] = new Rect(remaining.X, y, colWidth, cellH);
                y += cellH;
            }
            remaining = new Rect(remaining.X + colWidth, remaining.Y, Math.Max(0, remaining.Width - colWidth), remaining.Height);
        }
        else
        {
            // A tall space gets a strip across its top, with the height taken from the width the
            // same way.
            var rowHeight = Math.Min(remaining.Height, rowSum / remaining.Width);
            double x = remaining.X;
            foreach (var i in row)
            {
                var cellW = areas[i] / rowHeight;
                result[i] = new Rect(x, remaining.Y, cellW, rowHeight);
                x += cellW;
            }
            remaining = new Rect(remaining.X, remaining.Y + rowHeight, remaining.Width, Math.Max(0, remaining.Height - rowHeight));
        }
    }

    private Block? HitTest(Point p)
    {
        // Second-level (smaller) blocks are added last, so the last match wins.
        Block? best = null;
        foreach (var block in _blocks)
        {
            if (block.Rect.Contains(p))
            {
                best = block;
            }
        }
        return best;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var block = HitTest(e.GetPosition(this));
        // The same block under the pointer needs no tooltip change or redraw.
        if (ReferenceEquals(block, _hover))
        {
            return;
        }
        _hover = block;
        ToolTip = block is null ? null : $"{block.Name}\n{Format.Bytes(block.Size)}\n{block.Path}";
        InvalidateVisual();
    }

    private void OnLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2)
        {
            return;
        }
        var node = HitTest(e.GetPosition(this))?.Node;
        // Files slices have no Node, and links are not drilled into.
        if (node is not null && !node.IsReparse)
        {
            NodeActivated?.Invoke(node);
        }
    }

    private void OnRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var block = HitTest(e.GetPosition(this));
        if (block is not null)
        {
            // For a files slice this is the folder that holds the files.
            OpenRequested?.Invoke(block.Path);
        }
    }
}
