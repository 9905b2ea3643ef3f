/*
 * Collects a hardware and system inventory of the PC through WMI queries, and uses the registry
 * for graphics memory and for a driver service check. Lire fills one InfosSysteme object section
 * by section. Each query goes through Wmi, and each property goes through Txt, Nb or NbOuNul,
 * which turn missing or unreadable values into "", 0 or null instead of exceptions, so a failed
 * query only leaves its fields at their defaults. LireDisques builds the storage list from the
 * Windows storage namespace and each disk's reliability counters. Lignes then turns the filled
 * object into label/value pairs for display and for the HTML report.
 */
using System.Security.Principal;
using System.Management;
using Microsoft.Win32;

namespace DiagnosticFacile;

public class InfosSysteme
{
    // On lit l'inventaire du PC par WMI. Chaque lecture est protégée : si
    // une information manque, on continue avec les autres.

    public string Processeur = "";
    public string ProcesseurDetail = "";
    /// <summary>
    /// Coeurs and Fils are sums over every processor object returned, so a two-socket machine
    /// reports the total of both sockets.
    /// </summary>
    public int Coeurs;
    public int Fils;
    public int FrequenceMax;     // en MHz
    public List<CarteGraphique> Cartes = new();
    public List<ModuleRam> Ram = new();
    public string CarteMere = "";
    public string Bios = "";
    public string Windows = "";
    public string NomPc = "";
    /// <summary>
    /// Built up in Lire as the sum of the module sizes in GiB, not read from a separate total.
    /// </summary>
    public double RamTotaleGo;
    public List<DisquePhysique> Disques = new();
    /// <summary>
    /// Null when the boot time could not be read; Lignes then leaves out the uptime line.
    /// </summary>
    public DateTime? Demarrage;
    public bool Portable;

    /// <summary>
    /// Runs a WQL query in the given namespace and copies the results into a list. Any failure is
    /// swallowed, so callers get an empty list, or the objects read before the failure, and never
    /// an exception; the searcher is disposed on return while the objects stay in the list.
    /// </summary>
    public static IEnumerable<ManagementObject> Wmi(string requete,
        string portee = @"root\cimv2")
    {
        var liste = new List<ManagementObject>();
        try
        {
            using var recherche = new ManagementObjectSearcher(portee, requete);
            foreach (ManagementObject o in recherche.Get()) liste.Add(o);
        }
        catch { }
        return liste;
    }

