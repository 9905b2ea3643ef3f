/*
 * Builds a health report for a Windows PC as a list of Constat findings, each with a severity, a
 * category, a title and sometimes an explanation and advice. Lancer runs the checks in a fixed
 * order and calls the etape callback before each group. Every check appends to the one list it is
 * given. Data comes from the InfosSysteme snapshot, an optional idle Mesure, WMI queries, the
 * Windows System event log, DriveInfo and ICMP pings. The event log, battery and network checks
 * catch their own read failures and add nothing, or only what they read before failing, so a
 * report is still returned.
 */
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace DiagnosticFacile;

public static class Bilan
{
    /// <summary>Constatations, de la plus grave à la plus ordinaire.</summary>
    public static List<Constat> Lancer(InfosSysteme infos, Mesure? repos, Action<string> etape)
    {
        // Every check below fills this shared list. The final OrderByDescending ranks Probleme 3,
        // Attention 2, Info 1 and Ok 0. Because that sort is stable, the call order here also sets
        // the order of findings within one level.
        var l = new List<Constat>();

        etape("Températures au repos…");
        Temperatures(l, repos);

        etape("Périphériques et pilotes…");
        Peripheriques(l);
        PiloteGraphique(l, infos);

        etape("Journal de Windows (écrans bleus, erreurs matérielles)…");
        Journal(l);

        etape("Disques…");
        Disques(l, infos);
        Espace(l);

        etape("Mémoire vive…");
        Memoire(l, infos);

        etape("Batterie…");
        Batterie(l);

        etape("Connexion Internet…");
        Reseau(l);

        // Demarrage is the boot time, and a null value adds nothing. More than 14 days since boot
        // adds an Info finding with the day count truncated, so 20.9 days shows as 20.
        if (infos.Demarrage is { } d && (DateTime.Now - d).TotalDays > 14)
            l.Add(new(Niveau.Info, "Windows",
                $"Le PC n'a pas redémarré depuis {(int)(DateTime.Now - d).TotalDays} jours",
                "Le démarrage rapide de Windows garde le PC « allumé » même après Arrêter.",
                "Choisir Redémarrer de temps en temps aide Windows à finir ses mises à jour."));

        // Le principal d'abord
        return l.OrderByDescending(c => c.Niveau == Niveau.Probleme ? 3 : c.Niveau == Niveau.Attention ? 2 : c.Niveau == Niveau.Ok ? 0 : 1).ToList();
    }

    // ---------------------------------------------------------------------
    static void Temperatures(List<Constat> l, Mesure? m)
    {
        // Without an idle measurement no temperature finding is produced, not even the
        // unreadable-sensor warnings below.
        if (m is null) return;

        // At 80 °C or more the CPU is a Problem, from 65 to under 80 an Attention, and below that
        // Ok, so 70 °C lands in Attention. With no reading, the advice depends on whether the
        // process has administrator rights.
        if (m.CpuTemp is { } c)
        {
            if (c >= 80) l.Add(new(Niveau.Probleme, "Processeur", $"Processeur très chaud au repos : {c:0} °C",
                "Au repos, un processeur devrait être entre 30 et 60 °C.",
                "Nettoyer la poussière, vérifier que le ventilateur du processeur tourne et refaire la pâte thermique."));
            else if (c >= 65) l.Add(new(Niveau.Attention, "Processeur", $"Processeur un peu chaud au repos : {c:0} °C",
                "Normal si un programme travaille en arrière-plan, sinon c'est un signe de poussière ou de mauvais refroidissement.",
                "Fermer les programmes ouverts et regarder la page Températures."));
            else l.Add(new(Niveau.Ok, "Processeur", $"Température du processeur au repos : {c:0} °C"));
        }
        else if (!InfosSysteme.EstAdmin())
            l.Add(new(Niveau.Attention, "Processeur", "Température du processeur illisible",
                "Sans les droits d'administrateur, Windows cache la température du processeur.",
                "Relancer Diagnostic Facile avec un clic droit, « Exécuter en tant qu'administrateur »."));
        else
            l.Add(new(Niveau.Attention, "Processeur", "Température du processeur illisible",
                "Il faut le petit pilote gratuit PawnIO pour lire la température des processeurs.",
                "Page Températures : bouton « Installer le pilote des capteurs »."));

        // The GPU uses lower thresholds, 75 and 62. A missing GPU reading adds nothing, unlike the
        // CPU.
        if (m.GpuTemp is { } g)
        {
            if (g >= 75) l.Add(new(Niveau.Probleme, "Carte graphique", $"Carte graphique très chaude au repos : {g:0} °C",
                "Au repos, une carte graphique devrait rester sous 60 °C.",
                "Nettoyer les ventilateurs de la carte et vérifier qu'ils tournent."));
            else if (g >= 62) l.Add(new(Niveau.Attention, "Carte graphique", $"Carte graphique un peu chaude au repos : {g:0} °C",
                "Certaines cartes arrêtent leurs ventilateurs sous 60 °C : c'est voulu. Au-dessus, ce n'est pas normal au repos."));
            else l.Add(new(Niveau.Ok, "Carte graphique", $"Température de la carte graphique au repos : {g:0} °C"));
        }

        // Each named disk temperature is judged on its own: 70 °C or more is a Problem, 55 to
        // under 70 an Attention, and cooler disks add no entry.
        foreach (var (nom, t) in m.Disques)
        {
            if (t >= 70) l.Add(new(Niveau.Probleme, "Disques", $"{nom} est trop chaud : {t:0} °C",
                "Un disque au-dessus de 70 °C s'use plus vite et ralentit.",
                "Ajouter un dissipateur (SSD NVMe) ou mieux aérer le boîtier."));
            else if (t >= 55) l.Add(new(Niveau.Attention, "Disques", $"{nom} est chaud : {t:0} °C"));
        }
    }

