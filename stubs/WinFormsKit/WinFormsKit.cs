// A stand-in for SOLMEVIO.Tools.WinFormsKit, written for this project because no package registry
// serves that kit. It holds only the members BucketWatch calls, doing their work.
namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>Sizes and places a form on one screen.</summary>
public static class ScreenFit
{
    /// <summary>The screen under the mouse pointer.</summary>
    public static readonly Func<Screen> CursorTarget = () => Screen.FromPoint(Cursor.Position);

    /// <summary>The preferred size, shrunk to the target screen's working area but never below the
    /// minimum, centred on that screen.</summary>
    public static void Init(Form form, Size preferred, Size minimum, Func<Screen> target)
    {
        var area = target().WorkingArea;
        form.MinimumSize = minimum;
        form.Size = new(Math.Max(minimum.Width, Math.Min(preferred.Width, area.Width)),
            Math.Max(minimum.Height, Math.Min(preferred.Height, area.Height)));
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new(area.Left + (area.Width - form.Width) / 2, area.Top + (area.Height - form.Height) / 2);
    }
}

/// <summary>Gives a form the system's colours.</summary>
public static class ThemeManager
{
    /// <summary>Applies the system colours to the form and every control on it; input boxes keep
    /// their own, so a disabled one looks disabled.</summary>
    public static void Attach(Form form) => Apply(form);

    private static void Apply(Control c)
    {
        if (c is TextBoxBase or ComboBox or ListBox or UpDownBase) return;
        c.BackColor = SystemColors.Control;
        c.ForeColor = SystemColors.ControlText;
        foreach (Control child in c.Controls) Apply(child);
    }
}
