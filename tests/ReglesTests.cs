using System.Net;
using ComputeSharp;

namespace DiagnosticFacile.Tests;

/// Les règles sur lesquelles reposent les travaux : constats du bilan et leurs niveaux,
/// lignes de l'inventaire, rapport, comptage des erreurs et refus des tests.
public class ReglesTests
{
    /// <summary>
    /// When absent.xml is not there, PcDecrit.Lire returns null, so every WMI query and every event
    /// log comes back empty.
    /// </summary>
    public ReglesTests() => Outils.Pc("absent.xml");

    /// <summary>
    /// Assert.Single fails on zero matches and on several, so each lookup also proves that a title
    /// is produced exactly once.
    /// </summary>
    static Constat Trouve(List<Constat> l, string titre) => Assert.Single(l, c => c.Titre == titre);

    [Fact]
    public void Temperatures_au_repos_selon_leurs_seuils()
    {
        // Disks are checked on three sides of the thresholds: 72 °C is a problem, 60 °C a warning,
        // and 40 °C produces no finding at all.
        var l = Bilan.Lancer(new InfosSysteme(), new Mesure { CpuTemp = 85, GpuTemp = 65, Disques = [("A", 72), ("B", 60), ("C", 40)] }, _ => { });
        Assert.Equal(Niveau.Probleme, Trouve(l, "Processeur très chaud au repos : 85 °C").Niveau);
        Assert.Equal(Niveau.Attention, Trouve(l, "Carte graphique un peu chaude au repos : 65 °C").Niveau);
        Assert.Equal(Niveau.Probleme, Trouve(l, "A est trop chaud : 72 °C").Niveau);
        Assert.Equal(Niveau.Attention, Trouve(l, "B est chaud : 60 °C").Niveau);
        Assert.DoesNotContain(l, c => c.Titre.StartsWith("C "));

        // Here the two parts swap sides: 70 °C is only a warning for the processor, while 80 °C is
        // a problem for the graphics card.
        l = Bilan.Lancer(new InfosSysteme(), new Mesure { CpuTemp = 70, GpuTemp = 80 }, _ => { });
        Assert.Equal(Niveau.Attention, Trouve(l, "Processeur un peu chaud au repos : 70 °C").Niveau);
        Assert.Equal(Niveau.Probleme, Trouve(l, "Carte graphique très chaude au repos : 80 °C").Niveau);

        l = Bilan.Lancer(new InfosSysteme(), new Mesure { CpuTemp = 50, GpuTemp = 50 }, _ => { });
        Assert.Equal(Niveau.Ok, Trouve(l, "Température du processeur au repos : 50 °C").Niveau);
        Assert.Equal(Niveau.Ok, Trouve(l, "Température de la carte graphique au repos : 50 °C").Niveau);

        // Sans température du processeur : un avertissement ; sans mesure du tout : rien.
        l = Bilan.Lancer(new InfosSysteme(), new Mesure(), _ => { });
        Assert.Equal(Niveau.Attention, Trouve(l, "Température du processeur illisible").Niveau);
        // A null Mesure means no sensor reading was taken, unlike an empty one, so no finding is
        // made in the Processeur category.
        Assert.DoesNotContain(Bilan.Lancer(new InfosSysteme(), null, _ => { }), c => c.Categorie == "Processeur");
    }