    // ---------------------------------------------------------------------
    static void Peripheriques(List<Constat> l)
    {
        // n counts only the devices actually reported, so the Ok line appears when no device
        // errors or every erroring device was skipped.
        int n = 0;
        // The WMI filter already limits rows to devices whose Configuration Manager error code is
        // non-zero.
        foreach (var o in InfosSysteme.Wmi(
            "SELECT Name, ConfigManagerErrorCode, DeviceID FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0", "root\\cimv2"))
        {
            int code = Convert.ToInt32(o["ConfigManagerErrorCode"]);
            if (code == 22) continue; // désactivé à la main : choix volontaire
            // The DeviceID is used when the name is missing, and a fixed label when both are
            // missing.
            string nom = o["Name"]?.ToString() ?? o["DeviceID"]?.ToString() ?? "Périphérique inconnu";
            // Virtual display devices are skipped whatever their code.
            if (nom.Contains("Virtual Display", StringComparison.OrdinalIgnoreCase)) continue;
            // Common error codes get plain wording, and any other code is shown by its number.
            string cause = code switch
            {
                28 => "aucun pilote installé",
                10 => "ne peut pas démarrer",
                43 => "Windows l'a arrêté parce qu'il signale un problème",
                45 => "n'est plus branché",
                31 => "le pilote ne fonctionne pas",
                1 or 3 => "pilote abîmé ou mal installé",
                _ => $"code d'erreur {code}",
            };
            // Code 45 is dropped after the cause is computed, so it reaches neither the list nor
            // the count.
            if (code == 45) continue; // débranché : pas un défaut
            // Only code 43 is raised to Problem. Code 28 gets install advice, and every other code
            // gets the uninstall-and-restart advice.
            l.Add(new(code == 43 ? Niveau.Probleme : Niveau.Attention,
                "Périphériques", nom + " : " + cause,
                "",
                code == 28 ? "Installer le pilote depuis le site du fabricant ou Windows Update."
                           : "Ouvrir le Gestionnaire de périphériques, désinstaller l'appareil puis redémarrer."));
            n++;
        }
        if (n == 0) l.Add(new(Niveau.Ok, "Périphériques", "Tous les périphériques fonctionnent"));
    }