    /// <summary>
    /// Returns the property as trimmed text, or "" when it is null, not part of the query, or
    /// throws on access.
    /// </summary>
    static string Txt(ManagementBaseObject o, string p)
    {
        try { return o[p]?.ToString()?.Trim() ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Null, a missing property or a value Convert cannot turn into a long all give 0, so 0 here
    /// can also mean unknown.
    /// </summary>
    static long Nb(ManagementBaseObject o, string p)
    {
        try { return o[p] == null ? 0 : Convert.ToInt64(o[p]); }
        catch { return 0; }
    }

    // Pareil, mais on fait la différence entre "0" et "pas d'information".
    static long? NbOuNul(ManagementBaseObject o, string p)
    {
        try { return o[p] != null ? Convert.ToInt64(o[p]) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Parses a WMI date in CIM datetime format into a local DateTime; an empty string or one that
    /// does not parse gives null.
    /// </summary>
    public static DateTime? DateWmi(string s)
    {
        try
        {
            if (!string.IsNullOrEmpty(s))
                return ManagementDateTimeConverter.ToDateTime(s);
        }
        catch { }
        return null;
    }

    public static InfosSysteme Lire()
    {
        var c = new InfosSysteme();

        // --- Processeur ---
        c.NomPc = Environment.MachineName;
        foreach (ManagementObject o in Wmi(
            "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, SocketDesignation FROM Win32_Processor"))
        {
            // With several processor objects, the name and frequency keep the last object's values
            // while the core and thread counts add up.
            c.Processeur = Txt(o, "Name");
            c.Coeurs += (int)Nb(o, "NumberOfCores");
            c.Fils += (int)Nb(o, "NumberOfLogicalProcessors");
            c.FrequenceMax = (int)Nb(o, "MaxClockSpeed");
        }
        // Example: 8 cores, 16 threads and MaxClockSpeed 3600 give "8 cœurs, 16 fils, 3,6 GHz de
        // base" in a French culture; with no processor data it reads 0, 0 and 0,0.
        c.ProcesseurDetail = $"{c.Coeurs} cœurs, {c.Fils} fils, " +
                             $"{c.FrequenceMax / 1000.0:0.0#} GHz de base";

        // --- Cartes graphiques ---
        // La mémoire de la carte vient du registre, pas de WMI : WMI ne
        // sait pas donner plus de 4 Go, et renvoie 4 Go pour les cartes
        // plus grosses.
        var memoireParCarte = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // The registry scan is best-effort: an exception stops it for all remaining subkeys too,
        // and those cards fall back to AdapterRAM below.
        try
        {
            using var cle = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (cle != null)
                foreach (string sous in cle.GetSubKeyNames())
                using (var k = cle.OpenSubKey(sous))
                {
                    // DriverDesc is the key later matched against the WMI Name without regard to
                    // case; two adapters with the same description share the last value read.
                    string? nom = k?.GetValue("DriverDesc") as string;
                    object? mem = k?.GetValue("HardwareInformation.qwMemorySize");
                    if (nom != null && mem != null)
                    {
                        // The size can be stored as binary data or as a number; binary data is
                        // read as its first eight bytes in machine byte order. Dividing by
                        // 1073741824 gives GiB, e.g. 8589934592 bytes give 8.0.
                        double go = Convert.ToDouble(mem is byte[] b
                            ? BitConverter.ToInt64(b, 0) : Convert.ToInt64(mem)) / 1073741824;
                        // Zero sizes are not stored, so such cards also use the WMI value.
                        if (go > 0) memoireParCarte[nom] = go;
                    }
                }
        }
        catch { }

        foreach (ManagementObject o in Wmi(
            "SELECT Name, AdapterRAM, DriverVersion, DriverDate, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController"))
        {
            string nom = Txt(o, "Name");
            // The registry size wins when a DriverDesc matches this Name apart from case;
            // otherwise AdapterRAM is used, and it reads as 0 when missing.
            double go = memoireParCarte.TryGetValue(nom, out double mem) ? mem
                : Nb(o, "AdapterRAM") / 1073741824.0;
            // The resolution is shown only when the horizontal value is positive, e.g. "1920 ×
            // 1080 à 144 Hz"; otherwise the text stays empty.
            string ecran = Nb(o, "CurrentHorizontalResolution") > 0 ?
                $"{Nb(o, "CurrentHorizontalResolution")} × {Nb(o, "CurrentVerticalResolution")} à {Nb(o, "CurrentRefreshRate")} Hz" : "";
            c.Cartes.Add(new CarteGraphique(nom, go,
                Txt(o, "DriverVersion"), DateWmi(Txt(o, "DriverDate")), ecran));
        }

        // --- Mémoire vive ---
        foreach (ManagementObject o in Wmi(
            "SELECT DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, Manufacturer, PartNumber FROM Win32_PhysicalMemory"))
        {
            // Capacity is in bytes, so a 17179869184-byte module becomes 16.0 GiB; speeds missing
            // from WMI stay 0.
            var m = new ModuleRam(Txt(o, "DeviceLocator"),
                Nb(o, "Capacity") / 1073741824.0,
                (int)Nb(o, "Speed"), (int)Nb(o, "ConfiguredClockSpeed"),
                Txt(o, "Manufacturer"), Txt(o, "PartNumber"));
            c.Ram.Add(m);
            c.RamTotaleGo += m.TailleGo;
        }

        // --- Carte mère ---
        foreach (ManagementObject o in Wmi(
            "SELECT Manufacturer, Product FROM Win32_BaseBoard"))
            c.CarteMere = (Txt(o, "Manufacturer") + " " + Txt(o, "Product")).Trim();

        // --- BIOS ---
        foreach (ManagementObject o in Wmi(
            "SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
        {
            // The release date is appended as "(yyyy-MM-dd)" only when it parsed; otherwise the
            // version stands alone.
            DateTime? d = DateWmi(Txt(o, "ReleaseDate"));
            c.Bios = Txt(o, "SMBIOSBIOSVersion") + (d != null ? $" ({d:yyyy-MM-dd})" : "");
        }

        // --- Windows et démarrage ---
        foreach (ManagementObject o in Wmi(
            "SELECT Caption, Version, BuildNumber, LastBootUpTime FROM Win32_OperatingSystem"))
        {
            // Removing "Microsoft " shortens e.g. "Microsoft Windows 11 Pro" to "Windows 11 Pro",
            // then the build number is added in parentheses.
            c.Windows = Txt(o, "Caption").Replace("Microsoft ", "") +
                " (version " + Txt(o, "BuildNumber") + ")";
            c.Demarrage = DateWmi(Txt(o, "LastBootUpTime"));
        }

        // Le PC est un ordinateur portable ? WMI le dit, sinon on regarde
        // s'il y a une batterie.
        foreach (ManagementObject o in Wmi(
            "SELECT PCSystemType FROM Win32_ComputerSystem"))
            c.Portable = Nb(o, "PCSystemType") == 2; // 2 = Portable
        // The battery query runs whenever the system type was not 2, including when the first
        // query returned nothing.
        if (!c.Portable)
            c.Portable = Wmi("SELECT Name FROM Win32_Battery").Any();

        // --- Disques physiques ---
        // C'est la couche physique de Windows (Storage Spaces) : elle sait
        // le type, le bus, la taille et la santé de chaque disque. Les
        // capteurs (température, heures d'utilisation, usure) sont dans une
        // "compteur de fiabilité" attachée à chaque disque.
        c.Disques = LireDisques();
        return c;
    }

    /// <summary>
    /// Maps each MSFT_PhysicalDisk to a DisquePhysique by turning the numeric media, bus, health
    /// and status codes into French labels and adding sensor values from the associated reliability
    /// counter. A disk whose counter cannot be read is still listed, with null sensors.
    /// </summary>
    public static List<DisquePhysique> LireDisques()
    {
        var disques = new List<DisquePhysique>();
        foreach (ManagementObject o in Wmi(
            @"SELECT * FROM MSFT_PhysicalDisk", @"root\Microsoft\Windows\Storage"))
        {
            long type = Nb(o, "MediaType");
            // Media and bus codes not listed become "Inconnu" and "Autre". Below, an unknown media
            // type on an NVMe bus becomes SSD, and any other unknown type becomes the neutral
            // "Disque".
            string genre = type == 3 ? "HDD" : type == 4 ? "SSD" : type == 5 ? "SCM" : "Inconnu";
            long bus = Nb(o, "BusType");
            string liaison = bus switch {
                17 => "NVMe", 11 => "SATA", 7 => "USB", 8 => "RAID",
                10 => "SAS", 3 => "ATA", 12 => "SD", 13 => "MMC",
                15 => "Virtuel", _ => "Autre"};
            // Beaucoup de NVMe sont annoncés "non spécifié" : ce sont quand
            // même des SSD.
            if (liaison == "NVMe" && genre == "Inconnu") genre = "SSD";
            if (genre == "Inconnu") genre = "Disque";

            // A missing HealthStatus reads as 0 through Nb and is therefore labelled "Bonne".
            long sante = Nb(o, "HealthStatus");
            string santeTexte = sante switch { 0 => "Bonne", 1 => "Avertissement", 2 => "Mauvaise", _ => "Inconnue" };

            // The state stays "OK" when OperationalStatus is absent or empty. Otherwise every code
            // is translated and joined: {2, 3} gives "OK, Dégradé", and an unlisted 99 gives "Code
            // 99".
            string etat = "OK";
            if (o["OperationalStatus"] is ushort[] statuts && statuts.Length > 0)
                etat = string.Join(", ", statuts.Select(s => s switch {
                    2 => "OK", 3 => "Dégradé", 4 => "Stressé",
                    5 => "Défaillance prévue", 6 => "Erreur",
                    7 => "Erreur irrécupérable", 10 => "Arrêté",
                    11 => "En service", 13 => "Communication perdue",
                    53261 => "Hors ligne", _ => "Code " + s}));

            // Les capteurs viennent du compteur de fiabilité du disque.
            int? temp = null, tempMax = null, usure = null;
            // Null means no sensor value; the values stay null when the association query fails or
            // returns nothing.
            long? heures = null, erreursLecture = null, erreursEcriture = null;
            try
            {
                // Backslashes and double quotes in ObjectId are escaped so the id can sit inside
                // the quoted key of the ASSOCIATORS OF query.
                string idEchappe = Txt(o, "ObjectId").Replace(@"\", @"\\").Replace("\"", "\\\"");
                foreach (ManagementObject c in Wmi(
                    "ASSOCIATORS OF {MSFT_PhysicalDisk.ObjectId=\"" + idEchappe + "\"} " +
                    "WHERE ResultClass = MSFT_StorageReliabilityCounter",
                    @"root\Microsoft\Windows\Storage"))
                {
                    // A null compared with > 0 is false, so temperatures are kept only when
                    // present and positive, and 0 counts as no reading; wear keeps 0 as a real
                    // value.
                    long? t = NbOuNul(c, "Temperature");
                    if (t > 0) temp = (int)t;
                    long? tm = NbOuNul(c, "TemperatureMax");
                    if (tm > 0) tempMax = (int)tm;
                    long? w = NbOuNul(c, "Wear");
                    if (w != null) usure = (int)w;
                    // Each counter found overwrites the hours and error counts. The uncorrected
                    // error count is preferred, and the total is used only when the first is null.
                    heures = NbOuNul(c, "PowerOnHours");
                    erreursLecture = NbOuNul(c, "ReadErrorsUncorrected")
                                     ?? NbOuNul(c, "ReadErrorsTotal");
                    erreursEcriture = NbOuNul(c, "WriteErrorsUncorrected")
                                      ?? NbOuNul(c, "WriteErrorsTotal");
                }
            }
            catch { }

            // Size is divided by 1e9, so disks are in decimal gigabytes, unlike the GiB used for
            // memory: 1000204886016 bytes give about 1000.2 and display as 1000 Go.
            disques.Add(new DisquePhysique(
                Txt(o, "FriendlyName"), genre, liaison,
                Nb(o, "Size") / 1e9, santeTexte, etat,
                temp, tempMax, usure, heures,
                erreursLecture, erreursEcriture, Txt(o, "DeviceId")));
        }
        return disques;
    }

    /// <summary>
    /// Tells whether the current Windows user token is in the built-in Administrators role; under
    /// UAC, a non-elevated process of an administrator gets false.
    /// </summary>
    public static bool EstAdmin()
    {
        using var identite = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identite).IsInRole(WindowsBuiltInRole.Administrator);
    }

    // LibreHardwareMonitor a besoin de PawnIO (pilote matériel signé
    // Microsoft) pour lire les capteurs.
    public static bool PawnIoInstalle()
    {
        try
        {
            // Only the presence of the service key is checked, not whether the service runs; a
            // missing key and an access error both give false.
            using var cle = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\PawnIO");
            return cle != null;
        }
        catch { return false; }
    }

    // Les lignes d'information, pour l'afficher et l'inclure au rapport.
    public IEnumerable<(string Nom, string Valeur)> Lignes()
    {
        // The pairs are produced lazily in a fixed order, so each enumeration reads the field
        // values as they are at that moment.
        yield return ("Nom du PC", NomPc);
        yield return ("Windows", Windows);
        if (Demarrage != null)
            yield return ("Allumé depuis", Duree(DateTime.Now - Demarrage.Value));

        yield return ("Processeur", Processeur + " (" + ProcesseurDetail + ")");
        // Adapters whose name contains "Virtual" in any case are left out; memory is shown only
        // above 0.2 GiB, and the driver date only when it parsed.
        foreach (var c in Cartes.Where(c => !c.Nom.Contains("Virtual", StringComparison.OrdinalIgnoreCase)))
            yield return ("Carte graphique", c.Nom +
                (c.MemoireGo > 0.2 ? $", {c.MemoireGo:0.#} Go" : "") +
                (c.DatePilote != null ? $", pilote du {c.DatePilote:yyyy-MM-dd}" : ""));
        // Shows the highest module speed, using the configured speed when known and the rated one
        // otherwise; with no modules the text is just "0 Go en 0 module(s)".
        yield return ("Mémoire vive", $"{RamTotaleGo:0.#} Go en {Ram.Count} module(s)" +
            (Ram.Count > 0 ? $" à {Ram.Max(r => r.VitesseConfiguree > 0 ? r.VitesseConfiguree : r.Vitesse)} MT/s" : ""));
        // The three leading spaces indent module rows under the total; Trim removes only outer
        // spaces when maker or model are empty.
        foreach (var m in Ram)
            yield return ("   " + m.Emplacement, $"{m.TailleGo:0.#} Go {m.Fabricant} {m.Modele} (prévu pour {m.Vitesse} MT/s)".Trim());
        yield return ("Carte mère", CarteMere);
        yield return ("BIOS", Bios);
        foreach (var d in Disques)
            yield return ("Disque", $"{d.Nom} : {d.Type} {d.Bus}, {d.TailleGo:0} Go, santé {d.Sante.ToLowerInvariant()}");
    }

    /// <summary>
    /// Keeps the two largest units: 1 day 3 h 20 min gives "1 j 3 h", 2 h 5 min gives "2 h 05 min",
    /// and 45 s gives "0 min 45 s".
    /// </summary>
    public static string Duree(TimeSpan t)
    {
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays} j {t.Hours} h";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes:00} min";
        return $"{t.Minutes} min {t.Seconds:00} s";
    }
}
