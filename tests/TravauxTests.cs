/*
 * Runs each of the program's jobs once, briefly, against the sample windows.xml that the
 * constructor selects. Some tests call the job classes directly. Others start DiagnosticFacile.exe
 * under mono through Outils.Programme, which allows three minutes and checks for exit code 0.
 * Sensor readings come from a copied sysfs-like tree named by SENSORS_ROOT, and temporary folders
 * come from Outils.DossierTemporaire.
 */
using LibreHardwareMonitor.Hardware;

namespace DiagnosticFacile.Tests;

/// Un test court par travail du programme, par son propre code.
public class TravauxTests
{
    public TravauxTests() => Outils.Pc();

    [Fact]
    public void Apercu_ecrit_une_image_de_chaque_page()
    {
        string d = Outils.DossierTemporaire();
        // /apercu must write a non-empty PNG for each of the six pages into the given folder.
        Assert.Equal(0, Outils.Programme("/apercu", d));
        foreach (var page in new[] { "accueil", "temperatures", "chauffe", "memoire", "disques", "bilan" })
            Assert.True(new FileInfo(Path.Combine(d, page + ".png")).Length > 0, page);
    }

    [Fact]
    public void Inventaire_lit_le_pc_decrit()
    {
        var i = InfosSysteme.Lire();
        var lignes = i.Lignes().ToList();
        // These expected lines come straight from the sample description of the PC.
        Assert.Contains(("Windows", "Windows 11 Famille (version 26100)"), lignes);
        Assert.Contains(("Processeur", "AMD Ryzen 5 5600X 6-Core Processor (6 cœurs, 12 fils, 3.7 GHz de base)"), lignes);
        Assert.Contains(("Mémoire vive", "32 Go en 2 module(s) à 3200 MT/s"), lignes);
        Assert.Contains(lignes, l => l.Nom == "Allumé depuis");
        Assert.Equal(2, lignes.Count(l => l.Nom == "Disque"));
        var ssd = i.Disques[0];
        // Disks[0] is the NVMe SSD, and its health, wear and hours must be carried through as
        // read.
        Assert.Equal(("SSD", "NVMe", "Bonne", "OK", 38, 3, 4180L), (ssd.Type, ssd.Bus, ssd.Sante, ssd.Etat, ssd.Temperature, ssd.Usure, ssd.HeuresAllume));
    }

    [Fact]
    public void Capteurs_lisent_les_puces_et_gardent_min_et_max()
    {
        // Une copie de l'arbre préparé, pour y changer une température entre deux lectures.
        string racine = Outils.DossierTemporaire();
        foreach (var f in Directory.GetFiles(Path.Combine(Outils.Dossier, "data", "capteurs"), "*", SearchOption.AllDirectories))
        {
            // Cutting off the source root keeps each file's relative path under the new root.
            string cible = racine + f.Substring(Path.Combine(Outils.Dossier, "data", "capteurs").Length);
            Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
            File.Copy(f, cible);
        }
        // Capteurs reads under this root; the finally clears the variable so other tests read
        // nothing from it.
        Environment.SetEnvironmentVariable("SENSORS_ROOT", racine);
        try
        {
            using var c = new Capteurs();
            c.Ouvrir();
            var m = c.Lire();
            Assert.True(c.Ouvert);
            Assert.Equal((45f, 52f, 61f, 58f), (m.CpuTemp, m.GpuTemp, m.GpuPointChaud, m.GpuMemTemp));
            Assert.Equal((3850f, 4000f, 50.0), (m.CpuFreq, m.CpuFreqMax, Math.Round(m.RamCharge!.Value, 1)));
            Assert.Contains(("Samsung SSD 980 1TB", 38.85f), m.Disques);
            Assert.Equal(new[] { 0f, 870f, 1150f }, m.Ventilos.Select(v => v.Rpm).OrderBy(r => r));
            Assert.Equal(" °C", Capteurs.Unite(m.Tous.First(t => t.Nom == "Core (Tctl/Tdie)").Type));

            // hwmon temperatures are in millidegrees, so 60000 means 60 °C; the minimum stays at
            // the 45 °C from the first read.
            File.WriteAllText(Path.Combine(racine, "sys/class/hwmon/hwmon0/temp1_input"), "60000");
            var tctl = c.Lire().Tous.First(t => t.Nom == "Core (Tctl/Tdie)");
            Assert.Equal((60f, 45f, 60f), (tctl.Valeur!.Value, tctl.Min!.Value, tctl.Max!.Value));
            // After the reset, the next read is the only sample, so minimum and maximum both equal
            // 50 °C.
            c.ReinitialiserMinMax();
            File.WriteAllText(Path.Combine(racine, "sys/class/hwmon/hwmon0/temp1_input"), "50000");
            tctl = c.Lire().Tous.First(t => t.Nom == "Core (Tctl/Tdie)");
            Assert.Equal((50f, 50f), (tctl.Min!.Value, tctl.Max!.Value));
        }
        finally { Environment.SetEnvironmentVariable("SENSORS_ROOT", null); }
    }

