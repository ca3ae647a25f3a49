using System.Runtime.CompilerServices;

namespace PrinterPier.UI;

/// <summary>The newer WinForms members the window uses, for net48 (and so Mono), without touching their callers.</summary>
internal static class NetFx
{
    private static readonly ConditionalWeakTable<TextBox, Label> Cues = new();

    extension(TextBox box)
    {
        /// <summary>
        /// Grey text over the empty box while it does not have the focus; a click on it goes to the box.
        /// </summary>
        public string PlaceholderText
        {
            get => Cues.TryGetValue(box, out var cue) ? cue.Text : "";
            set
            {
                var cue = Cues.GetValue(box, b =>
                {
                    var l = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, BackColor = SystemColors.Window, Location = new Point(1, 1), Cursor = Cursors.IBeam };
                    l.Click += (_, _) => b.Focus();
                    EventHandler show = (_, _) => l.Visible = l.Text.Length > 0 && b.Text.Length == 0 && !b.Focused;
                    b.TextChanged += show;
                    b.GotFocus += show;
                    b.LostFocus += show;
                    b.Controls.Add(l);
                    return l;
                });
                cue.Text = value;
                cue.Visible = value.Length > 0 && box.Text.Length == 0 && !box.Focused;
            }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>
        /// The net48 folder dialog has no title of its own; it always shows the description at its top.
        /// </summary>
        public bool UseDescriptionForTitle { set { } }
    }

    extension(StringSplitOptions)
    {
        /// <summary>
        /// net48's Split cannot trim: "options | TrimEntries" makes a <see cref="TrimmedSplit"/>, which takes the Split below.
        /// </summary>
        public static TrimEntriesOption TrimEntries => default;
    }

    extension(string text)
    {
        public string[] Split(char[] separators, TrimmedSplit options)
        {
            var parts = text.Split(separators).Select(p => p.Trim());
            return (options.Options.HasFlag(StringSplitOptions.RemoveEmptyEntries) ? parts.Where(p => p.Length > 0) : parts).ToArray();
        }
    }
}

internal readonly struct TrimEntriesOption
{
    public static TrimmedSplit operator |(StringSplitOptions options, TrimEntriesOption _) => new(options);
}

internal readonly record struct TrimmedSplit(StringSplitOptions Options);

/// <summary>What the .NET WinForms template generates: visual styles and GDI (TextRenderer) text.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
