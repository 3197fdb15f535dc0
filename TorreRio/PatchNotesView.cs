/*
 * Turns a markdown string into WPF elements inside a panel, but only understands lines that start
 * with "## ", "### ", "#### " and "- ", plus other non-empty text. Render clears the host, walks
 * the lines and picks a style for each one. Text builds each styled TextBlock, taking its font and
 * brush from Application.Current.Resources by key, so those resources must be loaded first. Bullet
 * wraps a gold dot and a TextBlock in a row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorreRio;

/// <summary>
/// The patch notes, rendered natively in the themed parchment (the launcher doesn't
/// render markdown): large serif headings for versions, uppercase bold section headings,
/// and bulleted items with gold dots.
/// </summary>
public static class PatchNotesView
{
    /// <summary>
    /// Only the first three "## " sections render, since the fourth heading ends the loop.
    /// </summary>
    private const int MaxVersions = 3;

    public static void Render(Panel host, string markdown)
    {
        // Clearing first lets repeated calls replace the earlier render instead of appending to
        // it.
        host.Children.Clear();
        if (string.IsNullOrWhiteSpace(markdown))
        {
            host.Children.Add(Text("No patch notes for this channel yet.", 13, "TextMuted"));
            return;
        }

        int versions = 0;
        foreach (string line in markdown.Replace("\r", "").Split('\n'))
        {
            string l = line.TrimEnd();
            // Lines before the first "## " are skipped, because versions is still 0 for them.
            if (l.StartsWith("## "))
            {
                if (++versions > MaxVersions) break;
                var h = Text(l[3..], 22, "GoldBright", serif: true);
                // The first heading gets a top margin of 4, and each later one gets 26 to set the
                // versions apart.
                h.Margin = new Thickness(0, versions == 1 ? 4 : 26, 0, 4);
                host.Children.Add(h);
            }
            else if (versions == 0) continue;
            else if (l.StartsWith("#### "))
                host.Children.Add(Text(l[5..], 13, "TextMuted", bold: true, top: 8));
            else if (l.StartsWith("### "))
                host.Children.Add(Text(l[4..].ToUpperInvariant(), 12, "Gold", bold: true, top: 14));
            else if (l.StartsWith("- "))
                host.Children.Add(Bullet(l[2..]));
            else if (l.Length > 0)
                host.Children.Add(Text(l, 13, "Text", top: 4));
        }
    }

    private static UIElement Bullet(string text)
    {
        var row = new Grid { Margin = new Thickness(0, 5, 0, 0) };
        // The dot sits in a fixed 14-unit column, and the text wraps in the star column beside it.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(Text("•", 13, "Gold"));
        var t = Text(text, 13, "Text");
        Grid.SetColumn(t, 1);
        row.Children.Add(t);
        return row;
    }

    /// <summary>
    /// Only "**" markers are stripped. LineHeight scales with size, so size 13 gives 18.2.
    /// </summary>
    private static TextBlock Text(string text, double size, string brush, bool bold = false, bool serif = false, double top = 0) => new()
    {
        Text = text.Replace("**", ""), FontSize = size,
        FontFamily = (FontFamily)Application.Current.Resources[serif ? "Aldine" : "Ui"],
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        Foreground = (Brush)Application.Current.Resources[brush],
        TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.4,
        Margin = new Thickness(0, top, 0, 0),
    };
}
