// Remplaçant de LibreHardwareMonitor (la bibliothèque et son pilote Windows), réduit aux membres
// qu'appelle Capteurs. Il lit les capteurs de Linux dans proc/ et sys/ sous le dossier donné par la
// variable d'environnement SENSORS_ROOT (par défaut « / ») : un arbre préparé peut ainsi tenir lieu
// des capteurs qui manquent à une machine.
using System.Globalization;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Network, Cooler, EmbeddedController, Psu, Battery }

public enum SensorType { Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Level, Factor, Data, SmallData, Throughput, TimeSpan, Energy, Noise }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    float? Min { get; }
    float? Max { get; }
    void ResetMin();
    void ResetMax();
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }   // aucun contrôleur lu ici
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    // Puce hwmon → fichier de mesure : temp1_input, fan2_input, in0_input, power1_average…
    static readonly Regex Mesure = new(@"^(temp|fan|in|power)(\d+)_(input|average)$");
    static readonly string[] Genres = ["temp", "fan", "in", "power"];

    public void Open()
    {
        Close();
        var env = Environment.GetEnvironmentVariable("SENSORS_ROOT");
        var racine = string.IsNullOrEmpty(env) ? "/" : env!;
        var cpu = IsCpuEnabled ? Processeur(racine) : null;
        if (IsMemoryEnabled && File.Exists(Path.Combine(racine, "proc/meminfo"))) Hardware.Add(Memoire(racine));
        try { Puces(racine, cpu); } catch { }
        if (cpu?.Sensors.Length > 0) Hardware.Insert(0, cpu);
    }

    public void Close() => Hardware.Clear();

    void Puces(string racine, Materiel? cpu)
    {
        var hwmon = Path.Combine(racine, "sys/class/hwmon");
        var puces = Directory.Exists(hwmon) ? Directory.GetFileSystemEntries(hwmon) : [];
        // Les entrées sont d'ordinaire des liens symboliques : Directory.Exists les suit.
        foreach (var d in puces.Where(Directory.Exists).OrderBy(d => d.Length).ThenBy(d => d, StringComparer.Ordinal))
        {
            var puce = Texte(Path.Combine(d, "name")) ?? Path.GetFileName(d);
            var (type, actif, nom) = puce switch
            {
                "coretemp" or "k10temp" or "zenpower" => (HardwareType.Cpu, IsCpuEnabled, puce),
                "amdgpu" => (HardwareType.GpuAmd, IsGpuEnabled, "AMD Radeon (amdgpu)"),
                "nouveau" => (HardwareType.GpuNvidia, IsGpuEnabled, "NVIDIA GeForce (nouveau)"),
                "i915" or "xe" => (HardwareType.GpuIntel, IsGpuEnabled, $"Intel Graphics ({puce})"),
                "nvme" or "drivetemp" => (HardwareType.Storage, IsStorageEnabled,
                    Texte(Path.Combine(d, "device/model")) ?? puce),
                _ => (HardwareType.Motherboard, IsMotherboardEnabled, puce),
            };
            if (!actif) continue;
            var m = type == HardwareType.Cpu ? cpu! : new Materiel(nom, type);
            try { AjouterPuce(m, d); } catch { }
            if (m != cpu && m.Sensors.Length > 0) Hardware.Add(m);
        }
    }

    static void AjouterPuce(Materiel m, string d)
    {
        var mesures = Directory.GetFiles(d).Select(f => Mesure.Match(Path.GetFileName(f))).Where(x => x.Success)
            .Select(x => (Genre: x.Groups[1].Value, N: int.Parse(x.Groups[2].Value), Fichier: x.Value))
            .GroupBy(e => (e.Genre, e.N)).Select(g => g.OrderBy(e => e.Fichier.EndsWith("_average")).First())
            .OrderBy(e => Array.IndexOf(Genres, e.Genre)).ThenBy(e => e.N).ToList();
        int temps = mesures.Count(e => e.Genre == "temp");
        foreach (var e in mesures)
        {
            var (type, diviseur, defaut) = e.Genre switch
            {
                "temp" => (SensorType.Temperature, 1000f, temps == 1 ? "Temperature" : $"Temp #{e.N}"),
                "fan" => (SensorType.Fan, 1f, $"Fan #{e.N}"),
                "in" => (SensorType.Voltage, 1000f, $"Voltage #{e.N}"),
                _ => (SensorType.Power, 1e6f, $"Power #{e.N}"),
            };
            var chemin = Path.Combine(d, e.Fichier);
            m.Ajouter(NomWindows(Texte(Path.Combine(d, $"{e.Genre}{e.N}_label")) ?? defaut), type, () => Nombre(Texte(chemin), diviseur));
        }
    }

    // Le nom que la bibliothèque donne à ces capteurs sous Windows ; les autres gardent leur étiquette.
    static string NomWindows(string etiquette) => etiquette switch
    {
        "Tctl" or "Tdie" => "Core (Tctl/Tdie)", "Package id 0" => "CPU Package",
        "edge" => "GPU Core", "junction" => "GPU Hot Spot", "mem" => "GPU Memory", _ => etiquette,
    };

    static Materiel Processeur(string racine)
    {
        var cpuinfo = Path.Combine(racine, "proc/cpuinfo");
        var cpu = new Materiel(Valeurs(cpuinfo, "model name").FirstOrDefault() ?? "Processeur", HardwareType.Cpu);
        var coeurs = Echantillon(racine).Keys.Select(k => int.TryParse(k.Substring(3), out var n) ? n : -1).Where(n => n >= 0).OrderBy(n => n).ToList();
        Dictionary<string, (long Repos, long Total)>? avant = null;
        var charges = new Dictionary<string, float?>();
        var freqs = new float?[coeurs.Count];

        cpu.Avant = () =>
        {
            // Charge : écart entre l'échantillon précédent et celui-ci (100 ms au premier appel).
            var maintenant = Echantillon(racine);
            if (avant == null) { Thread.Sleep(100); avant = maintenant; maintenant = Echantillon(racine); }
            charges.Clear();
            foreach (var p in maintenant)
                if (avant.TryGetValue(p.Key, out var a) && p.Value.Total > a.Total)
                    charges[p.Key] = 100f * (1f - (float)(p.Value.Repos - a.Repos) / (p.Value.Total - a.Total));
            avant = maintenant;
            // Fréquence : cpufreq (kHz), sinon les lignes « cpu MHz » de cpuinfo.
            var mhz = Valeurs(cpuinfo, "cpu MHz").ToArray();
            for (int i = 0; i < coeurs.Count; i++)
                freqs[i] = Nombre(Texte(Path.Combine(racine, $"sys/devices/system/cpu/cpu{coeurs[i]}/cpufreq/scaling_cur_freq")), 1000f)
                    ?? (i < mhz.Length ? Nombre(mhz[i], 1f) : null);
        };
        if (coeurs.Count > 0) cpu.Ajouter("CPU Total", SensorType.Load, () => charges.TryGetValue("cpu", out var v) ? v : null);
        for (int i = 0; i < coeurs.Count; i++)
        {
            var cle = "cpu" + coeurs[i];
            cpu.Ajouter($"CPU Core #{i + 1}", SensorType.Load, () => charges.TryGetValue(cle, out var v) ? v : null);
        }
        for (int i = 0; i < coeurs.Count; i++)
        {
            int j = i;
            cpu.Ajouter($"Core #{i + 1}", SensorType.Clock, () => freqs[j]);
        }
        return cpu;
    }

    static Materiel Memoire(string racine)
    {
        var mem = new Materiel("Mémoire générique", HardwareType.Memory);
        float? total = null, dispo = null;
        mem.Avant = () =>
        {
            var meminfo = Path.Combine(racine, "proc/meminfo");
            // « MemTotal:  24683244 kB » → Go
            float? Go(string cle) => Nombre(Valeurs(meminfo, cle).FirstOrDefault()?.Split(' ')[0], 1024f * 1024f);
            total = Go("MemTotal");
            dispo = Go("MemAvailable");
        };
        mem.Ajouter("Memory", SensorType.Load, () => total > 0 ? 100f * (total - dispo) / total : null);
        mem.Ajouter("Memory Used", SensorType.Data, () => total - dispo);
        mem.Ajouter("Memory Available", SensorType.Data, () => dispo);
        return mem;
    }

    // proc/stat : pour « cpu » et chaque « cpuN », temps de repos (idle + iowait) et total.
    static Dictionary<string, (long Repos, long Total)> Echantillon(string racine)
    {
        var res = new Dictionary<string, (long, long)>();
        foreach (var ligne in Lignes(Path.Combine(racine, "proc/stat")).Where(l => l.StartsWith("cpu")))
        {
            var c = ligne.Split([' '], StringSplitOptions.RemoveEmptyEntries);
            var t = c.Skip(1).Take(8).Select(s => long.TryParse(s, out var v) ? v : 0).ToArray();
            if (t.Length >= 5) res[c[0]] = (t[3] + t[4], t.Sum());
        }
        return res;
    }

    static string[] Lignes(string chemin)
    {
        try { return File.ReadAllLines(chemin); } catch { return []; }
    }

    // Valeurs des lignes « clé : valeur » (proc/cpuinfo, proc/meminfo).
    static IEnumerable<string> Valeurs(string chemin, string cle) =>
        Lignes(chemin).Select(l => l.Split([':'], 2)).Where(p => p.Length == 2 && p[0].Trim() == cle).Select(p => p[1].Trim());

    static string? Texte(string chemin)
    {
        try { var t = File.ReadAllText(chemin).Trim(); return t.Length > 0 ? t : null; } catch { return null; }
    }

    static float? Nombre(string? texte, float diviseur) =>
        float.TryParse(texte, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v / diviseur : null;
}

