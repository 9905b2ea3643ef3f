/*
 * Provides four custom controls painted with the theme: a rounded progress bar, a rounded panel
 * with a border, a number tile built on that panel, and a line chart. Each one is double-buffered,
 * clears to its parent's background so the area outside the rounded corners blends in, and then
 * fills a path from Theme.Arrondi. The gauge, tile and chart call Invalidate when their data
 * changes, so callers only set values and the repaint follows.
 */
namespace DiagnosticFacile;

/// Barre de progression arrondie, de 0 à 100.
internal class Jauge : Control
{
    private float valeur;
    /// <summary>
    /// Values outside 0 to 100 are clamped, for example 130 becomes 100 and −5 becomes 0, and every
    /// set triggers a repaint, even when the value is unchanged.
    /// </summary>
    public float Valeur { get => valeur; set { valeur = Math.Clamp(value, 0, 100); Invalidate(); } }
    public Color Couleur { get; set; } = Theme.Accent;

    public Jauge()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        Height = Theme.Scale(8);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Carte);
        var r = new RectangleF(0, 0, Width - 1, Height - 1);
        using (var fond = Theme.Arrondi(r, r.Height / 2))
        using (var b = new SolidBrush(Theme.Bordure)) g.FillPath(b, fond);
        // At zero, only the track is drawn, in the border color.
        if (valeur <= 0) return;
        float w = r.Width * valeur / 100;
        // The filled part is at least as wide as the bar is tall, so small values still show a
        // round cap. For a 201 by 9 px bar, r is 200 by 8; at 2 %, w is 4, but 8 is drawn.
        using (var p = Theme.Arrondi(new RectangleF(0, 0, Math.Max(r.Height, w), r.Height), r.Height / 2))
        using (var b = new SolidBrush(Couleur)) g.FillPath(b, p);
    }
}

/// Panneau arrondi avec bordure, servant de fond aux cartes.
internal class Carte : Panel
{
    public Carte()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Carte;
        Padding = new Padding(Theme.Scale(14));
    }

    /// <summary>
    /// Painting here rather than in OnPaint lets children and the Tuile subclass draw on top of the
    /// rounded card and its border.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Fond);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var fond = Theme.Arrondi(new RectangleF(0, 0, Width - 1, Height - 1), Theme.Scale(10));
        using var b = new SolidBrush(BackColor);
        g.FillPath(b, fond);
        using var p = new Pen(Theme.Bordure);
        g.DrawPath(p, fond);
    }
}

/// Tuile chiffrée du tableau de bord : titre, grosse valeur, sous-ligne optionnelle.
/// Mise à jour en place, redessinée seulement si quelque chose change.
internal class Tuile : Carte
{
    private string titre = "", valeur = "—", sous = "";
    private Color couleur = Theme.Texte;

    public Tuile(string titre)
    {
        this.titre = titre;
        Size = new Size(Theme.Scale(200), Theme.Scale(96));
        Margin = new Padding(0, 0, Theme.Scale(10), Theme.Scale(10));
    }

    public void Maj(string valeur, Color couleur, string sous = "")
    {
        // Returns without repainting when nothing has changed, so it can be called on every
        // refresh at no drawing cost.
        if (this.valeur == valeur && this.couleur == couleur && this.sous == sous) return;
        this.valeur = valeur;
        this.couleur = couleur;
        this.sous = sous;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int pad = Theme.Scale(14);
        using var fTitre = Theme.Police(9f);
        using var fVal = Theme.Police(20f, FontStyle.Bold);
        using var fSous = Theme.Police(8.5f);
        // Positions are fixed scaled offsets, not derived from the tile's size; only the sub-line
        // is bounded, with an ellipsis at the width minus both paddings.
        TextRenderer.DrawText(g, titre, fTitre, new Point(pad, Theme.Scale(10)), Theme.TexteDoux);
        TextRenderer.DrawText(g, valeur, fVal, new Point(pad - Theme.Scale(3), Theme.Scale(28)), couleur);
        TextRenderer.DrawText(g, sous, fSous, new Rectangle(pad, Theme.Scale(70), Width - 2 * pad, Theme.Scale(20)), Theme.TexteDoux, TextFormatFlags.EndEllipsis);
    }
}

/// Graphique à courbes : les points les plus récents à droite, un null laisse un trou.
internal class Graphique : Control
{
    /// <summary>
    /// One curve: its name and color for the legend, and its values, oldest first, where null marks
    /// a gap.
    /// </summary>
    private class Serie { public string Nom = ""; public Color Couleur; public readonly List<float?> Valeurs = []; }
    private readonly List<Serie> series = [];
    public int Capacite { get; set; } = 300;
    public float MaxY { get; set; } = 100;
    public float MinY { get; set; }
    public bool MaxAuto { get; set; } = true;
    public string Unite { get; set; } = "";
    public string Titre { get; set; } = "";
    /// <summary>
    /// Dashed horizontal lines with labels, drawn only when inside the vertical range; with MaxAuto
    /// on, they also raise the top so they stay in view.
    /// </summary>
    public List<(float Valeur, Color Couleur, string Texte)> Seuils { get; } = [];