    /// <summary>
    /// Each adapter yields at most one finding.
    /// </summary>
    static void PiloteGraphique(List<Constat> l, InfosSysteme i)
    {
        foreach (var c in i.Cartes)
        {
            if (c.Nom.Contains("Virtual", StringComparison.OrdinalIgnoreCase)) continue;
            // Names containing "Basic" other than the Microsoft basic display driver are ignored.
            // That driver name itself is matched with exact case.
            if (c.Nom.Contains("Basic", StringComparison.OrdinalIgnoreCase) && !c.Nom.Contains("Microsoft Basic Display")) continue;
            // The Microsoft basic display driver means no vendor driver is installed, which is a
            // Problem. Otherwise a driver dated more than 365 days ago is an Attention, with its
            // age given in 30-day months, so 400 days shows as 13. Adapters with no driver date
            // add nothing.
            if (c.Nom.Contains("Microsoft Basic Display"))
                l.Add(new(Niveau.Probleme, "Carte graphique", "La carte graphique n'a pas de vrai pilote",
                    "Windows utilise son pilote de base : les jeux et les vidéos seront lents.",
                    "Installer le pilote NVIDIA, AMD ou Intel depuis le site du fabricant."));
            else if (c.DatePilote is { } d && (DateTime.Now - d).TotalDays > 365)
                l.Add(new(Niveau.Attention, "Carte graphique", $"Pilote de {c.Nom} vieux de {(int)((DateTime.Now - d).TotalDays / 30)} mois",
                    $"Pilote du {d:yyyy-MM-dd}.",
                    "Mettre à jour le pilote corrige souvent des plantages dans les jeux."));
        }
    }

    // ---------------------------------------------------------------------
    // Journal de Windows
    // ---------------------------------------------------------------------

    /// <summary>Compte les événements du journal des N derniers jours. Garde quelques exemples.</summary>
    static int Compter(string requete, int jours, out List<EventRecord> exemples, int maxExemples = 3)
    {
        // The out list is created before the try, so the caller gets a valid list even when the
        // log cannot be opened.
        exemples = new();
        int n = 0;
        try
        {
            // The window is given in milliseconds for the XPath timediff test and computed in
            // long, because 30 days is 2,592,000,000 ms, which is more than int.MaxValue.
            long ms = jours * 86400L * 1000L;
            // requete is placed inside System[...], so it must be a valid condition on System
            // elements such as Provider, EventID or Level.
            string xpath = $"*[System[{requete} and TimeCreated[timediff(@SystemTime) <= {ms}]]]";
            // Reading newest first makes the kept examples the most recent events.
            var query = new EventLogQuery("System", PathType.LogName, xpath) { ReverseDirection = true };
            using var r = new EventLogReader(query);
            EventRecord? e;
            while ((e = r.ReadEvent()) != null)
            {
                n++;
                // Kept examples stay open and belong to the caller, which must dispose them. Every
                // other record is disposed at once.
                if (exemples.Count < maxExemples) exemples.Add(e);
                else e.Dispose();
                // Counting stops once n reaches 5001, so the returned count never goes above that.
                if (n > 5000) break; // s'il y en a autant, c'est l'essentiel
            }
        }
        catch { /* journal illisible : on passera */ }
        // If opening or reading the log throws, the count reached so far is returned, which is 0
        // when the query itself fails.
        return n;
    }

    /// <summary>
    /// Joins the timestamps of the examples, newest first, skipping records without a creation
    /// time. It gives an empty string when none has one.
    /// </summary>
    static string Dates(List<EventRecord> ex) => string.Join(", ",
        ex.Where(e => e.TimeCreated.HasValue).Select(e => e.TimeCreated!.Value.ToString("yyyy-MM-dd HH:mm")));

