using LibreHardwareMonitor.Hardware;

namespace DiagnosticFacile;

/// <summary>
/// Lit les capteurs par LibreHardwareMonitor. Lire et ReinitialiserMinMax peuvent tourner en même
/// temps sur deux fils : un verrou les sépare. Si la bibliothèque n'a pas pu s'ouvrir, Ouvert reste
/// faux et Lire donne une mesure vide.
/// </summary>
public sealed class Capteurs : IDisposable
{
    private readonly object verrou = new();
    private Computer? pc;

    public bool Ouvert { get; private set; }

    public void Ouvrir()
    {
        lock (verrou)
        {
            try
            {
                pc = new Computer
                {
                    IsCpuEnabled = true, IsGpuEnabled = true, IsMemoryEnabled = true,
                    IsMotherboardEnabled = true, IsStorageEnabled = true, IsControllerEnabled = true
                };
                pc.Open();
                Ouvert = true;
            }
            catch { pc = null; }
        }
    }

    // Le matériel et ses sous-matériels (puces de la carte mère), à plat.
    private static IEnumerable<IHardware> AvecSous(IHardware h) => new[] { h }.Concat(h.SubHardware.SelectMany(AvecSous));

    public Mesure Lire()
    {
        var m = new Mesure();
        lock (verrou)
        {
            if (pc == null) return m;
            foreach (var h in pc.Hardware.SelectMany(AvecSous))
            {
                try { h.Update(); } catch { }
                foreach (var s in h.Sensors)
                {
                    m.Tous.Add((h.Name, Type(s.SensorType), s.Name, s.Value, s.Min, s.Max));
                    if (s.SensorType == SensorType.Fan && s.Value is { } rpm) m.Ventilos.Add((s.Name, rpm));
                }
                if (h.HardwareType == HardwareType.Storage
                    && h.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature && s.Value != null) is { } t)
                    m.Disques.Add((h.Name, t.Value!.Value));
            }

            // Processeur
            if (pc.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu) is { } cpu)
            {
                m.CpuNom = cpu.Name;
                var temps = Capteur(cpu, SensorType.Temperature).ToList();
                // La température du boîtier (Intel) ou Tctl/Tdie (AMD), sinon le cœur le plus chaud.
                m.CpuTemp = Valeur(temps, "CPU Package", "Core (Tctl/Tdie)")
                    ?? temps.Where(s => s.Value != null).Max(s => s.Value);
                m.CpuCharge = Valeur(Capteur(cpu, SensorType.Load), "CPU Total");
                var coeurs = Capteur(cpu, SensorType.Clock).Where(s => s.Name.Contains("Core") && s.Value > 0)
                    .Select(s => s.Value!.Value).ToList();
                if (coeurs.Count > 0) { m.CpuFreq = coeurs.Average(); m.CpuFreqMax = coeurs.Max(); }
                m.CpuPuissance = Valeur(Capteur(cpu, SensorType.Power), "CPU Package", "Package");
            }

            // Carte graphique : une carte dédiée avant la carte intégrée.
            var gpu = pc.Hardware.Where(h => h.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)
                .OrderBy(h => h.HardwareType == HardwareType.GpuIntel).FirstOrDefault();
            if (gpu != null)
            {
                m.GpuNom = gpu.Name;
                var temps = Capteur(gpu, SensorType.Temperature).ToList();
                m.GpuTemp = Valeur(temps, "GPU Core");
                m.GpuPointChaud = Valeur(temps, "GPU Hot Spot");
                m.GpuMemTemp = Valeur(temps, "GPU Memory");
                m.GpuCharge = Valeur(Capteur(gpu, SensorType.Load), "GPU Core");
                m.GpuFreq = Valeur(Capteur(gpu, SensorType.Clock), "GPU Core");
                var puissances = Capteur(gpu, SensorType.Power).ToList();
                m.GpuPuissance = Valeur(puissances, "GPU Package", "GPU Power") ?? puissances.FirstOrDefault()?.Value;
            }

            // Mémoire vive
            if (pc.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Memory) is { } ram)
            {
                m.RamCharge = Valeur(Capteur(ram, SensorType.Load), "Memory");
                m.RamUtilisee = Valeur(Capteur(ram, SensorType.Data), "Memory Used");
            }
        }
        return m;
    }

    private static IEnumerable<ISensor> Capteur(IHardware h, SensorType type) => h.Sensors.Where(s => s.SensorType == type);

    // La valeur du premier capteur qui porte l'un des noms, dans l'ordre des noms.
    private static float? Valeur(IEnumerable<ISensor> capteurs, params string[] noms)
        => noms.Select(n => capteurs.FirstOrDefault(s => s.Name == n)?.Value).FirstOrDefault(v => v != null);

    private static string Type(SensorType t) => t switch
    {
        SensorType.Temperature => "Température", SensorType.Fan => "Ventilateur", SensorType.Load => "Charge",
        SensorType.Level => "Niveau", SensorType.Clock or SensorType.Frequency => "Fréquence",
        SensorType.Power => "Puissance", SensorType.Voltage => "Tension", SensorType.Control => "Commande ventilo",
        SensorType.Current => "Courant", SensorType.Flow => "Débit", SensorType.Factor => "Facteur",
        SensorType.Data or SensorType.SmallData => "Données", SensorType.Throughput => "Débit de données",
        SensorType.TimeSpan => "Durée", SensorType.Energy => "Énergie", SensorType.Noise => "Bruit",
        _ => t.ToString()
    };

    /// <summary>L'unité qui suit une valeur de ce type (avec son espace).</summary>
    public static string Unite(string type) => type switch
    {
        "Température" => " °C", "Ventilateur" => " tr/min", "Charge" or "Niveau" or "Commande ventilo" => " %",
        "Fréquence" => " MHz", "Puissance" => " W", "Tension" => " V", "Courant" => " A", "Données" => " Go",
        "Débit" => " L/h", "Débit de données" => " o/s", "Durée" => " s", "Énergie" => " mWh", "Bruit" => " dBA",
        _ => ""
    };

    public void ReinitialiserMinMax()
    {
        lock (verrou)
        {
            if (pc == null) return;
            foreach (var s in pc.Hardware.SelectMany(AvecSous).SelectMany(h => h.Sensors)) { s.ResetMin(); s.ResetMax(); }
        }
    }

    public void Dispose()
    {
        lock (verrou)
        {
            try { pc?.Close(); } catch { }
            pc = null;
            Ouvert = false;
        }
    }
}
