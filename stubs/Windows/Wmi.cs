// Remplaçant de WMI de Windows (System.Management), compilé seulement hors de Windows. Les
// requêtes WQL du programme sont servies à partir d'un fichier XML qui décrit un PC Windows :
// chemin dans la variable WINDOWS_STANDIN, sinon windows.xml à côté du programme. Format : voir
// le commentaire en tête de windows.xml.
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management;

/// <summary>Le fichier qui décrit le PC, relu à chaque requête ; null quand il n'existe pas.</summary>
internal static class PcDecrit
{
    internal static XElement? Lire()
    {
        string? chemin = Environment.GetEnvironmentVariable("WINDOWS_STANDIN");
        if (string.IsNullOrEmpty(chemin))
            chemin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "windows.xml");
        return File.Exists(chemin) ? XElement.Load(chemin) : null;
    }
}

public class ManagementBaseObject
{
    readonly Dictionary<string, object?> proprietes;
    internal ManagementBaseObject(Dictionary<string, object?> p) => proprietes = p;

    /// <summary>Null pour une propriété que l'instance n'a pas ou que la requête n'a pas choisie.</summary>
    public object? this[string name] => proprietes.TryGetValue(name, out var v) ? v : null;
}

public class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(Dictionary<string, object?> p) : base(p) { }
}

public class ManagementObjectCollection : IEnumerable<ManagementObject>
{
    readonly List<ManagementObject> liste;
    internal ManagementObjectCollection(List<ManagementObject> l) => liste = l;
    public IEnumerator<ManagementObject> GetEnumerator() => liste.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ManagementObjectSearcher(string scope, string query) : IDisposable
{
    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    static readonly Regex Select = new(
        @"^\s*SELECT\s+(?<champs>.+?)\s+FROM\s+(?<classe>\w+)(?:\s+WHERE\s+(?<filtre>.+?))?\s*$", Options);
    static readonly Regex Associes = new(
        @"^\s*ASSOCIATORS\s+OF\s+\{\s*\w+\.\w+\s*=\s*""(?<cle>(?:[^""\\]|\\.)*)""\s*\}(?:\s+WHERE\s+(?<filtre>.*?))?\s*$", Options);
    // Une condition « Propriété op littéral », suivie de AND ou de la fin du filtre.
    static readonly Regex Condition = new(
        @"\G\s*(?<prop>\w+)\s*(?<op><>|!=|<=|>=|=|<|>)\s*(?:'(?<texte>(?:[^'\\]|\\.)*)'|""(?<texte>(?:[^""\\]|\\.)*)""|(?<nombre>[-+]?\d+(?:\.\d+)?))\s*(?:(?<et>AND)\b|$)", Options);

    // Types CIM du fichier ; « int32 » vaut « sint32 », « datetime » reste du texte comme dans WMI.
    static readonly Dictionary<string, Type> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["string"] = typeof(string), ["datetime"] = typeof(string), ["boolean"] = typeof(bool),
        ["uint8"] = typeof(byte), ["sint8"] = typeof(sbyte), ["uint16"] = typeof(ushort),
        ["sint16"] = typeof(short), ["uint32"] = typeof(uint), ["sint32"] = typeof(int),
        ["uint64"] = typeof(ulong), ["sint64"] = typeof(long), ["real32"] = typeof(float),
        ["real64"] = typeof(double),
    };