    [Fact]
    public void Chauffe_du_processeur_verifie_ses_calculs()
    {
        var s = new StressCpu();
        // Two threads run for three seconds, which must finish rounds with no calculation error
        // and stop cleanly.
        s.Demarrer(2);
        Thread.Sleep(3000);
        s.Arreter();
        Assert.Equal(2, s.NbFils);
        Assert.True(s.Tours > 0);
        Assert.Equal(0, s.Erreurs);
        Assert.False(s.Actif);
    }

    [Fact]
    public void Chauffe_de_la_carte_graphique_compte_des_lots()
    {
        var s = new StressGpu();
        s.Demarrer();
        // Sur le processeur qui remplace la carte, l'étalonnage prend une trentaine de secondes.
        for (int i = 0; i < 120 && s.Lots == 0; i++) Thread.Sleep(1000);
        s.Arreter();
        Assert.True(s.Lots > 0);
        Assert.Equal(0, s.Erreurs);
        Assert.Null(s.Erreur);
        Assert.Equal(StressGpu.MeilleureCarte()!.Name, s.NomCarte);
    }

    [Fact]
    public void Test_de_la_memoire_vive_sans_erreur()
    {
        Assert.True(TestRam.GoLibres() > 0.5);
        // The record compares equal only if the size, the pass count and the error count match;
        // Secondes is copied from the result because it varies.
        var r = TestRam.Lancer(0.5, 1, (_, _) => { }, CancellationToken.None);
        Assert.Equal(new ResultatRam(0.5, 1, 0, r.Secondes, null), r);
    }

    [Fact]
    public void Test_de_la_memoire_video_sans_erreur()
    {
        var r = TestVram.Lancer((_, _) => { }, CancellationToken.None);
        Assert.Equal(new ResultatVram(0.5, 0, StressGpu.MeilleureCarte()!.Name, null), r);
    }

    [Fact]
    public void Test_de_vitesse_du_disque()
    {
        string d = Outils.DossierTemporaire();
        // A 64 MB run must measure write, read and 4K speeds and then remove its file.
        var r = TestDisque.Lancer(d, 64, (_, _) => { }, CancellationToken.None);
        Assert.Null(r.Erreur);
        Assert.True(r.EcritureMo > 0 && r.LectureMo > 0 && r.Iops4k > 0);
        Assert.Empty(Directory.GetFileSystemEntries(d));
    }

    [Fact]
    public void Bilan_trouve_les_pannes_du_pc()
    {
        var infos = Outils.PcEnPanne();
        var etapes = new List<string>();
        var l = Bilan.Lancer(infos, new Mesure { CpuTemp = 50 }, etapes.Add);
        // The step callback is called once per step, seven times in all.
        Assert.Equal(7, etapes.Count);
        Assert.Contains(l, c => c.Niveau == Niveau.Probleme && c.Titre == "3 écran(s) bleu(s) dans les 30 derniers jours");
        // The ping time after the colon varies, so the expected title is rebuilt from the actual
        // one.
        Assert.Contains(l, c => c.Niveau == Niveau.Ok && c.Titre == "Connexion Internet correcte : " + c.Titre.Split(':')[1].Trim());
        // Le plus grave d'abord.
        Assert.Equal(l.OrderByDescending(c => c.Niveau == Niveau.Ok ? 0 : c.Niveau == Niveau.Info ? 1 : (int)c.Niveau).ToList(), l);
    }

    [Fact]
    public void Rapport_html_reprend_le_pc_et_les_constats()
    {
        var infos = InfosSysteme.Lire();
        // Le .NET Framework écrit les lettres accentuées en entités : on compare le texte décodé.
        string html = System.Net.WebUtility.HtmlDecode(Rapport.Html(infos, [new(Niveau.Probleme, "Disques", "Disque abîmé")], [], [new(Niveau.Ok, "RAM", "Aucune erreur")], []));
        Assert.Contains("<b>1 problème(s) et 0 point(s) à surveiller</b>", html);
        Assert.Contains("<tr><td>BIOS</td><td>3607 (2025-03-07)</td></tr>", html);
        Assert.Contains("<h2>Bilan</h2><div class=\"c\" style=\"border-left-color:#e04050\"><b>Disque abîmé</b></div>", html);
        Assert.Contains("<h2>Mémoire</h2>", html);
    }

    [Fact]
    public void Essai_ecrit_son_rapport_texte_et_html()
    {
        string f = Path.Combine(Outils.DossierTemporaire(), "essai.txt");
        // /essai writes the text log to the given file and an HTML report beside it, with the
        // .html extension.
        Assert.Equal(0, Outils.Programme("/essai", f));
        string texte = File.ReadAllText(f);
        Assert.DoesNotContain("ERREUR", texte);
        Assert.Contains("VRAM : 0.5 Go, 0 erreurs", texte);
        Assert.Contains("] FIN", texte);
        Assert.Contains("Rapport de Diagnostic Facile", File.ReadAllText(Path.ChangeExtension(f, ".html")));
    }
}
