/*
 * Styles Windows Forms controls with one shared dark palette. Each helper takes a control that the
 * caller has already created and sets its colors, border and flat style in place. Callers
 * therefore build their own layouts and pass each control through the matching helper. Window also
 * adds a heading, a muted caption and a short accent bar to the top of the form, so content placed
 * below about y 85 stays clear of them.
 */
using System.Drawing;
using System.Windows.Forms;

// The dark navy look shared by Navy Console, Disk Render and Setup.
internal static class NavyTheme
{
    /// <summary>
    /// Accent is used three ways: as the primary button fill, its border, and the rule under the
    /// heading.
    /// </summary>
    internal static readonly Color Background = Color.FromArgb(12, 20, 38), Surface = Color.FromArgb(22, 33, 58),
        SurfaceHover = Color.FromArgb(34, 49, 82), Border = Color.FromArgb(48, 66, 104), Text = Color.FromArgb(232, 238, 250),
        Muted = Color.FromArgb(140, 155, 186), Accent = Color.FromArgb(72, 156, 255);
    internal const string FontName = "Segoe UI";

    internal static void Window(Form form, string title, string subtitle)
    {
        // The caption sets no font of its own, so it inherits this 9-point face from the form. The
        // heading overrides it with 18-point bold.
        form.BackColor = Background; form.ForeColor = Text; form.Font = new Font(FontName, 9);
        form.FormBorderStyle = FormBorderStyle.FixedSingle; form.MaximizeBox = false; form.StartPosition = FormStartPosition.CenterScreen;
        Label heading = new Label { Text = title, Font = new Font(FontName, 18, FontStyle.Bold), ForeColor = Text, AutoSize = true, Location = new Point(22, 16) };
        Label caption = new Label { Text = subtitle, ForeColor = Muted, AutoSize = true, Location = new Point(25, 54) };
        Panel rule = new Panel { BackColor = Accent, Bounds = new Rectangle(24, 82, 48, 3) };
        form.Controls.AddRange(new Control[] { heading, caption, rule });
    }

    /// <summary>
    /// A transparent back color lets the form's Background show through behind the text.
    /// </summary>
    internal static void Label(Label label, bool muted) { label.ForeColor = muted ? Muted : Text; label.BackColor = Color.Transparent; }

    internal static void Input(Control input)
    {
        input.BackColor = Surface; input.ForeColor = Text;
        // TextBox and NumericUpDown get a flat single border and ComboBox gets a flat style. Any
        // other control receives only the two colors.
        if (input is TextBox) ((TextBox)input).BorderStyle = BorderStyle.FixedSingle;
        if (input is NumericUpDown) ((NumericUpDown)input).BorderStyle = BorderStyle.FixedSingle;
        if (input is ComboBox) ((ComboBox)input).FlatStyle = FlatStyle.Flat;
    }

    internal static void Button(Button button, bool primary)
    {
        button.FlatStyle = FlatStyle.Flat; button.Cursor = Cursors.Hand;
        button.BackColor = primary ? Accent : Surface; button.ForeColor = primary ? Color.White : Text;
        // Primary buttons hover to a lighter shade of Accent, while secondary ones hover to
        // SurfaceHover.
        button.FlatAppearance.BorderColor = primary ? Accent : Border; button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(96, 172, 255) : SurfaceHover;
    }

    internal static void Check(CheckBox check) { check.ForeColor = Text; check.BackColor = Color.Transparent; check.FlatStyle = FlatStyle.Flat; }

    /// <summary>
    /// With CheckOnClick, one click toggles an item's check instead of first selecting it.
    /// </summary>
    internal static void List(CheckedListBox list) { list.BackColor = Surface; list.ForeColor = Text; list.BorderStyle = BorderStyle.FixedSingle; list.CheckOnClick = true; }
}
