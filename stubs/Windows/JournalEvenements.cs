// Remplaçant du journal d'événements de Windows (System.Diagnostics.Eventing.Reader), compilé
// seulement hors de Windows. Les événements viennent des éléments <log name="…"> du fichier qui
// décrit le PC (voir Wmi.cs), écrits dans le XML d'événement de Windows ; la requête XPath du
// programme est évaluée par System.Xml.XPath.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader;

public enum PathType { LogName = 1, FilePath = 2 }

public class EventLogQuery(string path, PathType pathType, string query)
{
    public bool ReverseDirection { get; set; }
    internal string Journal => path;
    internal PathType Type => pathType;
    internal string Requete => query;
}

public class EventLogReader : IDisposable
{
    readonly Queue<EventRecord> suivants;

    public EventLogReader(EventLogQuery query)
    {
        if (query.Type != PathType.LogName)
            throw new NotSupportedException("Le remplaçant ne lit que les journaux nommés, pas les fichiers .evtx.");
        var maintenant = DateTime.UtcNow;
        // Les événements du journal, sans espace de noms, du plus ancien au plus récent.
        var journal = new XElement("Events", (System.Management.PcDecrit.Lire()?.Elements("log")
                .Where(j => string.Equals((string?)j.Attribute("name"), query.Journal, StringComparison.OrdinalIgnoreCase))
                .SelectMany(j => j.Elements().Where(e => e.Name.LocalName == "Event"))
                .Select(SansEspace) ?? [])
            .OrderBy(e => Heure(e) ?? DateTime.MinValue));
        // timediff(@SystemTime) de Windows : maintenant moins SystemTime, en millisecondes. On
        // l'écrit dans un attribut de TimeCreated et la requête lit cet attribut.
        foreach (var e in journal.Elements())
            if (Heure(e) is { } h)
                e.Element("System")!.Element("TimeCreated")!.SetAttributeValue("ecartMs",
                    (long)(maintenant - h).TotalMilliseconds);
        string xpath = Regex.Replace(string.IsNullOrWhiteSpace(query.Requete) ? "*" : query.Requete,
            @"timediff\s*\(\s*@SystemTime\s*\)", "@ecartMs");
        var trouves = journal.XPathSelectElements(xpath);
        if (query.ReverseDirection) trouves = trouves.Reverse();
        suivants = new(trouves.Select(e => new EventRecord(Heure(e)?.ToLocalTime(),
            e.Element("EventData")?.Elements("Data").Select(d => new EventProperty(d.Value)).ToList() ?? [])));
    }

    /// <summary>L'événement suivant, ou null à la fin.</summary>
    public EventRecord? ReadEvent() => suivants.Count > 0 ? suivants.Dequeue() : null;

    public void Dispose() { }

    static XElement SansEspace(XElement e) => new(e.Name.LocalName,
        e.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a.Name.LocalName, a.Value)),
        e.Nodes().Select(n => n is XElement x ? SansEspace(x) : n));

    static DateTime? Heure(XElement e) =>
        (string?)e.Element("System")?.Element("TimeCreated")?.Attribute("SystemTime") is { } s
            ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
            : null;
}

public class EventRecord : IDisposable
{
    internal EventRecord(DateTime? heure, IList<EventProperty> proprietes)
    {
        TimeCreated = heure;
        Properties = proprietes;
    }

    /// <summary>Heure locale de l'événement.</summary>
    public DateTime? TimeCreated { get; }
    /// <summary>Les valeurs EventData/Data de l'événement, dans l'ordre, en texte.</summary>
    public IList<EventProperty> Properties { get; }
    public void Dispose() { }
}

public class EventProperty
{
    internal EventProperty(object? valeur) => Value = valeur;
    public object? Value { get; }
}
