/*
 * Creer returns a new grid that fills its parent, selects whole rows and stretches its columns to
 * the available width. Users cannot edit, add, delete or resize rows. Every color, font and size
 * comes from Theme, and the caller adds the columns and rows.
 */
namespace DiagnosticFacile;

/// Grille d'historique : sélection entière d'une ligne, pas de modif, style sombre.
internal static class Grilles
{
    public static DataGridView Creer()
    {
        // EnableHeadersVisualStyles is false, so the header colors below are used instead of the
        // system style. The header selection color matches its background, so a selected header
        // shows no highlight, and row and header heights stay fixed.
        var d = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = Theme.Carte,
            BorderStyle = BorderStyle.None,
            GridColor = Theme.Bordure,
            RowHeadersVisible = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = Theme.Scale(32),
            RowTemplate = { Height = Theme.Scale(28) },
            DefaultCellStyle =
            {
                BackColor = Theme.Carte,
                ForeColor = Theme.Texte,
                SelectionBackColor = Theme.CarteSurvol,
                SelectionForeColor = Theme.Texte,
                Font = Theme.Police(9.5f),
                Padding = new Padding(Theme.Scale(6), 0, Theme.Scale(6), 0)
            },
            ColumnHeadersDefaultCellStyle =
            {
                BackColor = Theme.Barre,
                ForeColor = Theme.TexteDoux,
                SelectionBackColor = Theme.Barre,
                Font = Theme.Police(9f, FontStyle.Bold),
                Padding = new Padding(Theme.Scale(6), 0, Theme.Scale(6), 0)
            }
        };
        Theme.DefilementSombre(d);
        return d;
    }
}