    static void Journal(List<Constat> l)
    {
        // Écrans bleus
        int bsod = Compter("Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001", 30, out var ex);
        // Three or more blue-screen reports in 30 days make a Problem, and one or two an
        // Attention.
        if (bsod > 0)
        {
            // The first event property of each example is taken as the stop code. Unreadable or
            // empty values are dropped and duplicates are removed.
            string code = string.Join(", ", ex.Select(e =>
            {
                try { return e.Properties.Count > 0 ? e.Properties[0].Value?.ToString() ?? "" : ""; }
                catch { return ""; }
            }).Where(s => s != "").Distinct());
            l.Add(new(bsod >= 3 ? Niveau.Probleme : Niveau.Attention, "Windows",
                $"{bsod} écran(s) bleu(s) dans les 30 derniers jours",
                "Dernier(s) : " + Dates(ex) + "." + (code != "" ? " Code : " + code : ""),
                "Faire le test de la mémoire vive et le test de chauffe : les écrans bleus viennent souvent de la RAM, de la chaleur ou d'un pilote."));
        }
        else l.Add(new(Niveau.Ok, "Windows", "Aucun écran bleu dans les 30 derniers jours"));

        // Arrêts brusques
        int brusques = Compter("Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41", 30, out var ex2);
        // Kernel-Power event 41 marks a shutdown without a clean stop. No Ok line is added when
        // there are none.
        if (brusques > 0)
            l.Add(new(brusques >= 3 ? Niveau.Probleme : Niveau.Attention, "Alimentation",
                $"{brusques} arrêt(s) brusque(s) dans les 30 derniers jours",
                "Le PC s'est éteint sans passer par « Arrêter » : " + Dates(ex2) + ".",
                "Si ce n'était pas une panne de courant ou un bouton tenu enfoncé : surchauffe, bloc d'alimentation faible ou instabilité. Faire le test de chauffe."));

        // Erreurs matérielles du processeur (WHEA)
        int whea = Compter("Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (Level=1 or Level=2)", 30, out var ex3);
        // Levels 1 and 2 are critical and error entries, and level 3 is warnings. Both counts are
        // queried, but the serious one takes precedence. ex3b is kept only so it can be disposed
        // below.
        int corrige = Compter("Provider[@Name='Microsoft-Windows-WHEA-Logger'] and Level=3", 30, out var ex3b);
        if (whea > 0)
            l.Add(new(Niveau.Probleme, "Matériel", $"{whea} erreur(s) matérielle(s) grave(s) signalée(s) par le processeur",
                "Windows (WHEA) a noté des erreurs du processeur, de la mémoire ou du bus PCIe : " + Dates(ex3) + ".",
                "Retirer tout surcadençage (XMP/EXPO compris), mettre le BIOS à jour, puis faire les tests de mémoire et de chauffe."));
        else if (corrige > 0)
            l.Add(new(Niveau.Attention, "Matériel", $"{corrige} erreur(s) matérielle(s) corrigée(s)",
                "Le matériel a corrigé lui-même ces erreurs (souvent le bus PCIe). Ce n'est pas grave si c'est rare.",
                "Si ça revient souvent, mettre à jour le BIOS et les pilotes du chipset."));
        else l.Add(new(Niveau.Ok, "Matériel", "Aucune erreur matérielle dans le journal de Windows"));

        // Processeur bridé (il chauffe ou l'alimentation le limite)
        int bride = Compter("Provider[@Name='Microsoft-Windows-Kernel-Processor-Power'] and EventID=37", 30, out var ex6);
        // Any firmware slowdown event is an Attention, whatever the count.
        if (bride > 0)
            l.Add(new(Niveau.Attention, "Processeur", $"Le processeur a été ralenti {bride} fois par le micrologiciel",
                "La carte mère a bridé le processeur (chaleur ou alimentation) : " + Dates(ex6) + ".",
                "Vérifier le refroidissement et le bloc d'alimentation (ou le chargeur d'un portable)."));

        // Carte graphique
        int gpu = Compter("Provider[@Name='Display'] and EventID=4101", 30, out var ex4);
        // Display event 4101 counts graphics driver resets, and three or more make a Problem.
        if (gpu > 0)
            l.Add(new(gpu >= 3 ? Niveau.Probleme : Niveau.Attention, "Carte graphique",
                $"Le pilote graphique a cessé de répondre {gpu} fois",
                "Écran noir quelques secondes puis retour : " + Dates(ex4) + ".",
                "Mettre à jour le pilote, puis faire le test de chauffe de la carte graphique."));

        // Disque en panne annoncé par le contrôleur
        int diskErr = Compter("Provider[@Name='disk'] and (EventID=7 or EventID=11 or EventID=51 or EventID=153)", 30, out var ex5);
        // Five or more disk errors make a Problem, and fewer an Attention.
        if (diskErr > 0)
            l.Add(new(diskErr >= 5 ? Niveau.Probleme : Niveau.Attention, "Disques",
                $"{diskErr} erreur(s) de lecture ou d'écriture sur un disque",
                "Secteurs illisibles ou délais dépassés : " + Dates(ex5) + ".",
                "Sauvegarder tes fichiers importants dès maintenant, puis vérifier le câble ou le disque."));
        // Every example kept by Compter is disposed here, after all the Dates calls have read
        // their timestamps. Moving this earlier would have Dates read disposed records.
        foreach (var e in ex.Concat(ex2).Concat(ex3).Concat(ex3b).Concat(ex6).Concat(ex4).Concat(ex5)) e.Dispose();

        // Système de fichiers abîmé (chkdsk)
        var ntfs = new Dictionary<string, (int n, DateTime? du, DateTime? au)>();
        // NTFS event 55 is read here rather than through Compter, because its events are grouped
        // per volume with their first and last dates.
        try
        {
            long ms = 30L * 86400 * 1000;
            string xpath = $"*[System[(Provider[@Name='Ntfs'] or Provider[@Name='Microsoft-Windows-Ntfs']) and EventID=55 and TimeCreated[timediff(@SystemTime) <= {ms}]]]";
            var query = new EventLogQuery("System", PathType.LogName, xpath) { ReverseDirection = true };
            using var r = new EventLogReader(query);
            EventRecord? e; int n2 = 0;
            // The loop stops at 20,000 events. The using below disposes each record at the end of
            // its iteration.
            while ((e = r.ReadEvent()) != null && n2 < 20000)
            {
                using var ev = e;
                // The first property is taken as the volume name, or "?" when it is absent or
                // unreadable, so all such events share one group.
                string vol = "?"; try { vol = ev.Properties.Count > 0 ? ev.Properties[0].Value?.ToString() ?? "?" : "?"; } catch { }
                // Events arrive newest first, so the first event for a volume sets both dates.
                // Each later, older event moves du back while au keeps the newest time. For
                // example, events at 10:00, 09:00 and 08:00 give (3, 08:00, 10:00).
                if (ntfs.TryGetValue(vol, out var x)) ntfs[vol] = (x.n + 1, ev.TimeCreated, x.au); else ntfs[vol] = (1, ev.TimeCreated, ev.TimeCreated);
                n2++;
            }
        }
        catch { }
        // Each volume gets one finding, and three or more alerts make it a Problem.
        foreach (var (vol, (n, du, au)) in ntfs)
        {
            // Only a value shaped like "C:" is shown as a drive letter and gets a chkdsk command
            // naming it. Anything else gets generic wording.
            string lettre = vol.Length == 2 && vol[1] == ':' ? vol : "un des disques";
            l.Add(new(n >= 3 ? Niveau.Probleme : Niveau.Attention, "Disques",
                $"Le système de fichiers du lecteur {lettre} est abîmé ({n:N0} alerte{(n > 1 ? "s" : "")})",
                $"Windows a trouvé des fiches de fichiers corrompues, entre le {du:yyyy-MM-dd HH:mm} et le {au:yyyy-MM-dd HH:mm}. Des fichiers peuvent devenir illisibles.",
                lettre.EndsWith(':') ? $"Sauvegarder les fichiers importants de {lettre}, puis réparer : invite de commandes en administrateur, « chkdsk {lettre} /f ». Si ça revient, vérifier le disque et son câble."
                                     : "Sauvegarder tes fichiers, puis lancer « chkdsk /f » sur le lecteur touché."));
        }
    }

