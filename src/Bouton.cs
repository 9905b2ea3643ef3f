/*
 * Builds a flat, themed button sized to its text, in one of two looks: primary (accent fill, bold
 * white text, no border) or secondary (card fill, regular text, one-pixel border).
 */
namespace DiagnosticFacile;

internal class Bouton : Button
{
    public Bouton(string texte, bool principal = false)
    {
        Text = texte;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = principal ? 0 : 1;
        FlatAppearance.BorderColor = Theme.Bordure;
        BackColor = principal ? Theme.Accent : Theme.Carte;
        ForeColor = principal ? Color.White : Theme.Texte;
        FlatAppearance.MouseOverBackColor = principal ? Theme.Accent2 : Theme.CarteSurvol;
        FlatAppearance.MouseDownBackColor = principal ? Theme.Accent2 : Theme.Bordure;
        Font = Theme.Police(9.5f, principal ? FontStyle.Bold : FontStyle.Regular);
        Cursor = Cursors.Hand;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(Theme.Scale(12), Theme.Scale(5), Theme.Scale(12), Theme.Scale(5));
        Margin = new Padding(0, 0, Theme.Scale(8), Theme.Scale(8));
        UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// Switches between the red fill and the accent fill, changing the hover color with it; false
    /// gives the accent look even on a button built as secondary.
    /// </summary>
    public void Rouge(bool rouge)
    {
        BackColor = rouge ? Theme.Rouge : Theme.Accent;
        FlatAppearance.MouseOverBackColor = rouge ? Color.FromArgb(255, 100, 110) : Theme.Accent2;
    }
}
