namespace DiagnosticFacile;

/// <summary>
/// Un constat du bilan ou d'un test : niveau, catégorie, titre, puis un détail et un conseil
/// facultatifs (chaîne vide quand il n'y en a pas).
/// </summary>
public record Constat(Niveau Niveau, string Categorie, string Titre, string Detail = "", string Conseil = "");
