namespace DiagnosticFacile;

/// <summary>
/// Une lecture de tous les capteurs. Chaque valeur vaut null quand aucun capteur ne l'a donnée ;
/// une mesure neuve n'a aucune valeur et des listes vides.
/// </summary>
public class Mesure
{
    // Processeur
    public string CpuNom = "";
    public float? CpuTemp;
    public float? CpuCharge;      // en %
    public float? CpuFreq;        // moyenne des cœurs, en MHz
    public float? CpuFreqMax;     // cœur le plus rapide, en MHz
    public float? CpuPuissance;   // en W

    // Carte graphique
    public string GpuNom = "";
    public float? GpuTemp;
    public float? GpuPointChaud;
    public float? GpuMemTemp;
    public float? GpuCharge;
    public float? GpuFreq;        // en MHz
    public float? GpuPuissance;

    // Mémoire vive
    public float? RamCharge;      // en %
    public float? RamUtilisee;    // en Go

    /// <summary>Tous les capteurs : matériel, type en français, nom, valeur, min et max.</summary>
    public List<(string Materiel, string Type, string Nom, float? Valeur, float? Min, float? Max)> Tous = new();
    public List<(string Nom, float Rpm)> Ventilos = new();
    /// <summary>Les disques qui donnent une température.</summary>
    public List<(string Nom, float Temp)> Disques = new();
}
