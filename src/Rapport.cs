/*
 * Builds a standalone HTML report as one string. It holds a summary counting problems and warnings
 * over the four result lists, the inventory table from InfosSysteme.Lignes, then one section per
 * non-empty list. The styles sit in the head, so the file needs nothing else to display.
 */
using System.Net;
using System.Text;

namespace DiagnosticFacile;

public static class Rapport
{
    /// <summary>
    /// Every value from the hardware or the results passes through here, so characters like &lt;
    /// and &amp; show as text instead of markup.
    /// </summary>
    static string E(string s) => WebUtility.HtmlEncode(s);

    static string Section(string titre, IEnumerable<Constat> constats)
    {
        var liste = constats.ToList();
        // An empty list gives no heading at all, so a section without results does not appear in
        // the report.
        if (liste.Count == 0) return "";
        var b = new StringBuilder($"<h2>{E(titre)}</h2>");
        foreach (var c in liste)
        {
            // The level picks the left border colour: green for Ok, amber for Attention, red for
            // Probleme, and blue for any other level.
            string coul = c.Niveau switch {
                Niveau.Ok => "#22b36b", Niveau.Attention => "#e0a020",
                Niveau.Probleme => "#e04050", _ => "#3a90e0"};
            b.Append($"<div class=\"c\" style=\"border-left-color:{coul}\"><b>{E(c.Titre)}</b>");
            // The detail and advice blocks are written only when their text is not empty.
            if (c.Detail != "") b.Append($"<div class=\"d\">{E(c.Detail)}</div>");
            if (c.Conseil != "") b.Append($"<div class=\"k\">→ {E(c.Conseil)}</div>");
            b.Append("</div>");
        }
        return b.ToString();
    }

    public static string Html(InfosSysteme infos, List<Constat> bilan,
        List<Constat> chauffe, List<Constat> memoire, List<Constat> disques)
    {
        var tous = bilan.Concat(chauffe).Concat(memoire).Concat(disques).ToList();
        int pb = tous.Count(c => c.Niveau == Niveau.Probleme);
        int at = tous.Count(c => c.Niveau == Niveau.Attention);
        // Example: 1 problem and 2 warnings give "1 problème(s) et 2 point(s) à surveiller";
        // warnings alone, or nothing at all, give the two milder messages.
        string resume = pb > 0 ? $"{pb} problème(s) et {at} point(s) à surveiller"
            : at > 0 ? $"Aucun problème grave, {at} point(s) à surveiller" : "Tout va bien";

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=\"fr\"><head><meta charset=\"utf-8\">" +
            "<title>Rapport Diagnostic Facile</title><style>");
        sb.Append("body{font-family:Segoe UI,Arial,sans-serif;max-width:860px;margin:30px auto;padding:0 16px;color:#1d2230;background:#f6f7fa}");
        sb.Append("h1{margin-bottom:4px}h2{margin-top:28px;border-bottom:1px solid #d5d9e2;padding-bottom:4px}");
        sb.Append("table{border-collapse:collapse;width:100%;background:#fff}td{padding:6px 10px;border-bottom:1px solid #eceef3;vertical-align:top}td:first-child{color:#667;width:30%}");
        sb.Append(".c{background:#fff;border-left:5px solid;padding:9px 12px;margin:8px 0;border-radius:4px}.d{color:#556;margin-top:3px}.k{color:#1f6fc0;margin-top:3px}.r{font-size:1.15em;padding:12px;background:#fff;border-radius:6px}");
        sb.Append("</style></head><body>");
        sb.Append($"<h1>Rapport de Diagnostic Facile</h1><div>{E(infos.NomPc)}, le {DateTime.Now:yyyy-MM-dd à HH:mm}</div>");
        sb.Append($"<h2>Résumé</h2><div class=\"r\"><b>{E(resume)}</b></div>");
        sb.Append("<h2>Le PC</h2><table>");
        // Names are trimmed, so the indentation Lignes adds to memory modules does not show in the
        // table.
        foreach (var (nom, valeur) in infos.Lignes())
            sb.Append($"<tr><td>{E(nom.Trim())}</td><td>{E(valeur)}</td></tr>");
        sb.Append("</table>");
        sb.Append(Section("Bilan", bilan));
        sb.Append(Section("Test de chauffe", chauffe));
        sb.Append(Section("Mémoire", memoire));
        sb.Append(Section("Disques", disques));
        sb.Append("<p style=\"color:#889;margin-top:30px\">Fait avec Diagnostic Facile, diagnostic-facile.example</p></body></html>");
        return sb.ToString();
    }
}