internal sealed class Materiel(string nom, HardwareType type) : IHardware
{
    readonly List<(Capteur Capteur, Func<float?> Lire)> lectures = [];
    public Action? Avant;   // lecture commune faite avant celles des capteurs

    public string Name => nom;
    public HardwareType HardwareType => type;
    public ISensor[] Sensors => [.. lectures.Select(l => l.Capteur)];
    public IHardware[] SubHardware => [];

    public void Ajouter(string nomCapteur, SensorType genre, Func<float?> lire) => lectures.Add((new Capteur(nomCapteur, genre), lire));

    public void Update()
    {
        try { Avant?.Invoke(); } catch { }
        foreach (var (capteur, lire) in lectures)
        {
            float? v;
            try { v = lire(); } catch { v = null; }
            capteur.Poser(v);
        }
    }
}

internal sealed class Capteur(string nom, SensorType type) : ISensor
{
    readonly object verrou = new();
    float? valeur, min, max;

    public string Name => nom;
    public SensorType SensorType => type;
    public float? Value { get { lock (verrou) return valeur; } }
    public float? Min { get { lock (verrou) return min; } }
    public float? Max { get { lock (verrou) return max; } }
    public void ResetMin() { lock (verrou) min = null; }
    public void ResetMax() { lock (verrou) max = null; }

    public void Poser(float? v)
    {
        lock (verrou)
        {
            valeur = v;
            if (v is not float x) return;
            if (min is not float a || x < a) min = x;
            if (max is not float b || x > b) max = x;
        }
    }
}