    public ManagementObjectCollection Get()
    {
        string espace = Espace(scope);
        var instances = PcDecrit.Lire()?.Elements("wmi")
            .Where(w => Espace((string?)w.Attribute("namespace") ?? "") == espace)
            .SelectMany(w => w.Elements()).ToList() ?? new();
        var resultat = new List<ManagementObject>();
        Match m;
        if ((m = Select.Match(query)).Success)
        {
            var conditions = Conditions(m.Groups["filtre"].Value);
            var champs = m.Groups["champs"].Value.Split(',').Select(c => c.Trim()).ToList();
            foreach (var e in instances.Where(e => Egal(e.Name.LocalName, m.Groups["classe"].Value)))
            {
                var p = Proprietes(e);
                if (!conditions.All(c => c(p))) continue;
                // Seules les propriétés choisies sont rendues ; « * » les rend toutes.
                if (champs is not ["*"])
                    p = p.Where(kv => champs.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                         .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
                resultat.Add(new ManagementObject(p));
            }
        }
        else if ((m = Associes.Match(query)).Success)
        {
            // La clé arrive échappée pour WQL (\\ pour \, \" pour ") ; l'instance associée porte
            // la clé de l'autre dans son attribut « associe ».
            string cle = SansEchappement(m.Groups["cle"].Value);
            var classe = Regex.Match(m.Groups["filtre"].Value, @"\bResultClass\s*=\s*(\w+)", Options);
            foreach (var e in instances.Where(e => (string?)e.Attribute("associe") == cle
                         && (!classe.Success || Egal(e.Name.LocalName, classe.Groups[1].Value))))
                resultat.Add(new ManagementObject(Proprietes(e)));
        }
        else throw new NotSupportedException("Requête WQL non comprise : " + query);
        return new ManagementObjectCollection(resultat);
    }

    public void Dispose() { }

    // « root\cimv2 », « root\\cimv2 » et « ROOT/CIMV2 » désignent le même espace de noms.
    static string Espace(string s) => Regex.Replace(s.Trim(), @"[\\/]+", @"\").Trim('\\').ToLowerInvariant();

    static bool Egal(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // Un littéral WQL échappe \ et " (ou ') par une barre oblique inverse.
    static string SansEchappement(string s) => Regex.Replace(s, @"\\(.)", "$1");

    static List<Func<Dictionary<string, object?>, bool>> Conditions(string filtre)
    {
        var liste = new List<Func<Dictionary<string, object?>, bool>>();
        for (int pos = 0; pos < filtre.Length;)
        {
            var m = Condition.Match(filtre, pos);
            if (!m.Success) throw new NotSupportedException("Condition WQL non comprise : " + filtre);
            string prop = m.Groups["prop"].Value, op = m.Groups["op"].Value;
            Group texte = m.Groups["texte"], nombre = m.Groups["nombre"];
            liste.Add(p => p.TryGetValue(prop, out var v) && Comparer(v, op, texte, nombre));
            pos = m.Index + m.Length;
            if (!m.Groups["et"].Success) break;
        }
        return liste;
    }

    // Comme WMI : une propriété nulle ne vérifie aucune condition ; le texte se compare sans casse.
    static bool Comparer(object? valeur, string op, Group texte, Group nombre)
    {
        if (valeur is null or Array) return false;
        string s = Convert.ToString(valeur, CultureInfo.InvariantCulture) ?? "";
        int ordre;
        if (nombre.Success)
        {
            if (!decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return false;
            ordre = d.CompareTo(decimal.Parse(nombre.Value, NumberStyles.Float, CultureInfo.InvariantCulture));
        }
        else ordre = string.Compare(s, SansEchappement(texte.Value), StringComparison.OrdinalIgnoreCase);
        return op switch
        {
            "=" => ordre == 0, "<>" or "!=" => ordre != 0, "<" => ordre < 0,
            ">" => ordre > 0, "<=" => ordre <= 0, _ => ordre >= 0,
        };
    }

    static Dictionary<string, object?> Proprietes(XElement instance) =>
        instance.Elements().ToDictionary(p => p.Name.LocalName, Valeur, StringComparer.OrdinalIgnoreCase);

    // type="uint16[]" : tableau, valeurs séparées par des virgules.
    static object? Valeur(XElement p)
    {
        string type = (string?)p.Attribute("type") ?? "string";
        bool tableau = type.EndsWith("[]");
        if (tableau) type = type.Substring(0, type.Length - 2);
        if (type.StartsWith("int", StringComparison.OrdinalIgnoreCase)) type = "s" + type;
        if (!Types.TryGetValue(type, out var t)) throw new FormatException("Type CIM inconnu : " + type);
        if (!tableau) return Convert.ChangeType(p.Value, t, CultureInfo.InvariantCulture);
        var valeurs = p.Value.Split(',').Select(v => v.Trim()).Where(v => v != "").ToArray();
        var a = Array.CreateInstance(t, valeurs.Length);
        for (int i = 0; i < valeurs.Length; i++)
            a.SetValue(Convert.ChangeType(valeurs[i], t, CultureInfo.InvariantCulture), i);
        return a;
    }
}

public static class ManagementDateTimeConverter
{
    /// <summary>
    /// Date CIM « yyyyMMddHHmmss.ffffff±UUU » (UUU : minutes d'écart avec UTC) rendue en heure
    /// locale, comme sous Windows. Lève une exception pour un texte mal formé.
    /// </summary>
    public static DateTime ToDateTime(string dmtfDate)
    {
        var m = Regex.Match(dmtfDate ?? "", @"^(\d{14})\.(\d{6})([+-])(\d{3})$");
        if (!m.Success) throw new ArgumentOutOfRangeException(nameof(dmtfDate));
        var heure = DateTime.ParseExact(m.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
            .AddTicks(long.Parse(m.Groups[2].Value) * 10);
        int ecart = int.Parse(m.Groups[4].Value) * (m.Groups[3].Value == "-" ? -1 : 1);
        return DateTime.SpecifyKind(heure.AddMinutes(-ecart), DateTimeKind.Utc).ToLocalTime();
    }
}