    [Fact]
    public void Chaque_panne_du_pc_a_son_constat_et_son_niveau()
    {
        // PcEnPanne fills its dates relative to the current time, so the 30-day windows hold
        // whenever the test runs.
        var l = Bilan.Lancer(Outils.PcEnPanne(), null, _ => { });
        var pieces = new (Niveau, string)[]
        {
            (Niveau.Attention, "Contrôleur de communication simple PCI : aucun pilote installé"),
            (Niveau.Probleme, "3 écran(s) bleu(s) dans les 30 derniers jours"),
            (Niveau.Attention, "2 arrêt(s) brusque(s) dans les 30 derniers jours"),
            (Niveau.Probleme, "1 erreur(s) matérielle(s) grave(s) signalée(s) par le processeur"),
            (Niveau.Probleme, "Le système de fichiers du lecteur C: est abîmé (3 alertes)"),
            (Niveau.Probleme, "WDC WD10SPZX-08Z10 est en train de lâcher"),
            (Niveau.Probleme, "SAMSUNG MZVLB256HAHQ est usé à 92 %"),
            (Niveau.Attention, "La mémoire tourne à 2133 MT/s au lieu de 3200 MT/s"),
            (Niveau.Attention, "Batterie fatiguée : 60 % de sa capacité d'origine"),
            (Niveau.Info, "Le PC n'a pas redémarré depuis 20 jours"),
        };
        foreach (var (niveau, titre) in pieces) Assert.Equal(niveau, Trouve(l, titre).Niveau);
        // This title ends with the driver's age, which changes with the current date, so only its
        // prefix is matched.
        Assert.Single(l, c => c.Niveau == Niveau.Attention && c.Titre.StartsWith("Pilote de Intel(R) UHD Graphics 620 vieux de"));
        // pieces[1] is the blue-screen finding; its detail lists the stop codes read from the
        // event data.
        Assert.Contains("Code : 0x000000d1, 0x0000007e", Trouve(l, pieces[1].Item2).Detail);
        Assert.Contains("« chkdsk C: /f »", Trouve(l, pieces[4].Item2).Conseil);
        Assert.Equal("Santé : Mauvaise, état : Dégradé, Défaillance prévue.", Trouve(l, pieces[5].Item2).Detail);
        // Un périphérique désactivé à la main, une erreur WHEA corrigée qui côtoie une grave et un
        // écran bleu de plus de 30 jours ne comptent pas ; deux modules ne font pas de simple canal.
        Assert.DoesNotContain(l, c => c.Titre.StartsWith("Lecteur de cartes") || c.Titre.Contains("corrigée") || c.Titre == "Un seul module de mémoire");
    }

    /// <summary>
    /// With no description of the PC, the inventory must still format, and every count of zero must
    /// turn into an OK finding rather than an error.
    /// </summary>
    [Fact]
    public void Sans_description_du_pc_inventaire_vide_et_bilan_sans_erreur()
    {
        var i = InfosSysteme.Lire();
        Assert.Equal("", i.Windows);
        Assert.Contains(("Mémoire vive", "0 Go en 0 module(s)"), i.Lignes());
        Assert.DoesNotContain(i.Lignes(), l => l.Nom is "Disque" or "Allumé depuis" or "Carte graphique");
        var l = Bilan.Lancer(i, null, _ => { });
        Assert.Equal(Niveau.Ok, Trouve(l, "Tous les périphériques fonctionnent").Niveau);
        Assert.Equal(Niveau.Ok, Trouve(l, "Aucun écran bleu dans les 30 derniers jours").Niveau);
        Assert.Equal(Niveau.Ok, Trouve(l, "Aucune erreur matérielle dans le journal de Windows").Niveau);
    }

    [Fact]
    public void Internet_repond_ou_ne_repond_pas()
    {
        // The Outils static constructor sets the ping target to the loopback address, so this
        // check needs no network.
        Assert.Single(Bilan.Lancer(new InfosSysteme(), null, _ => { }), c => c.Niveau == Niveau.Ok && c.Titre.StartsWith("Connexion Internet correcte : "));
        // Names under .invalid never resolve, so the ping fails; the finally restores the loopback
        // target for the tests that follow.
        Environment.SetEnvironmentVariable("DIAGNOSTIC_FACILE_PING", "hote.invalid");
        try { Assert.Equal(Niveau.Attention, Trouve(Bilan.Lancer(new InfosSysteme(), null, _ => { }), "Pas de réponse d'Internet").Niveau); }
        finally { Environment.SetEnvironmentVariable("DIAGNOSTIC_FACILE_PING", "127.0.0.1"); }
    }

    [Fact]
    public void Durees_et_dates_de_l_inventaire()
    {
        // Durations of a day or more drop the minutes (1 d 3 h 20 min gives "1 j 3 h"); shorter
        // ones pad the minutes to two digits or show seconds.
        Assert.Equal("1 j 3 h", InfosSysteme.Duree(new TimeSpan(1, 3, 20, 0)));
        Assert.Equal("2 h 05 min", InfosSysteme.Duree(new TimeSpan(2, 5, 0)));
        Assert.Equal("0 min 45 s", InfosSysteme.Duree(TimeSpan.FromSeconds(45)));
        // DateWmi returns local time, so converting it back to UTC must give the instant written
        // with a zero offset.
        Assert.Equal(new DateTime(2024, 3, 1), InfosSysteme.DateWmi("20240301000000.000000+000")?.ToUniversalTime());
        Assert.Null(InfosSysteme.DateWmi("pas une date"));
        Assert.Null(InfosSysteme.DateWmi(""));
    }