    // ---------------------------------------------------------------------
    static void Disques(List<Constat> l, InfosSysteme i)
    {
        // Each disk gets exactly one finding, chosen by the first matching test in this order:
        // failing health or state, warning health or degraded state, wear of 90 % or more, wear of
        // 70 % or more, read errors on an HDD, else Ok. A null wear or error count fails its
        // pattern.
        foreach (var d in i.Disques)
        {
            // Sante is compared as an exact French word, while Etat is matched by substring.
            if (d.Sante == "Mauvaise" || d.Etat.Contains("Défaillance") || d.Etat.Contains("Erreur"))
                l.Add(new(Niveau.Probleme, "Disques", d.Nom + " est en train de lâcher",
                    $"Santé : {d.Sante}, état : {d.Etat}.", "SAUVEGARDER TES FICHIERS TOUT DE SUITE et remplacer ce disque."));
            else if (d.Sante == "Avertissement" || d.Etat.Contains("Dégradé"))
                l.Add(new(Niveau.Attention, "Disques", d.Nom + " montre des signes d'usure",
                    $"Santé : {d.Sante}, état : {d.Etat}.", "Sauvegarder tes fichiers et prévoir son remplacement."));
            else if (d.Usure is >= 90)
                l.Add(new(Niveau.Probleme, "Disques", $"{d.Nom} est usé à {d.Usure} %",
                    "Un SSD a un nombre d'écritures limité.", "Prévoir son remplacement bientôt."));
            else if (d.Usure is >= 70)
                l.Add(new(Niveau.Attention, "Disques", $"{d.Nom} est usé à {d.Usure} %"));
            else if (d.ErreursLecture is > 0 && d.Type == "HDD")
                l.Add(new(Niveau.Attention, "Disques", $"{d.Nom} a eu {d.ErreursLecture} erreur(s) de lecture",
                    "", "Sauvegarder tes fichiers par précaution."));
            else
                l.Add(new(Niveau.Ok, "Disques", $"{d.Nom} est en bonne santé",
                    $"{d.Type} {d.Bus}, {d.TailleGo:0} Go" + (d.Usure is { } u ? $", usé à {d.Usure} %" : "") +
                    (d.HeuresAllume is > 0 ? $", {d.HeuresAllume} h d'utilisation" : "")));
        }
    }

