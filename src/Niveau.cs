namespace DiagnosticFacile;

/// <summary>Gravité d'une carte de diagnostic.</summary>
public enum Niveau
{
    Info = 0,      // simple information
    Ok = 1,        // tout va bien
    Attention = 2, // mérite un contrôle
    Probleme = 3,  // panne probable
}