    public Graphique()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Theme.Carte;
    }

    public void AjouterSerie(string nom, Color couleur) => series.Add(new Serie { Nom = nom, Couleur = couleur });

    public void Vider()
    {
        foreach (var s in series) s.Valeurs.Clear();
        Invalidate();
    }

    /// Ajoute un point, null signifie un trou (pas de mesure cette seconde).
    public void Ajouter(params float?[] valeurs)
    {
        // Values beyond the number of series are ignored, and series past the last value given get
        // no point this time.
        for (int i = 0; i < series.Count && i < valeurs.Length; i++)
        {
            var v = series[i].Valeurs;
            v.Add(valeurs[i]);
            // Keeps at most Capacite points per series by dropping the oldest one.
            if (v.Count > Capacite) v.RemoveAt(0);
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Fond);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        var r = new RectangleF(0, 0, Width - 1, Height - 1);
        using (var fond = Theme.Arrondi(r, Theme.Scale(10)))
        using (var b = new SolidBrush(BackColor))
        using (var p = new Pen(Theme.Bordure))
        {
            g.FillPath(b, fond);
            g.DrawPath(p, fond);
        }

        using var fTxt = Theme.Police(8f);
        using var fTitre = Theme.Police(9.5f, FontStyle.Bold);
        int margeGauche = Theme.Scale(44), margeDroite = Theme.Scale(14), margeHaut = Theme.Scale(36), margeBas = Theme.Scale(16);

        TextRenderer.DrawText(g, Titre, fTitre, new Point(Theme.Scale(12), Theme.Scale(9)), Theme.Texte);
        // Légende à droite : nom et dernière valeur de chaque série, sinon on ne sait pas à quoi correspond une courbe.
        int lx = Width - Theme.Scale(14);
        // Walks the series backwards while moving left from the right edge, so the first series
        // ends up leftmost. Each entry shows its dot, then its name and last value rounded to a
        // whole number, or only the name when the series is empty or its last point is a gap.
        for (int i = series.Count - 1; i >= 0; i--)
        {
            var s = series[i];
            float? d = s.Valeurs.Count > 0 ? s.Valeurs[^1] : null;
            string t = d.HasValue ? $"{s.Nom} {d:0}{Unite}" : s.Nom;
            Size w = TextRenderer.MeasureText(t, fTxt);
            lx -= w.Width;
            TextRenderer.DrawText(g, t, fTxt, new Point(lx, Theme.Scale(11)), Theme.TexteDoux);
            lx -= Theme.Scale(12);
            using var b = new SolidBrush(s.Couleur);
            g.FillEllipse(b, lx, Theme.Scale(14), Theme.Scale(8), Theme.Scale(8));
            lx -= Theme.Scale(10);
        }

        var zone = new RectangleF(margeGauche, margeHaut, Width - margeGauche - margeDroite, Height - margeHaut - margeBas);
        // Too small to plot; only the frame, title and legend are drawn.
        if (zone.Width < 10 || zone.Height < 10) return;
        float top = MaxY;
        if (MaxAuto)
        {
            // The automatic top is the largest value or threshold plus 10 %, rounded up to a
            // multiple of 10 and never below MaxY. With MaxY at 100, a peak of 95 gives 104.5,
            // which rounds to 110; a peak of 73 gives 90, so 100 is kept.
            float m = series.SelectMany(s => s.Valeurs).Where(v => v.HasValue).Select(v => v!.Value).DefaultIfEmpty(0).Max();
            foreach (var seuil in Seuils) m = Math.Max(m, seuil.Valeur);
            top = Math.Max(MaxY, (float)Math.Ceiling(m * 1.1f / 10) * 10);
        }
        float bas = MinY;
        if (top <= bas) top = bas + 1;

        using var grille = new Pen(Color.FromArgb(38, 44, 60));
        // Draws five gridlines at 0, 25, 50, 75 and 100 % of the range, each with its value
        // right-aligned in the left margin.
        for (int i = 0; i <= 4; i++)
        {
            float y = zone.Bottom - zone.Height * i / 4;
            g.DrawLine(grille, zone.Left, y, zone.Right, y);
            float v = bas + (top - bas) * i / 4;
            TextRenderer.DrawText(g, $"{v:0}{Unite}", fTxt, new Rectangle(0, (int)y - Theme.Scale(8), margeGauche - Theme.Scale(6), Theme.Scale(16)), Theme.TexteDoux, TextFormatFlags.Right);
        }
        foreach (var seuil in Seuils)
        {
            if (seuil.Valeur < bas || seuil.Valeur > top) continue;
            float y = zone.Bottom - zone.Height * (seuil.Valeur - bas) / (top - bas);
            using (var p = new Pen(Color.FromArgb(150, seuil.Couleur)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawLine(p, zone.Left, y, zone.Right, y);
            TextRenderer.DrawText(g, seuil.Texte, fTxt, new Point((int)zone.Left + Theme.Scale(4), (int)y - Theme.Scale(15)), Color.FromArgb(200, seuil.Couleur));
        }

        foreach (var s in series)
        {
            var pts = new List<PointF>();
            int n = s.Valeurs.Count;
            using var p = new Pen(s.Couleur, Theme.Scale(2));
            for (int i = 0; i < n; i++)
            {
                float? v = s.Valeurs[i];
                // The newest point sits on the right edge, and older ones step left by the width
                // divided by (Capacite − 1), so a full series spans the whole width and a shorter
                // one fills only the right part.
                float x = zone.Right - zone.Width * (n - 1 - i) / (Capacite - 1);
                // A gap draws the run collected so far and starts a new one; a run of a single
                // point is never drawn.
                if (v == null)
                {
                    if (pts.Count > 1) g.DrawLines(p, [.. pts]);
                    pts.Clear();
                    continue;
                }
                // Out-of-range values are clamped to the bottom or top edge instead of leaving the
                // plot.
                float yv = Math.Clamp(v.Value, bas, top);
                pts.Add(new PointF(x, zone.Bottom - zone.Height * (yv - bas) / (top - bas)));
            }
            if (pts.Count > 1) g.DrawLines(p, [.. pts]);
        }
    }
}
