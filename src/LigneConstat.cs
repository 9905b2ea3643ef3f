/*
 * Draws one finding as a rounded card: a stripe and a dot in its level's color, then the title in
 * bold, the detail if it is not empty, and the advice after an arrow, all wrapped to the card's
 * width. The height is measured from the wrapped text when the card is built and again on every
 * resize, using the same fonts, offsets and gaps as the painting, so the card grows to fit its
 * text.
 */
namespace DiagnosticFacile;

/// Une ligne du bilan : couleur du niveau, titre, détail, conseil.
/// La hauteur suit la taille réelle du texte, pour qu'un détail qui prend plus d'une ligne ne se coupe pas.
internal class LigneConstat : Control
{
    private readonly Constat c;

    public LigneConstat(Constat c, int largeur)
    {
        this.c = c;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.AllPaintingInWmPaint, true);
        Width = largeur;
        Margin = new Padding(0, 0, 0, Theme.Scale(8));
        Height = CalculerHauteur(largeur);
    }

    /// <summary>
    /// Must stay in step with OnPaint: 12 px at the top, the title plus 2, the detail plus 2, the
    /// advice, then 12 px at the bottom, all scaled. The text width is the control width minus 60
    /// (46 on the left, 14 on the right). If the two differ, text is clipped or a gap is left.
    /// </summary>
    private int CalculerHauteur(int largeur)
    {
        int texteLargeur = largeur - Theme.Scale(60);
        using var fTitre = Theme.Police(10f, FontStyle.Bold);
        using var fDet = Theme.Police(9f);
        int h = Theme.Scale(12);
        h += TextRenderer.MeasureText(c.Titre, fTitre, new Size(texteLargeur, 0),
            TextFormatFlags.WordBreak).Height + Theme.Scale(2);
        if (c.Detail != "") h += TextRenderer.MeasureText(c.Detail, fDet, new Size(texteLargeur, 0),
            TextFormatFlags.WordBreak).Height + Theme.Scale(2);
        if (c.Conseil != "") h += TextRenderer.MeasureText("→ " + c.Conseil, fDet, new Size(texteLargeur, 0),
            TextFormatFlags.WordBreak).Height;
        return h + Theme.Scale(12);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        int h = CalculerHauteur(Width);
        // Setting Height raises OnResize again, but the recomputed height then equals it, so the
        // cycle stops after one round.
        if (h != Height) Height = h;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // The corners outside the rounded card take the parent's color, or the theme background
        // when there is no parent.
        g.Clear(Parent?.BackColor ?? Theme.Fond);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var fond = Theme.Arrondi(new RectangleF(0, 0, Width - 1, Height - 1), Theme.Scale(8)))
        using (var b = new SolidBrush(Theme.Carte)) g.FillPath(b, fond);
        Color coul = Theme.CouleurNiveau(c.Niveau);
        using (var bande = Theme.Arrondi(new RectangleF(0, 0, Theme.Scale(5), Height - 1), Theme.Scale(2)))
        using (var b = new SolidBrush(coul)) g.FillPath(b, bande);
        using (var b = new SolidBrush(coul)) g.FillEllipse(b, Theme.Scale(20), Theme.Scale(15), Theme.Scale(14), Theme.Scale(14));

        int x = Theme.Scale(46), w = Width - Theme.Scale(60), y = Theme.Scale(12);
        using var fTitre = Theme.Police(10f, FontStyle.Bold);
        using var fDet = Theme.Police(9f);
        const TextFormatFlags f = TextFormatFlags.WordBreak;
        Size t = TextRenderer.MeasureText(c.Titre, fTitre, new Size(w, 0), f);
        TextRenderer.DrawText(g, c.Titre, fTitre, new Rectangle(x, y, w, t.Height), Theme.Texte, f);
        y += t.Height + Theme.Scale(2);
        if (c.Detail != "")
        {
            Size d = TextRenderer.MeasureText(c.Detail, fDet, new Size(w, 0), f);
            TextRenderer.DrawText(g, c.Detail, fDet, new Rectangle(x, y, w, d.Height), Theme.TexteDoux, f);
            y += d.Height + Theme.Scale(2);
        }
        if (c.Conseil != "")
        {
            Size k = TextRenderer.MeasureText("→ " + c.Conseil, fDet, new Size(w, 0), f);
            TextRenderer.DrawText(g, "→ " + c.Conseil, fDet, new Rectangle(x, y, w, k.Height), Theme.Accent2, f);
        }
    }
}
