using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Stash.Core;

namespace Stash.Ui;

/// <summary>
/// A history row has Item set. A transform row has only Label. Number 0 means no chip.
/// </summary>
public sealed class RowModel
{
    public Item? Item;
    public int Number;
    public string? Label;             // set for a transform row
}

/// <summary>
/// One row of the history list, kept deliberately quiet: the text is the point, so
/// everything around it recedes. The number sits in a small chip, the source app is
/// a low contrast glyph, and the time it was copied is a small label with the exact
/// moment in its tooltip.
///
/// Being a DataTemplate, this is built once per possible item rather than created by
/// the virtualising panel as you scroll, so nothing here may hold a resource that
/// failed, or it would fail once per scroll for the rest of the session.
/// </summary>
public sealed class RowView : Grid
{
    public static DataTemplate Template() =>
        new() { VisualTree = new FrameworkElementFactory(typeof(RowView)) };


    /// <summary>Set by App. The row only asks it which app a given item came from.</summary>
    public static Func<long, SourceApp?> AppOf = _ => null;


    public RowView()
    {
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition());
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Rebuilt in full on every DataContext change. Build clears first, so nothing from earlier
        // data survives.
        DataContextChanged += (_, _) => Build();
    }


    private void Place(UIElement el, int column)
    {
        Grid.SetColumn(el, column);
        Children.Add(el);
    }


    private void Build()
    {
        Children.Clear();
        // Any other DataContext, or none, leaves the row empty.
        if (DataContext is not RowModel row) return;

        // Column 0 is Auto, so a row without a number takes no space there.
        if (row.Number > 0)
        {
            Place(new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(5),
                Background = Kit.Panel2, Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = row.Number.ToString(), FontSize = 11,
                    FontWeight = FontWeights.SemiBold, Foreground = Kit.Dim,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            }, 0);
        }

        var item = row.Item;
        // No item means a transform row, which shows only its label.
        if (item == null)
        {
            Place(Kit.T(row.Label ?? "", 13, null).Let(t =>
            {
                t.VerticalAlignment = VerticalAlignment.Center;
                t.Margin = new Thickness(0, 3, 0, 3);
                return t;
            }), 1);
            return;
        }

        /// An item's own name (given by copying from Excel) sits above whatever the
        /// item is, small, so a row with a name is readable when nothing else in it is.
        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (item.Title != "")
            body.Children.Add(Kit.T(item.Title, 12.5, Kit.Accent, bold: true));
        body.Children.Add(Body(item));

        Place(body, 1);

        var end = new StackPanel
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };

        if (item.Pinned) end.Children.Add(Kit.Glyph("\uE718", 11, Kit.Accent).Let(t =>
        {
            t.Margin = new Thickness(0, 0, 7, 0);
            t.ToolTip = "Pinned: stays at the top and never expires";
            return t;
        }));

        /// Copied with formatting (from Word, a browser or an email): the row's one cue
        /// that Enter can paste it formatted and Shift+Enter can paste it plain.
        if (item.HasHtml || item.HasRtf) end.Children.Add(Kit.T("Aa", 10.5, Kit.Faint, bold: true).Let(t =>
        {
            t.Margin = new Thickness(0, 0, 7, 0);
            t.VerticalAlignment = VerticalAlignment.Center;
            t.ToolTip = "Copied with formatting. Enter pastes it formatted, Shift+Enter as plain text.";
            return t;
        }));

        end.Children.Add(Kit.T(Fmt.Ago(item.Ts), 11, Kit.Faint).Let(t =>
        {
            t.VerticalAlignment = VerticalAlignment.Center;
            t.ToolTip = Fmt.When(item.Ts);
            return t;
        }));

        // No glyph is added when AppIcon returns null. AppOf returns null until App sets it.
        if (Kit.AppIcon(AppOf(item.AppId), 16) is { } glyph)
        {
            glyph.Margin = new Thickness(8, 0, 0, 0);
            end.Children.Add(glyph);
        }

        Place(end, 2);
    }


    private static UIElement Body(Item item)
    {
        switch (item.Kind)
        {
            case Kind.Image:
                var picture = new StackPanel { Orientation = Orientation.Horizontal };

                if (Kit.Thumb(item.Image) is { } preview)
                {
                    var img = new Image
                    {
                        Source = preview, MaxHeight = 56, MaxWidth = 150,
                        Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left,
                    };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    picture.Children.Add(new Border
                    {
                        BorderBrush = Kit.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                        Margin = new Thickness(0, 0, 10, 0),
                        Child = img,
                    });
                }

                picture.Children.Add(Kit.T($"Picture  ·  {item.W} × {item.H}  ·  {Fmt.Size(item.Size)}", 12, Kit.Dim)
                    .Let(t => { t.VerticalAlignment = VerticalAlignment.Center; return t; }));
                return picture;

            case Kind.Files:
                // The preview holds one path per line. Empty lines are dropped, so paths.Length
                // can be 0.
                var paths = item.Preview.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                var icon = Kit.Glyph(paths.Length == 1 ? "\uE7C3" : "\uE8B7", 14, Kit.Dim)
                    .Let(t => { t.Margin = new Thickness(0, 1, 8, 0); t.VerticalAlignment = VerticalAlignment.Top; return t; });

                string names = string.Join(", ", paths.Take(4).Select(p =>
                {
                    // Trimming the final backslash makes "C:\Data\" show as "Data". A drive root
                    // gives an empty name, so the whole path is shown.
                    string n = Path.GetFileName(p.TrimEnd('\\'));
                    return n.Length > 0 ? n : p;
                }));
                // With 6 paths this shows four names and "and 2 more".
                if (paths.Length > 4) names += $" and {paths.Length - 4} more";

                // Only the first path's folder is shown. GetDirectoryName gives null for a root,
                // hence the fallback.
                string folder = paths.Length > 0 ? Path.GetDirectoryName(paths[0]) ?? "" : "";

                var files = Kit.Stack(1, Kit.T(names, 13, null), Kit.T(folder, 11.5, Kit.Faint));
                var line = new DockPanel();
                DockPanel.SetDock(icon, Dock.Left);
                line.Children.Add(icon);
                line.Children.Add(files);
                return line;

            default:
                string text = FirstLines(item.Preview, 3);

                /// A copied colour gets its own paint, because in a clipboard tool a shape
                /// you can see is far easier to pick out than another row of hex digits.
                if (item.Sub == Sub.Colour && Classify.Colour(item.Preview) is { } colour)
                    return Kit.Row(9, new Border
                        {
                            Width = 18, Height = 18, CornerRadius = new CornerRadius(4),
                            Background = Kit.B(colour), BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
                            Margin = new Thickness(0, 0, 9, 0),
                        },
                        Kit.T(text, 13, null));

                // MaxHeight 54 is three lines at a fixed LineHeight of 18, matching the three
                // lines FirstLines returns.
                var lines = new TextBlock
                {
                    Text = text, FontSize = 13,
                    Foreground = item.Sub == Sub.Link ? Kit.Accent : Kit.Fg,
                    TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxHeight = 54, LineHeight = 18, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                };

                if (item.Sub == Sub.Code)
                {
                    lines.FontFamily = Kit.Mono;
                    lines.FontSize = 12.5;
                }

                return lines;
        }
    }


    /// <summary>
    /// The opening lines of a text item: trimmed, blank lines dropped, and a long line
    /// cut, so a row holds a glance rather than a wall of JSON. Ordinary prose is left
    /// as it is and simply wraps.
    /// </summary>
    public static string FirstLines(string text, int lines)
    {
        var shown = new List<string>();

        foreach (string raw in text.Split('\n'))
        {
            // Trimming '\r' makes "\r\n" text split the same as "\n".
            string line = raw.Trim('\r', ' ', '\t');
            if (line.Length == 0) continue;

            // A line over 220 characters keeps its first 220 plus an ellipsis.
            shown.Add(line.Length > 220 ? line[..220] + "…" : line.Replace('\t', ' '));
            // Counts only non-blank lines. With lines at 0 the check never matches and every
            // non-blank line is kept.
            if (shown.Count == lines) break;
        }

        return string.Join("\n", shown);
    }
}