    static void Espace(List<Constat> l)
    {
        // Only fixed drives that are ready are measured, so removable drives and drives with no
        // media are ignored.
        foreach (var lecteur in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            // p is the free percentage, and gLibres is the free space in GiB (1,073,741,824
            // bytes).
            double p = (double)lecteur.AvailableFreeSpace / lecteur.TotalSize * 100;
            double gLibres = lecteur.AvailableFreeSpace / 1_073_741_824.0;
            // Under 5 % or under 5 GiB free is a Problem. An Attention needs both under 12 % and
            // under 150 GiB. A 1 TB drive with 100 GiB free (about 10.7 %) is an Attention, while
            // a 2 TB drive with 200 GiB free (also about 10.7 %) adds nothing.
            if (p < 5 || gLibres < 5)
                l.Add(new(Niveau.Probleme, "Disques", $"Le disque {lecteur.Name.TrimEnd('\\')} est presque plein ({gLibres:0.#} Go libres)",
                    "Windows a besoin d'espace pour fonctionner et se mettre à jour.",
                    "Vider la corbeille, lancer le Nettoyage de disque et désinstaller ce qui ne sert plus."));
            else if (p < 12 && gLibres < 150)
                l.Add(new(Niveau.Attention, "Disques", $"Le disque {lecteur.Name.TrimEnd('\\')} se remplit ({gLibres:0} Go libres, {p:0} %)"));
        }
    }

    static void Memoire(List<Constat> l, InfosSysteme i)
    {
        // A zero total is treated as unknown and skipped. The 7.5 limit lets a total such as 7.8
        // pass without a warning.
        if (i.RamTotaleGo > 0 && i.RamTotaleGo < 7.5)
            l.Add(new(Niveau.Attention, "Mémoire", $"Peu de mémoire vive : {i.RamTotaleGo:0.#} Go",
                "Windows 11 et un navigateur demandent au moins 8 Go pour être à l'aise.",
                "Ajouter de la mémoire si la carte mère le permet."));
        // Only non-portable machines with exactly one module get this Info.
        if (i.Ram.Count == 1 && !i.Portable)
            l.Add(new(Niveau.Info, "Mémoire", "Un seul module de mémoire",
                "La mémoire fonctionne alors en simple canal, ce qui coûte de la vitesse dans les jeux.",
                "Deux modules identiques sont plus rapides qu'un seul gros."));
        foreach (var m in i.Ram)
        {
            // The configured speed is used when known, with the rated speed as the fallback when
            // it is zero.
            int conf = m.VitesseConfiguree > 0 ? m.VitesseConfiguree : m.Vitesse;
            // Vitesse indiquée par le module et vitesse dans son nom (ex. « 16.384 MHz DDR4 2666 »)
            int reelle = Math.Max(m.Vitesse, VitesseDansModele(m.Modele));
            // A module is flagged when its best known speed is more than 15 % above the running
            // speed. 2133 configured against 2666 in the name gives 2666 > 2452.95, so it is
            // flagged, while 3000 against 3200 is not.
            if (conf > 0 && reelle > conf * 1.15)
            {
                l.Add(new(Niveau.Attention, "Mémoire",
                    $"La mémoire tourne à {conf} MT/s au lieu de {reelle} MT/s",
                    $"Tes modules ({m.Modele}) sont faits pour aller plus vite : tu perds de la vitesse dans les jeux et les gros programmes.",
                    "Activer le profil XMP (Intel) ou EXPO/DOCP (AMD) dans le BIOS. Si le PC devient instable ensuite, refaire le test de la mémoire."));
                // Stops at the first slow module, so at most one such finding is added.
                break;
            }
        }
    }