    [Fact]
    public void Rapport_resume_echappe_et_omet_les_sections_vides()
    {
        var i = new InfosSysteme { NomPc = "<PC>" };
        // The report may write accented letters as entities, so the summary is compared after
        // decoding.
        string Resume(Constat c) => WebUtility.HtmlDecode(Rapport.Html(i, [c], [], [], []));
        Assert.Contains("<b>Aucun problème grave, 1 point(s) à surveiller</b>", Resume(new(Niveau.Attention, "Disques", "Presque plein")));
        Assert.Contains("<b>Tout va bien</b>", Resume(new(Niveau.Ok, "Disques", "Bon")));
        // Constats from separate lists are summed: two problems from the first two lists and one
        // warning from the third.
        Assert.Contains("<b>2 problème(s) et 1 point(s) à surveiller</b>",
            WebUtility.HtmlDecode(Rapport.Html(i, [new(Niveau.Probleme, "A", "a")], [new(Niveau.Probleme, "B", "b")], [new(Niveau.Attention, "C", "c")], [])));

        // The five-argument Constat carries a category, a title, a detail and an empty advice. The
        // checks below expect the title and detail to be escaped, no advice block, and no sections
        // for the empty lists.
        string html = Rapport.Html(i, [new(Niveau.Info, "X", "<script>", "d & e", "")], [], [], []);
        Assert.Contains("&lt;PC&gt;", html);
        Assert.Contains("<b>&lt;script&gt;</b><div class=\"d\">d &amp; e</div></div>", html);
        Assert.DoesNotContain("class=\"k\"", html);
        Assert.DoesNotContain("<h2>Test de chauffe</h2>", html);
        Assert.DoesNotContain("<h2>Disques</h2>", html);
    }

    [Fact]
    public void Verification_de_la_memoire_video_compte_chaque_case_fausse()
    {
        var carte = StressGpu.MeilleureCarte()!;
        // The error counter is not reset between the two checks, so the asserted 2 covers the
        // intact pass plus both corrupted cells.
        using var tampon = carte.AllocateReadWriteBuffer<uint>(8192);
        using var erreurs = carte.AllocateReadWriteBuffer<int>(1);
        carte.For(8192, new ShaderRemplirVram(tampon, 42, 0));
        carte.For(8192, new ShaderVerifierVram(tampon, erreurs, 42, 0));
        // One cell gets a single flipped bit and another is zeroed, so each kind of damage must be
        // counted once.
        tampon[5] ^= 1; tampon[8000] = 0;
        carte.For(8192, new ShaderVerifierVram(tampon, erreurs, 42, 0));
        var n = new int[1];
        erreurs.CopyTo(n);
        Assert.Equal(2, n[0]);
    }

    [Fact]
    public void Test_de_la_memoire_vive_s_arrete_sur_demande()
    {
        var arret = new CancellationTokenSource();
        // Cancelling on the first progress message of pass 1 of 4 must stop the test quickly and
        // still report the size tried, with no errors.
        var r = TestRam.Lancer(0.25, 4, (texte, _) => { if (texte.StartsWith("Passe 1/4")) arret.Cancel(); }, arret.Token);
        Assert.Equal((0.25, 0L, "Arrêté avant la fin."), (r.GoTestes, r.Erreurs, r.Erreur));
        Assert.True(r.Secondes < 5);
        Assert.Equal("Pas assez de mémoire libre.", TestRam.Lancer(1, 1, (_, _) => { }, new CancellationToken(true)).Erreur);
    }

    [Fact]
    public void Test_du_disque_refuse_sans_place_et_s_arrete_sur_demande()
    {
        string d = Outils.DossierTemporaire();
        // Asking for all of the free space, converted from bytes to MiB by the shift, must be
        // refused.
        Assert.Equal("Pas assez d'espace libre sur ce disque.",
            TestDisque.Lancer(d, (int)(new DriveInfo(d).AvailableFreeSpace >> 20), (_, _) => { }, CancellationToken.None).Erreur);
        // An already-cancelled token yields zero measurements, and the folder must be left with no
        // test file.
        Assert.Equal(new ResultatDisque(d, 0, 0, 0, "Arrêté."), TestDisque.Lancer(d, 64, (_, _) => { }, new CancellationToken(true)));
        Assert.Empty(Directory.GetFileSystemEntries(d));
    }

    [Fact]
    public void Capteurs_non_ouverts_donnent_une_mesure_vide()
    {
        // Lire is called without Ouvrir, so Ouvert stays false and the measure is empty.
        using var c = new Capteurs();
        var m = c.Lire();
        Assert.False(c.Ouvert);
        Assert.Equal((null, 0, 0), (m.CpuTemp, m.Tous.Count, m.Ventilos.Count));
    }
}
