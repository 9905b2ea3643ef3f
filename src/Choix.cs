/*
 * Fills a non-editable drop-down list from the given strings and preselects the first one when
 * there are any; every row is painted by hand in the theme's colors.
 */
namespace DiagnosticFacile;

/// Liste déroulante en style du thème : sombre, avec sélection en couleur d'accent.
/// Une ComboBox native Windows ne respecte rien de tout ça.
internal class Choix : ComboBox
{
    public Choix(params string[] elements)
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        BackColor = Theme.Carte;
        ForeColor = Theme.Texte;
        Font = Theme.Police(9.5f);
        Items.AddRange(elements);
        if (Items.Count > 0) SelectedIndex = 0;
        Margin = new Padding(0, Theme.Scale(3), Theme.Scale(12), Theme.Scale(8));
        Width = Theme.Scale(170);
        // OwnerDrawFixed sends all row drawing to OnDrawItem below, at the fixed ItemHeight set on
        // the next line.
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = Theme.Scale(22);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        // A row counts as selected only inside the open list; the ComboBoxEdit flag marks the
        // closed box's own text, which keeps the card background.
        bool sel = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
        using (var fond = new SolidBrush(sel ? Theme.Accent : Theme.Carte))
            e.Graphics.FillRectangle(fond, e.Bounds);
        TextRenderer.DrawText(e.Graphics, Items[e.Index]?.ToString(), Font,
            new Rectangle(e.Bounds.X + Theme.Scale(4), e.Bounds.Y, e.Bounds.Width - Theme.Scale(4), e.Bounds.Height),
            Enabled ? (sel ? Color.White : Theme.Texte) : Theme.TexteDoux,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