    /// <summary>Vitesse inscrite dans le nom du module (« 16.384 MHz DDR4 2666 » → 2666).</summary>
    static int VitesseDansModele(string modele)
    {
        // The lookarounds keep only runs of exactly four digits, so in "16.384 MHz DDR4 2666" only
        // 2666 qualifies. A null model is treated as empty.
        foreach (Match m in Regex.Matches(modele ?? "", @"(?<!\d)(\d{4})(?!\d)"))
        {
            // A value counts only from 2400 to 9600 and ending in 00, 33 or 66, such as 3200 or
            // 2933. The first such value wins.
            int n = int.Parse(m.Groups[1].Value);
            // Les vitesses des mémoires commencent à 2400
            if (n >= 2400 && n <= 9600 && (n % 100 == 0 || n % 100 == 33 || n % 100 == 66)) return n;
        }
        // 0 means no speed was found, which leaves Math.Max in Memoire on the module's rated
        // speed.
        return 0;
    }

    static void Batterie(List<Constat> l)
    {
        // Any WMI or conversion failure leaves the report without a battery line.
        try
        {
            // Capacities are summed over every battery WMI reports, so several batteries are
            // judged together.
            long design = 0, full = 0;
            foreach (var o in InfosSysteme.Wmi("SELECT DesignedCapacity FROM BatteryStaticData", "root\\wmi"))
                design += Convert.ToInt64(o["DesignedCapacity"]);
            foreach (var o in InfosSysteme.Wmi("SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", "root\\wmi"))
                full += Convert.ToInt64(o["FullChargedCapacity"]);
            // With no battery or a zero capacity nothing is added, which also avoids dividing by
            // zero.
            if (design <= 0 || full <= 0) return;
            // Health is the full-charge capacity over the design capacity, capped at 100. 42,000
            // over 60,000 gives 70 %, an Attention, and below 50 is a Problem.
            double sante = Math.Min(100, full * 100.0 / design);
            if (sante < 50) l.Add(new(Niveau.Probleme, "Batterie", $"Batterie usée : {sante:0} % de sa capacité d'origine", "", "Remplacer la batterie."));
            else if (sante < 75) l.Add(new(Niveau.Attention, "Batterie", $"Batterie fatiguée : {sante:0} % de sa capacité d'origine"));
            else l.Add(new(Niveau.Ok, "Batterie", $"Batterie en bonne santé : {sante:0} % de sa capacité d'origine"));
        }
        catch { }
    }

    static void Reseau(List<Constat> l)
    {
        // tempos holds the round-trip times of successful replies. perdus counts failed statuses
        // and exceptions.
        var tempos = new List<long>();
        int perdus = 0;
        try
        {
            // If the Ping cannot be set up, the outer catch ends the check with no finding.
            using var ping = new Ping();
            // There are exactly ten attempts, which is why perdus * 10 below reads directly as a
            // percentage.
            for (int k = 0; k < 10; k++)
            {
                try
                {
                    // The DIAGNOSTIC_FACILE_PING environment variable can override the target, and
                    // each attempt waits up to 1500 ms.
                    var r = ping.Send(Environment.GetEnvironmentVariable("DIAGNOSTIC_FACILE_PING") ?? "1.1.1.1", 1500);
                    if (r.Status == IPStatus.Success) tempos.Add(r.RoundtripTime); else perdus++;
                }
                catch { perdus++; }
            }
        }
        catch { return; }
        // With no reply at all a single Attention is added and the check returns, so Average never
        // runs on an empty list.
        if (tempos.Count == 0) { l.Add(new(Niveau.Attention, "Internet", "Pas de réponse d'Internet",
            "Le PC n'est peut-être pas connecté.", "")); return; }
        double moy = tempos.Average();
        // Loss takes precedence over delay: 8 replies averaging 30 ms with 2 lost report 20 %
        // loss. With at most one loss, an average above 80 ms is an Attention.
        if (perdus >= 2) l.Add(new(Niveau.Attention, "Internet", $"Connexion instable : {perdus * 10} % des messages perdus", $"Délai moyen {moy:0} ms.",
            "Essayer avec un câble réseau ou plus près du routeur."));
        else if (moy > 80) l.Add(new(Niveau.Attention, "Internet", $"Connexion lente à répondre : {moy:0} ms", "",
            "Pour les jeux en ligne, sous 40 ms c'est bien."));
        else l.Add(new(Niveau.Ok, "Internet", $"Connexion Internet correcte : {moy:0} ms"));
    }
}
