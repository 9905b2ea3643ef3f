/*
 * Runs a hardware-diagnostics window with a left navigation bar and six pages. The constructor
 * sets the display scale, reads the system info and builds every page, which stores its tiles,
 * graphs and grids in fields. Only then does it start a background thread that reads the sensors
 * about once a second and posts each reading to `Recevoir` on the UI thread. `Recevoir` refreshes
 * the live tiles and graphs and drives the burn test through `MajChauffe`, which also applies the
 * safety stops. The RAM, VRAM and disk tests run on the thread pool and report progress back, and
 * each second click of their button cancels them through a `CancellationTokenSource` field. Every
 * test leaves its findings in a `Constat` list, and the full check merges these lists; it waits
 * for its own burn test through a `TaskCompletionSource` that `ArreterChauffe` completes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DiagnosticFacile;

/// <summary>
/// La fenêtre du programme : barre de navigation à gauche, une page par thème.
///
/// Tout est construit en C# pur. Les dimensions sont données en pixels
/// logiques ; Theme.Scale les passe à l'échelle de l'écran au lancement.
/// </summary>
public class FenetrePrincipale : Form
{
    public const string NomProgramme = "Diagnostic Facile";
    public static readonly string Version = typeof(FenetrePrincipale).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0";

    // Seuils d'arrêt de sécurité pendant le test de chauffe.
    private const float ArretCpu = 99f, ArretGpu = 95f, ArretPointChaud = 110f;

    /// <summary>
    /// Opened by the sensor thread in `BoucleCapteurs` and disposed in `OnFormClosing`;
    /// `ReinitialiserMinMax` is also called on it from the thread pool.
    /// </summary>
    private readonly Capteurs capteurs = new();
    /// <summary>
    /// The `Actif` flags of these two workers are how the whole form decides whether a burn test is
    /// running; no separate flag exists.
    /// </summary>
    private readonly StressCpu stressCpu = new();
    private readonly StressGpu stressGpu = new();
    private readonly Icon icone;
    /// <summary>
    /// True only when building screenshots: the sensor thread, the driver banner, the sensor grid
    /// and the administrator warning are all skipped.
    /// </summary>
    private readonly bool apercu;
    /// <summary>
    /// Written by the UI thread on close and read by the sensor thread's loop; `volatile` makes the
    /// background loop see the change without caching the old value.
    /// </summary>
    private volatile bool fermeture;
    /// <summary>
    /// The latest reading. It fills the sensor grid right away when that page opens, and the full
    /// check passes it on as the resting values taken before any burn test.
    /// </summary>
    private Mesure? derniere;
    private readonly Panel contenu, barreGauche;
    /// <summary>
    /// Keyed by the same page ids used in `nav`, in `Afficher` and in the buttons' handlers; a
    /// mistyped id would simply hide every page.
    /// </summary>
    private readonly Dictionary<string, Control> pages = new();
    private readonly List<(Button bouton, string page)> nav = new();
    private InfosSysteme infos = new();
    /// <summary>
    /// Only the value "temperatures" is tested, so the sensor grid is rebuilt only while it is
    /// visible.
    /// </summary>
    private string pageActuelle = "";

    // --- Accueil ---
    private Tuile tAccCpu = null!, tAccGpu = null!, tAccFreq = null!, tAccRam = null!;
    /// <summary>
    /// Every field below marked `null!` is assigned by one of the `Page…` builders in the
    /// constructor before the sensor thread can reach it.
    /// </summary>
    private TableLayoutPanel tableInfos = null!;

    // --- Températures ---
    private Tuile tTmpCpu = null!, tTmpGpu = null!, tTmpDisque = null!, tTmpVentilo = null!;
    private Graphique gTemp = null!;
    private DataGridView grilleCapteurs = null!;
    private Panel bandeauPilote = null!;

    // --- Chauffe ---
    private Choix choixChauffe = null!, choixDuree = null!;
    private Bouton btnChauffe = null!;
    private Tuile tChCpu = null!, tChFreq = null!, tChWatts = null!;
    private Tuile tChGpu = null!, tChPointChaud = null!, tChGpuCharge = null!, tChTemps = null!, tChErreurs = null!;
    private Graphique gChTemp = null!, gChCharge = null!;
    private FlowLayoutPanel verdictChauffe = null!;
    private Label lblChauffe = null!;
    /// <summary>
    /// Start time of the current burn test; the elapsed time of each sample is measured from it.
    /// </summary>
    private DateTime debutChauffe;
    private TimeSpan dureeChauffe;
    /// <summary>
    /// Which parts the current or last burn test loaded; `VerdictChauffe` reports only on these.
    /// </summary>
    private bool chauffeCpu, chauffeGpu;
    /// <summary>
    /// Null while running or after a normal end at the chosen duration; otherwise the message shown
    /// as the first finding. Safety messages all begin with "Arrêt de sécurité", and the verdict
    /// relies on that prefix.
    /// </summary>
    private string? raisonArret;
    /// <summary>
    /// One entry per sensor reading taken while a test runs: seconds since the start and the
    /// reading. Cleared at each start and read by the verdict.
    /// </summary>
    private readonly List<(double t, Mesure m)> echantillons = new();
    /// <summary>
    /// Replaced at each start and completed by `ArreterChauffe`, so the full check can await the
    /// end of its burn test.
    /// </summary>
    private TaskCompletionSource? chauffeFinie;

    // --- Mémoire ---
    private Bouton btnRam = null!, btnVram = null!;
    private Choix choixRamGo = null!, choixRamPasses = null!;
    private Jauge jaugeRam = null!, jaugeVram = null!;
    private Label lblRam = null!, lblVram = null!;
    private FlowLayoutPanel resRam = null!;
    /// <summary>
    /// Non-null exactly while the matching test runs; the same button then cancels it instead of
    /// starting another.
    /// </summary>
    private CancellationTokenSource? arretRam, arretVram;
    /// <summary>
    /// Shared by the RAM and VRAM tests, each replacing only its own entries by `Categorie` ("RAM"
    /// or "VRAM").
    /// </summary>
    private List<Constat> constatsMemoire = new();

    // --- Disques ---
    private DataGridView grilleDisques = null!, grilleVitesses = null!;
    private Choix choixLecteur = null!, choixTailleDisque = null!;
    private Bouton btnDisque = null!;
    private Jauge jaugeDisque = null!;
    private Label lblDisque = null!;
    private CancellationTokenSource? arretDisque;
    private List<Constat> constatsDisques = new();

    // --- Bilan ---
    private Bouton btnBilan = null!, btnRapport = null!;
    private CheckBox caseChauffeBilan = null!;
    private Label lblBilan = null!, lblResume = null!;
    private FlowLayoutPanel resBilan = null!;
    /// <summary>
    /// Kept between runs, so the full check and the report show the latest findings of each kind
    /// even from earlier tests.
    /// </summary>
    private List<Constat> constatsBilan = new(), constatsChauffe = new();
    /// <summary>
    /// Blocks a second full check while one is running, including clicks from the home page button.
    /// </summary>
    private bool bilanEnCours;

    public FenetrePrincipale(bool apercu = false)
    {
        this.apercu = apercu;
        // Must run before any `Theme.Scale` call below, since every size is scaled by this factor;
        // a 144 dpi screen gives 1.5, so `Theme.Scale(1180)` would be about 1770 pixels.
        using (var g = CreateGraphics()) Theme.Echelle = g.DpiX / 96f;

        // Loads the icon from the embedded resource named "logo.ico"; the same `Icon` object is
        // kept in a field.
        icone = new Icon(typeof(FenetrePrincipale).Assembly.GetManifestResourceStream("logo.ico")!);
        Text = NomProgramme;
        Icon = icone;
        // Scaling is done by hand through `Theme.Scale`, so WinForms' own automatic scaling is
        // turned off to avoid scaling twice.
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Fond;
        ForeColor = Theme.Texte;
        Font = Theme.Police(9.5f);
        Size = new Size(Theme.Scale(1180), Theme.Scale(800));
        MinimumSize = new Size(Theme.Scale(900), Theme.Scale(600));
        StartPosition = FormStartPosition.CenterScreen;

        contenu = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Fond };
        barreGauche = new Panel { Dock = DockStyle.Left, BackColor = Theme.Barre };
        // Read before the pages are built, because the home page lists `infos.Lignes()` and the
        // disk page lists `infos.Disques`.
        infos = InfosSysteme.Lire();

        ConstruireBarreGauche();
        // WinForms docks controls in reverse order of addition, so the left bar, added last, takes
        // its edge first and the filling panel gets what remains.
        Controls.Add(contenu);
        Controls.Add(barreGauche);

        // Each builder assigns the tile, graph and grid fields that `Recevoir` updates, so all of
        // them must run before the sensor thread starts.
        pages["accueil"] = PageAccueil();
        pages["temperatures"] = PageTemperatures();
        pages["chauffe"] = PageChauffe();
        pages["memoire"] = PageMemoire();
        pages["disques"] = PageDisques();
        pages["bilan"] = PageBilan();
        // All pages live in the same panel and stay created; switching pages only toggles
        // `Visible`.
        foreach (var p in pages.Values) { p.Visible = false; contenu.Controls.Add(p); }
        Afficher("accueil");

        // Started last, once every field used by `Recevoir` exists; as a background thread it does
        // not keep the process alive after the window closes.
        if (!apercu)
            new Thread(BoucleCapteurs) { IsBackground = true, Name = "Capteurs" }.Start();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Needs the window handle, which exists only from this point, to switch the title bar to
        // the dark style.
        Theme.BarreTitreSombre(Handle);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Set first so the sensor loop stops posting and any reading already queued is ignored by
        // `Recevoir`; then the workers stop, the tests are cancelled and the sensors are released.
        fermeture = true;
        stressCpu.Arreter(); stressGpu.Arreter();
        arretRam?.Cancel(); arretVram?.Cancel(); arretDisque?.Cancel();
        capteurs.Dispose();
        base.OnFormClosing(e);
    }

    // Génère des images de présentation des pages.
    public static void Apercu(string dossier)
    {
        Directory.CreateDirectory(dossier);
        // Created in preview mode, so no sensor thread runs, and placed far off screen so the
        // window never shows while the captures are made.
        var f = new FenetrePrincipale(apercu: true)
        {
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-4000, 0)   // hors écran
        };
        f.Show();

        // Un historique pour que les graphiques ne soient pas vides sur les images :
        // températures qui montent doucement, processeur à 100 % et carte à 99 %.
        var rnd = new Random(3);
        for (int i = 0; i < 120; i++)
        {
            // Rises from about 45 °C towards 75 °C: at i = 25 the curve gives 45 + 30 × (1 − e⁻¹)
            // ≈ 64 °C, plus 0 to 2 degrees of noise.
            float cpu = 45 + 30f * (float)(1 - Math.Exp(-i / 25.0)) + rnd.Next(3);
            float gpu = 40 + 32f * (float)(1 - Math.Exp(-i / 30.0)) + rnd.Next(2);
            // The hot spot series is drawn 12 degrees above the graphics card.
            f.gTemp.Ajouter(cpu, gpu, gpu + 12);
            f.gChTemp.Ajouter(cpu, gpu, gpu + 12);
            f.gChCharge.Ajouter(100f, 99f);
        }
        // Des chiffres plausibles pour les tuiles : un PC sain qui chauffe.
        f.Recevoir(new Mesure { CpuTemp = 74, CpuCharge = 100, CpuFreq = 4450, CpuPuissance = 142,
                                GpuTemp = 71, GpuPointChaud = 84, GpuCharge = 99, RamCharge = 41 });

        // Un exemple de résultats pour les pages Bilan et Chauffe.
        var constats = new List<Constat>
        {
            new(Niveau.Probleme, "Disques", "Le système de fichiers du lecteur F: est abîmé (120 alertes)", "Windows a trouvé des fiches de fichiers corrompues. Des fichiers peuvent devenir illisibles.", "Sauvegarder les fichiers importants de F:, puis réparer : invite de commandes en administrateur, « chkdsk F: /f »."),
            new(Niveau.Attention, "Mémoire", "La mémoire tourne à 2133 MT/s au lieu de 3600 MT/s", "Tes modules sont faits pour aller plus vite : tu perds de la vitesse dans les jeux et les gros programmes.", "Activer le profil XMP (Intel) ou EXPO/DOCP (AMD) dans le BIOS."),
            new(Niveau.Ok, "Processeur", "Processeur correct : 81 °C au maximum", "C'est normal sous une charge de 100 %.", ""),
            new(Niveau.Ok, "Processeur", "Aucune erreur de calcul (412 580 calculs vérifiés sur 24 fils)", "", ""),
            new(Niveau.Ok, "Carte graphique", "Carte graphique correcte : 76 °C au maximum, point chaud 89 °C", "", ""),
            new(Niveau.Ok, "Windows", "Aucun écran bleu dans les 30 derniers jours", "", ""),
            new(Niveau.Ok, "Internet", "Connexion Internet correcte : 6 ms", "", ""),
        };
        // These static calls fill the result lists directly; no test is run to produce them.
        MontrerConstats(f.resBilan, constats);
        f.lblResume.Text = "1 problème(s) trouvé(s) et 1 point(s) à surveiller";
        f.lblResume.ForeColor = Theme.Rouge;
        // Skipping the first two findings keeps the three processor and graphics card results for
        // the burn test page.
        MontrerConstats(f.verdictChauffe, constats.Skip(2).Take(3));

        foreach (var (page, nom) in new[] {
            ("accueil", "accueil"), ("temperatures", "temperatures"), ("chauffe", "chauffe"),
            ("memoire", "memoire"), ("disques", "disques"), ("bilan", "bilan") })
        {
            // Each page is shown in turn and saved under the same name as its id.
            f.Afficher(page);
            // Pumping messages before and after the pause lets the page lay out and the graphs
            // paint before the capture.
            Application.DoEvents();
            Thread.Sleep(300);   // laisser les graphiques se dessiner
            Application.DoEvents();
            using var bmp = new Bitmap(f.Width, f.Height);
            // Captures the whole window, including the navigation bar, at its current size.
            f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
            bmp.Save(Path.Combine(dossier, nom + ".png"));
        }
        // Closing runs `OnFormClosing`, which stops the workers and releases the sensors even
        // though they were never opened here.
        f.Close();
    }

    // =================== Capteurs (thread d'arrière-plan) ===================

    private void BoucleCapteurs()
    {
        // The sensors are opened on this thread, before the loop, so opening them does not hold up
        // the window.
        capteurs.Ouvrir();
        var chrono = new Stopwatch();
        while (!fermeture)
        {
            chrono.Restart();
            Mesure m;
            // A failed read yields an empty reading, so the screen still ticks and shows dashes
            // instead of stopping.
            try { m = capteurs.Lire(); } catch { m = new Mesure(); }
            // Checked again after the read, which may have taken a while, so nothing is posted
            // once closing has begun.
            if (fermeture) break;
            // Posts the reading to the UI thread without waiting; if posting fails, such as once
            // the window handle is gone, the loop ends.
            try { BeginInvoke(new Action(() => Recevoir(m))); } catch { break; }
            // Keeps one reading per second whatever the read time: a read of 300 ms leaves a 700
            // ms sleep, and a read of more than a second starts the next one at once.
            int attente = 1000 - (int)chrono.ElapsedMilliseconds;
            if (attente > 0) Thread.Sleep(attente);
        }
    }

    /// <summary>
    /// Formats a possibly missing value with the current culture: null gives "—", 74.6 gives "75
    /// °C", and T(4.45f, " GHz", "0.00") gives "4.45 GHz".
    /// </summary>
    private static string T(float? v, string unite = " °C", string format = "0")
        => v is null ? "—" : v.Value.ToString(format) + unite;

    /// <summary>
    /// Runs on the UI thread for every posted reading and is the only place where the live tiles
    /// and graphs are fed.
    /// </summary>
    private void Recevoir(Mesure m)
    {
        // Drops readings that were queued before closing began.
        if (fermeture) return;
        derniere = m;

        // The two numbers are the thresholds handed to `Theme.CouleurTemp`, which picks the colour
        // from them; the graphics card uses lower ones.
        var cCpu = Theme.CouleurTemp(m.CpuTemp, 80f, 92f);
        var cGpu = Theme.CouleurTemp(m.GpuTemp, 78f, 88f);

        // Accueil
        tAccCpu.Maj(T(m.CpuTemp), cCpu, m.CpuCharge is { } cc ? $"Charge {cc:0} %" : "Processeur");
        tAccGpu.Maj(T(m.GpuTemp), cGpu, m.GpuCharge is { } gc ? $"Charge {gc:0} %" : "Carte graphique");
        // Frequencies arrive in MHz and are divided by 1000, so 4450 is shown as "4.45 GHz"; a
        // missing value stays null and shows "—".
        tAccFreq.Maj(T(m.CpuFreq / 1000f, " GHz", "0.00"), Theme.Texte,
            m.CpuPuissance is { } w ? $"{w:0} W" : "Vitesse moyenne des cœurs");
        tAccRam.Maj(T(m.RamCharge, " %"), Theme.CouleurTemp(m.RamCharge, 80f, 92f),
            m.RamUtilisee is { } ru ? $"{ru:0.0} Go utilisés" : "Mémoire utilisée");

        // Températures
        tTmpCpu.Maj(T(m.CpuTemp), cCpu, m.CpuNom);
        tTmpGpu.Maj(T(m.GpuTemp), cGpu, m.GpuPointChaud is { } gp ? $"Point chaud {gp:0} °C" : m.GpuNom);
        // Picks the disk with the highest temperature; with no disk at all each of the three
        // arguments below falls back to a dash or a generic label.
        var plusChaud = m.Disques.Count > 0 ? m.Disques.MaxBy(d => d.Temp) : default;
        tTmpDisque.Maj(m.Disques.Count > 0 ? T(plusChaud.Temp) : "—",
            Theme.CouleurTemp(m.Disques.Count > 0 ? plusChaud.Temp : null, 55f, 70f),
            m.Disques.Count > 0 ? plusChaud.Nom : "Disques");
        // Only fans that turn count: the tile shows the fastest speed and how many fans report
        // more than 0 rpm.
        var ventilo = m.Ventilos.Where(v => v.Rpm > 0).OrderByDescending(v => v.Rpm).FirstOrDefault();
        tTmpVentilo.Maj(m.Ventilos.Any(v => v.Rpm > 0) ? $"{ventilo.Rpm:0}" : "—", Theme.Texte,
            m.Ventilos.Any(v => v.Rpm > 0) ? $"tr/min, {m.Ventilos.Count(v => v.Rpm > 0)} ventilateur(s) qui tournent" : "Ventilateurs");

        // One point per reading, so at one reading per second the graph's history is counted in
        // seconds.
        gTemp.Ajouter(m.CpuTemp, m.GpuTemp, m.GpuPointChaud);

        if (!apercu)
        {
            // A missing processor temperature while the sensors did open is taken as the driver
            // being absent, which shows the install banner.
            bandeauPilote.Visible = m.CpuTemp is null && capteurs.Ouvert;
            if (pageActuelle == "temperatures")
                RemplirGrilleCapteurs(m);
        }

        // Always called, so the burn test tiles show live values even when no test runs.
        MajChauffe(m);
    }

    private void RemplirGrilleCapteurs(Mesure m)
    {
        // On ne rafraîchit que les valeurs : pas de reconstruction à chaque seconde
        // (ce qui ferait clignoter et perdrait la sélection).
        var lignes = m.Tous.Where(t => t.Type is "Température" or "Ventilateur" or "Charge"
            or "Niveau" or "Fréquence" or "Puissance" or "Tension" or "Commande ventilo").ToList();
        // Rows are rebuilt only when their number changes; otherwise only cell values are written,
        // which keeps the selection and the scroll position.
        if (grilleCapteurs.Rows.Count != lignes.Count)
        {
            grilleCapteurs.Rows.Clear();
            foreach (var _ in lignes) grilleCapteurs.Rows.Add();
        }
        for (int i = 0; i < lignes.Count; i++)
        {
            var (materiel, type, nom, v, mini, maxi) = lignes[i];
            string unite = Capteurs.Unite(type);
            // Voltages keep three decimals and every other type none, so a voltage of 1.2345 shows
            // as "1.235" followed by its unit.
            string f = type == "Tension" ? "0.000" : "0";
            var row = grilleCapteurs.Rows[i];
            row.Cells[0].Value = materiel;
            row.Cells[1].Value = type;
            row.Cells[2].Value = nom;
            row.Cells[3].Value = v is null ? "—" : v.Value.ToString(f) + unite;
            row.Cells[4].Value = mini is null ? "—" : mini.Value.ToString(f) + unite;
            row.Cells[5].Value = maxi is null ? "—" : maxi.Value.ToString(f) + unite;
            // The selection colour is set too, so a selected temperature keeps its warning colour;
            // other types use the normal text colour.
            row.Cells[3].Style.ForeColor = row.Cells[3].Style.SelectionForeColor =
                type == "Température" ? Theme.CouleurTemp(v, 80, 92) : Theme.Texte;
        }
    }

    // =================== Structure ===================

    private void ConstruireBarreGauche()
    {
        // The bar is 220 logical pixels wide; the buttons below are 200 wide with 10 of padding on
        // each side, which fills it exactly.
        barreGauche.Width = Theme.Scale(220);

        var logo = new Label
        {
            Text = "Diagnostic\nFacile", Font = Theme.Police(15f, FontStyle.Bold),
            ForeColor = Theme.Texte, Dock = DockStyle.Top, Height = Theme.Scale(90),
            Padding = new Padding(Theme.Scale(20), Theme.Scale(18), 0, 0)
        };
        // Docked at the bottom; it must be added to the bar before the filling navigation panel is
        // laid out, hence the order of the additions at the end.
        var version = new Label
        {
            Text = "Version " + Version, Font = Theme.Police(8.5f),
            ForeColor = Theme.TexteDoux, Dock = DockStyle.Bottom, Height = Theme.Scale(36),
            Padding = new Padding(Theme.Scale(20), 0, 0, 0)
        };
        var panneauNav = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(Theme.Scale(10), 0, Theme.Scale(10), 0)
        };

        // Each pair holds the visible label and the page id it opens; the ids must match the keys
        // given to `pages` in the constructor.
        var entrees = new (string texte, string page)[]
        {
            ("Accueil", "accueil"), ("Températures", "temperatures"), ("Test de chauffe", "chauffe"),
            ("Mémoire", "memoire"), ("Disques", "disques"), ("Bilan complet", "bilan"),
        };
        foreach (var (texte, page) in entrees)
        {
            // The leading spaces push the label away from the left edge of the flat button.
            var b = new Button
            {
                Text = "   " + texte, TextAlign = ContentAlignment.MiddleLeft, FlatStyle = FlatStyle.Flat,
                ForeColor = Theme.TexteDoux, BackColor = Theme.Barre, Font = Theme.Police(10.5f),
                Size = new Size(Theme.Scale(200), Theme.Scale(42)), Margin = new Padding(0, 0, 0, Theme.Scale(4)),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Theme.CarteSurvol;
            // Each handler captures its own `page`, because a `foreach` variable is fresh in every
            // iteration.
            b.Click += (_, _) => Afficher(page);
            nav.Add((b, page));
            panneauNav.Controls.Add(b);
        }
        // The filling panel is added first so the top logo and bottom version labels, added after
        // it, claim their edges first.
        barreGauche.Controls.Add(panneauNav);
        barreGauche.Controls.Add(version);
        barreGauche.Controls.Add(logo);
    }

    /// <summary>
    /// Shows one page, hides the others and highlights the matching navigation button in bold; any
    /// id not in `pages` leaves every page hidden.
    /// </summary>
    private void Afficher(string page)
    {
        pageActuelle = page;
        foreach (var (nom, ctrl) in pages)
            ctrl.Visible = nom == page;
        foreach (var (bouton, p) in nav)
        {
            bool actif = p == page;
            bouton.BackColor = actif ? Theme.Carte : Theme.Barre;
            bouton.ForeColor = actif ? Theme.Texte : Theme.TexteDoux;
            bouton.Font = Theme.Police(10.5f, actif ? FontStyle.Bold : FontStyle.Regular);
        }
        // Fills the sensor grid at once on arrival instead of waiting up to a second for the next
        // reading.
        if (page == "temperatures" && derniere != null && !apercu)
            RemplirGrilleCapteurs(derniere);
    }

    // La page est un conteneur en flux vertical qui occupe toute la zone :
    // c'est lui qui défile. Les contrôles prennent sa largeur utile.
    private static FlowLayoutPanel NouvellePage(string titre, string sousTitre)
    {
        // The whole page is a single vertical flow that scrolls; children set their width through
        // their `Tag`, handled in `Ajuster`.
        var p = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, BackColor = Theme.Fond,
            Padding = new Padding(Theme.Scale(28), Theme.Scale(22), Theme.Scale(28), Theme.Scale(22))
        };
        Theme.DefilementSombre(p);
        // The title and the subtitle are the first two children of every page.
        p.Controls.Add(new Label
        {
            Text = titre, Font = Theme.Police(18f, FontStyle.Bold), ForeColor = Theme.Texte,
            AutoSize = true, Margin = new Padding(0, 0, 0, Theme.Scale(2))
        });
        // Tagged "texte" so `Ajuster` limits its width and the long subtitle wraps.
        p.Controls.Add(new Label
        {
            Text = sousTitre, Font = Theme.Police(10f), ForeColor = Theme.TexteDoux,
            AutoSize = true, Margin = new Padding(0, 0, 0, Theme.Scale(16)), Tag = "texte"
        });
        // Les largeurs sont recalculées à chaque mise en page et à chaque redimensionnement.
        p.Layout += (_, _) => Ajuster(p);
        p.Resize += (_, _) => Ajuster(p);
        return p;
    }

    // Les enfants qui ont Tag="plein" prennent toute la largeur ; les étiquettes
    // (Tag="texte") passent à la ligne à cette largeur.
    private static void Ajuster(FlowLayoutPanel p)
    {
        // The 2 pixels of slack keep the children from touching the right edge.
        int w = p.ClientSize.Width - p.Padding.Horizontal - 2;
        // Skipped while the page is still too narrow to lay out, for example before it is first
        // shown.
        if (w < 100) return;
        foreach (Control c in p.Controls)
        {
            // Each width is written only when it differs, because setting it raises another layout
            // that calls this method again; without the checks the two would feed each other.
            if (c.Tag as string == "plein" && c.Width != w) c.Width = w;
            // An auto-sized label with a maximum width but no maximum height wraps its text at
            // that width.
            if (c.Tag as string == "texte" && c.MaximumSize.Width != w) c.MaximumSize = new Size(w, 0);
            // Tile rows get both a maximum and an actual width, so their tiles wrap onto new lines
            // at the page edge.
            if (c is FlowLayoutPanel rangee && c.Tag as string == "rangee"
                && rangee.MaximumSize.Width != w) { rangee.MaximumSize = new Size(w, 0); rangee.Width = w; }
            // Finding lists are stretched along with each finding row they hold.
            if (c is FlowLayoutPanel liste && c.Tag as string == "liste")
            {
                liste.Width = w;
                foreach (Control enfant in liste.Controls) if (enfant.Width != w) enfant.Width = w;
            }
        }
    }

    /// <summary>
    /// A row that sizes itself to its content and wraps its children, such as tiles or buttons,
    /// once it reaches the width `Ajuster` gives it.
    /// </summary>
    private static FlowLayoutPanel Rangee() => new()
    {
        FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.Fond,
        Margin = new Padding(0, 0, 0, Theme.Scale(6)), Tag = "rangee"
    };

    /// <summary>Liste verticale de lignes de constats, pleine largeur.</summary>
    private static FlowLayoutPanel ListeConstats() => new()
    {
        FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.Fond,
        Margin = new Padding(0, Theme.Scale(6), 0, Theme.Scale(6)), Tag = "liste"
    };

    /// <summary>
    /// Replaces every row of the list with one row per finding; an empty sequence just clears it.
    /// </summary>
    private static void MontrerConstats(FlowLayoutPanel liste, IEnumerable<Constat> constats)
    {
        liste.SuspendLayout();
        // The old rows are disposed as they are removed, since removal alone would leave their
        // resources alive.
        foreach (var vieux in liste.Controls.Cast<Control>().ToList()) { liste.Controls.Remove(vieux); vieux.Dispose(); }
        // A new list may not be laid out yet and report a tiny width, so rows start at least 400
        // logical pixels wide.
        int w = Math.Max(Theme.Scale(400), liste.Width);
        foreach (var c in constats) liste.Controls.Add(new LigneConstat(c, w));
        liste.ResumeLayout();
        // Then the parent page resizes the list and its rows to the real page width.
        if (liste.Parent is FlowLayoutPanel p) Ajuster(p);
    }

    private static Label Titre2(string texte) => new()
    {
        Text = texte, Font = Theme.Police(12f, FontStyle.Bold), ForeColor = Theme.Texte,
        AutoSize = true, Margin = new Padding(0, Theme.Scale(14), 0, Theme.Scale(6))
    };

    private static Label Texte(string texte) => new()
    {
        Text = texte, Font = Theme.Police(9.5f), ForeColor = Theme.TexteDoux,
        AutoSize = true, Margin = new Padding(0, 0, 0, Theme.Scale(8)), Tag = "texte"
    };

    private static Label Etiquette(string texte) => new()
    {
        Text = texte, Font = Theme.Police(9.5f), ForeColor = Theme.TexteDoux,
        AutoSize = true, Margin = new Padding(0, Theme.Scale(7), Theme.Scale(6), 0)
    };

    // =================== Page Accueil ===================

    private Control PageAccueil()
    {
        // The home page: four live tiles, shortcuts to the full check and the burn test, and the
        // hardware table.
        var p = NouvellePage("Ton PC en un coup d'œil",
            "Les températures sont lues en direct. Lance le bilan complet pour savoir si quelque chose cloche.");

        var rangee = Rangee();
        rangee.Controls.Add(tAccCpu = new Tuile("Processeur"));
        rangee.Controls.Add(tAccGpu = new Tuile("Carte graphique"));
        rangee.Controls.Add(tAccFreq = new Tuile("Vitesse du processeur"));
        rangee.Controls.Add(tAccRam = new Tuile("Mémoire vive"));
        p.Controls.Add(rangee);

        var rang2 = Rangee();
        // A local button that only shares its name with the `btnBilan` field; the field is the one
        // created in `PageBilan`.
        var btnBilan = new Bouton("Lancer le bilan complet", true);
        // Switches to the full check page first so its progress is visible, then starts it.
        btnBilan.Click += (_, _) => { Afficher("bilan"); LancerBilan(); };
        var btnChauffe = new Bouton("Test de chauffe");
        btnChauffe.Click += (_, _) => Afficher("chauffe");
        rang2.Controls.Add(btnBilan); rang2.Controls.Add(btnChauffe);
        p.Controls.Add(rang2);

        p.Controls.Add(Titre2("Le matériel"));
        tableInfos = new TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, BackColor = Theme.Carte, Tag = "plein",
            Padding = new Padding(Theme.Scale(12)), Margin = new Padding(0, 0, 0, Theme.Scale(10))
        };
        // The first column holds the names at a fixed 170 logical pixels; the values take all the
        // remaining width.
        tableInfos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.Scale(170)));
        tableInfos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Two labels per entry fill the two-column table row by row.
        foreach (var (nom, valeur) in infos.Lignes())
        {
            tableInfos.Controls.Add(new Label
            {
                Text = nom, ForeColor = Theme.TexteDoux, AutoSize = true,
                Font = Theme.Police(9.5f), Margin = new Padding(0, Theme.Scale(4), 0, Theme.Scale(4))
            });
            tableInfos.Controls.Add(new Label
            {
                Text = valeur, ForeColor = Theme.Texte, AutoSize = true,
                Font = Theme.Police(9.5f), Margin = new Padding(0, Theme.Scale(4), 0, Theme.Scale(4))
            });
        }
        p.Controls.Add(tableInfos);

        // Shown only when the program lacks administrator rights, and never in screenshots.
        if (!InfosSysteme.EstAdmin() && !apercu)
            p.Controls.Add(Texte("Le programme n'a pas les droits d'administrateur : certaines températures " +
                "et le test des disques ne marcheront pas. Relance-le avec un clic droit, « Exécuter en tant qu'administrateur »."));
        return p;
    }

    // =================== Page Températures ===================

    private Control PageTemperatures()
    {
        var p = NouvellePage("Températures en direct",
            "Tous les capteurs du PC, mis à jour chaque seconde. Les colonnes Min et Max gardent les extrêmes depuis l'ouverture.");

        // Hidden at first; `Recevoir` shows it when the processor temperature cannot be read.
        bandeauPilote = new Carte
        {
            Tag = "plein", Height = Theme.Scale(92), Visible = false,
            BackColor = Color.FromArgb(48, 40, 22)
        };
        var txt = new Label
        {
            Text = "La température du processeur n'est pas lisible. Il faut le petit pilote gratuit PawnIO " +
                   "(signé, utilisé par LibreHardwareMonitor et FanControl).",
            ForeColor = Theme.Texte, Location = new Point(Theme.Scale(14), Theme.Scale(12)),
            AutoSize = true, MaximumSize = new Size(Theme.Scale(700), 0)
        };
        // The button is placed by coordinates below the text inside the card, not by a flow
        // layout.
        var bp = new Bouton("Installer le pilote des capteurs", true) { Location = new Point(Theme.Scale(14), Theme.Scale(48)) };
        bp.Click += (_, _) => InstallerPawnIo();
        bandeauPilote.Controls.Add(txt); bandeauPilote.Controls.Add(bp);
        p.Controls.Add(bandeauPilote);

        var rang = Rangee();
        rang.Controls.Add(tTmpCpu = new Tuile("Processeur"));
        rang.Controls.Add(tTmpGpu = new Tuile("Carte graphique"));
        rang.Controls.Add(tTmpDisque = new Tuile("Disque le plus chaud"));
        rang.Controls.Add(tTmpVentilo = new Tuile("Ventilateur le plus rapide"));
        p.Controls.Add(rang);

        gTemp = new Graphique
        {
            Titre = "Températures (5 dernières minutes)", Unite = "°", Tag = "plein", Height = Theme.Scale(240),
            MaxY = 100, Margin = new Padding(0, 0, 0, Theme.Scale(12))
        };
        gTemp.AjouterSerie("Processeur", Theme.Accent);
        gTemp.AjouterSerie("Carte graphique", Theme.Vert);
        gTemp.AjouterSerie("Point chaud", Theme.Orange);
        p.Controls.Add(gTemp);

        var rang2 = Rangee();
        var btnMinMax = new Bouton("Remettre Min et Max à zéro");
        // Runs the reset on the thread pool, away from the UI thread; the next readings show the
        // new minimum and maximum.
        btnMinMax.Click += (_, _) => Task.Run(capteurs.ReinitialiserMinMax);
        rang2.Controls.Add(btnMinMax);
        p.Controls.Add(rang2);

        grilleCapteurs = Grilles.Creer();
        // The grid keeps a fixed height and the page scrolls, instead of the grid filling its
        // container.
        grilleCapteurs.Dock = DockStyle.None;  // la page défile, pas de remplissage
        grilleCapteurs.Tag = "plein";
        grilleCapteurs.Height = Theme.Scale(460);
        grilleCapteurs.Columns.Add("m", "Matériel");
        grilleCapteurs.Columns.Add("t", "Type");
        grilleCapteurs.Columns.Add("n", "Capteur");
        grilleCapteurs.Columns.Add("v", "Valeur");
        grilleCapteurs.Columns.Add("mi", "Min");
        grilleCapteurs.Columns.Add("ma", "Max");
        // Weights relative to the default of 100, which give the hardware and sensor name columns
        // more room.
        grilleCapteurs.Columns[0].FillWeight = 160;
        grilleCapteurs.Columns[2].FillWeight = 140;
        p.Controls.Add(grilleCapteurs);
        return p;
    }

    private void InstallerPawnIo()
    {
        // Nothing is installed unless the user answers Yes.
        if (MessageBox.Show(this, "Diagnostic Facile va installer PawnIO avec winget (l'outil d'installation de Windows).\n\n" +
            "Une fois fini, ferme puis rouvre Diagnostic Facile.\n\nContinuer ?",
            NomProgramme, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            // Starts winget through the shell with the agreements accepted so it asks nothing
            // more; the window has to be reopened afterwards, as the dialog says.
            Process.Start(new ProcessStartInfo("winget",
                "install --id Editeur.PawnIO -e --accept-source-agreements --accept-package-agreements")
            { UseShellExecute = true });
        }
        catch
        {
            // If winget cannot be started, the driver's web page opens in the default browser
            // instead.
            Process.Start(new ProcessStartInfo("https://pawnio.eu/") { UseShellExecute = true });
        }
    }

    // =================== Page Test de chauffe ===================

    private Control PageChauffe()
    {
        var p = NouvellePage("Test de chauffe",
            "Fait travailler le processeur et la carte graphique à 100 % pour voir s'ils surchauffent, ralentissent ou se trompent dans leurs calculs. " +
            "Le test s'arrête tout seul si une température devient dangereuse.");

        // The settings row: what to load, for how long, and the start and stop button.
        var rang = Rangee();
        rang.Controls.Add(Etiquette("Tester :"));
        rang.Controls.Add(choixChauffe = new Choix("Processeur et carte graphique",
            "Processeur seulement", "Carte graphique seulement") { Width = Theme.Scale(240) });
        rang.Controls.Add(Etiquette("Durée :"));
        rang.Controls.Add(choixDuree = new Choix("2 minutes", "5 minutes", "10 minutes", "15 minutes",
            "30 minutes", "1 heure", "Sans fin") { Width = Theme.Scale(130) });
        // Index 2 is "10 minutes", the duration the placeholder verdict recommends.
        choixDuree.SelectedIndex = 2; // 10 minutes
        btnChauffe = new Bouton("Démarrer le test", true);
        // One button both starts and stops: while either worker is active, a click stops the test
        // with the reason shown as the first finding.
        btnChauffe.Click += (_, _) =>
        {
            if (stressCpu.Actif || stressGpu.Actif) ArreterChauffe("Arrêté par toi.");
            else DemarrerChauffe();
        };
        rang.Controls.Add(btnChauffe);
        p.Controls.Add(rang);

        // The text is built from the stop constants, so it reads 99 °C, 95 °C and a hot spot of
        // 110 °C.
        p.Controls.Add(lblChauffe = Texte(
            $"Arrêt de sécurité : processeur à {ArretCpu:0} °C, carte graphique à {ArretGpu:0} °C (point chaud {ArretPointChaud:0} °C)."));

        var tuiles = Rangee();
        tuiles.Controls.Add(tChCpu = new Tuile("Processeur"));
        tuiles.Controls.Add(tChFreq = new Tuile("Vitesse du processeur"));
        tuiles.Controls.Add(tChWatts = new Tuile("Puissance du processeur"));
        tuiles.Controls.Add(tChTemps = new Tuile("Temps écoulé"));
        tuiles.Controls.Add(tChGpu = new Tuile("Carte graphique"));
        tuiles.Controls.Add(tChPointChaud = new Tuile("Point chaud de la carte"));
        tuiles.Controls.Add(tChGpuCharge = new Tuile("Charge de la carte"));
        tuiles.Controls.Add(tChErreurs = new Tuile("Erreurs de calcul"));
        p.Controls.Add(tuiles);

        gChTemp = new Graphique { Titre = "Températures", Unite = "°", Tag = "plein", Height = Theme.Scale(250), MaxY = 100, Margin = new Padding(0, 0, 0, Theme.Scale(10)) };
        gChTemp.AjouterSerie("Processeur", Theme.Accent);
        gChTemp.AjouterSerie("Carte graphique", Theme.Vert);
        gChTemp.AjouterSerie("Point chaud", Theme.Orange);
        // Draws a reference line at 90 °C on the temperature graph.
        gChTemp.Seuils.Add((90f, Theme.Rouge, "Zone chaude"));
        p.Controls.Add(gChTemp);
        // `MaxAuto` is off so the load graph always spans 0 to 100 %.
        gChCharge = new Graphique { Titre = "Charge", Unite = " %", Tag = "plein", Height = Theme.Scale(170), MaxY = 100, MaxAuto = false, Margin = new Padding(0, 0, 0, Theme.Scale(10)) };
        gChCharge.AjouterSerie("Processeur", Theme.Accent);
        gChCharge.AjouterSerie("Carte graphique", Theme.Vert);
        p.Controls.Add(gChCharge);

        p.Controls.Add(Titre2("Résultat"));
        p.Controls.Add(verdictChauffe = ListeConstats());
        // A placeholder finding until a first test ends.
        MontrerConstats(verdictChauffe, new[] { new Constat(Niveau.Info, "Chauffe", "Pas encore de résultat",
            "Lance un test de 10 minutes : c'est assez long pour que tout le PC atteigne sa température maximale.", "") });

        // A common tile width so the eight tiles line up in rows that wrap at the page edge.
        foreach (var t in new[] { tChCpu, tChFreq, tChWatts, tChTemps, tChGpu, tChPointChaud, tChGpuCharge, tChErreurs })
            t.Width = Theme.Scale(190);
        return p;
    }

    /// <summary>
    /// Starts a burn test with the chosen parts and returns a task that completes when the test
    /// ends by any route; a given duration replaces the one picked in the list.
    /// </summary>
    private Task DemarrerChauffe(TimeSpan? duree = null)
    {
        int sel = choixChauffe.SelectedIndex;
        // Index 0 loads both parts, 1 only the processor and 2 only the graphics card, so each
        // flag is true unless the other part was chosen alone.
        chauffeCpu = sel != 2;
        chauffeGpu = sel != 1;
        // Index 6, "Sans fin", maps to `TimeSpan.MaxValue`, which the elapsed time can never
        // reach, so only a stop ends that test.
        dureeChauffe = duree ?? choixDuree.SelectedIndex switch
        {
            0 => TimeSpan.FromMinutes(2), 1 => TimeSpan.FromMinutes(5),
            2 => TimeSpan.FromMinutes(10), 3 => TimeSpan.FromMinutes(15),
            4 => TimeSpan.FromMinutes(30), 5 => TimeSpan.FromHours(1),
            _ => TimeSpan.MaxValue
        };
        // Clearing the reason and the samples before starting means no earlier result can leak
        // into this verdict.
        raisonArret = null;
        echantillons.Clear();
        gChTemp.Vider(); gChCharge.Vider();
        // Graph capacity is one point per second plus 10 of margin, so 3 minutes gives 190 points;
        // tests longer than 15 minutes and endless ones keep the last 900.
        gChTemp.Capacite = gChCharge.Capacite = dureeChauffe == TimeSpan.MaxValue || dureeChauffe.TotalSeconds > 900
            ? 900 : (int)dureeChauffe.TotalSeconds + 10;
        debutChauffe = DateTime.Now;
        if (chauffeCpu) stressCpu.Demarrer(0);
        if (chauffeGpu) stressGpu.Demarrer();
        btnChauffe.Text = "Arrêter le test"; btnChauffe.Rouge(true);
        choixChauffe.Enabled = choixDuree.Enabled = false;
        MontrerConstats(verdictChauffe, new[] { new Constat(Niveau.Info, "Chauffe", "Test en cours…",
            "Ne touche pas trop au PC pendant le test : il peut devenir lent, c'est normal.", "") });
        // The button's click ignores the returned task; only the full check awaits it.
        chauffeFinie = new TaskCompletionSource();
        return chauffeFinie.Task;
    }

    private void ArreterChauffe(string? raison)
    {
        // Does nothing when no worker runs, no reason is recorded and no sample exists, so a stop
        // with nothing started or measured produces no verdict.
        if (!stressCpu.Actif && !stressGpu.Actif && raisonArret == null && echantillons.Count == 0) return;
        raisonArret = raison;
        // The error counts and the graphics card message are read before the workers are stopped,
        // so the verdict uses them as they stood at the end.
        long errCpu = stressCpu.Erreurs, errGpu = stressGpu.Erreurs;
        string? msgGpu = stressGpu.Erreur;
        stressCpu.Arreter(); stressGpu.Arreter();
        btnChauffe.Text = "Démarrer le test"; btnChauffe.Rouge(false);
        choixChauffe.Enabled = choixDuree.Enabled = true;

        // Kept in `constatsChauffe` as well, so the full check and the saved report include the
        // latest burn test.
        constatsChauffe = VerdictChauffe(errCpu, errGpu, msgGpu);
        MontrerConstats(verdictChauffe, constatsChauffe);
        // `TrySetResult` lets this run more than once without throwing, and the `?.` covers the
        // case where no test was ever started.
        chauffeFinie?.TrySetResult();
    }

    /// <summary>
    /// Called for every reading: it refreshes the burn test tiles, and while a test runs it records
    /// the sample, updates the graphs and applies the stop rules.
    /// </summary>
    private void MajChauffe(Mesure m)
    {
        // A test counts as running while either worker is active.
        bool enCours = stressCpu.Actif || stressGpu.Actif;

        // Les tuiles montrent la vie du PC, même en dehors du test.
        tChCpu.Maj(T(m.CpuTemp), Theme.CouleurTemp(m.CpuTemp, 85, ArretGpu),
            m.CpuCharge is { } cc ? $"Charge {cc:0} %" : "");
        tChFreq.Maj(T(m.CpuFreq / 1000f, " GHz", "0.00"), Theme.Texte,
            m.CpuFreqMax is { } mx ? $"Cœur le plus rapide {mx / 1000f:0.00} GHz" : "");
        tChWatts.Maj(T(m.CpuPuissance, " W"), Theme.Texte, "");
        tChGpu.Maj(T(m.GpuTemp), Theme.CouleurTemp(m.GpuTemp, 80, 88), m.GpuFreq is { } gf ? $"{gf:0} MHz" : "");
        tChPointChaud.Maj(T(m.GpuPointChaud), Theme.CouleurTemp(m.GpuPointChaud, ArretGpu, 105), m.GpuMemTemp is { } gm ? $"Mémoire vidéo {gm:0} °C" : "");
        tChGpuCharge.Maj(T(m.GpuCharge, " %"), Theme.Texte, m.GpuPuissance is { } gw ? $"{gw:0} W" : "");

        // With no worker active, no sample or graph point is recorded.
        if (!enCours)
        {
            // La carte graphique s'est arrêtée seule sur une erreur : on rend le verdict.
            if (stressGpu.Erreur != null && chauffeGpu && echantillons.Count > 0 && raisonArret == null)
                ArreterChauffe("La carte graphique n'a pas pu être testée.");
            return;
        }

        var ecoule = DateTime.Now - debutChauffe;
        // Samples are stored only while a test runs, so the verdict never sees idle readings.
        echantillons.Add((ecoule.TotalSeconds, m));
        gChTemp.Ajouter(m.CpuTemp, m.GpuTemp, m.GpuPointChaud);
        gChCharge.Ajouter(m.CpuCharge, m.GpuCharge);
        // For the endless test the tile shows "sans fin" instead of a countdown.
        string reste = dureeChauffe == TimeSpan.MaxValue ? "sans fin"
            : "reste " + InfosSysteme.Duree(dureeChauffe - ecoule);
        tChTemps.Maj(InfosSysteme.Duree(ecoule), Theme.Texte, reste);
        // Shows the combined errors of both workers, red as soon as one is found, with the number
        // of checked calculations below.
        long erreurs = stressCpu.Erreurs + stressGpu.Erreurs;
        tChErreurs.Maj(erreurs.ToString(), erreurs > 0 ? Theme.Rouge : Theme.Vert,
            $"{stressCpu.Tours + stressGpu.Lots:N0} calculs vérifiés");
        // The stops are tested in this order and each returns at once; a null temperature never
        // matches `is >=`, so a missing sensor cannot trigger a safety stop.
        if (m.CpuTemp is >= ArretCpu) { ArreterChauffe($"Arrêt de sécurité : processeur à {m.CpuTemp:0} °C."); return; }
        if (m.GpuTemp is >= ArretGpu) { ArreterChauffe($"Arrêt de sécurité : carte graphique à {m.GpuTemp:0} °C."); return; }
        if (m.GpuPointChaud is >= ArretPointChaud) { ArreterChauffe($"Arrêt de sécurité : point chaud de la carte à {m.GpuPointChaud:0} °C."); return; }
        // A graphics card error ends the test here only when the processor is not loading too;
        // otherwise the test goes on and the verdict reports the card's message.
        if (stressGpu.Erreur != null && chauffeGpu && !stressCpu.Actif)
        { ArreterChauffe("La carte graphique n'a pas pu être testée."); return; }
        // The normal end passes a null reason, which gives no reason entry at the top of the
        // verdict.
        if (ecoule >= dureeChauffe) ArreterChauffe(null);
    }

    /// <summary>
    /// Turns the recorded samples and error counts into findings: the stop reason first, then the
    /// processor results and then the graphics card results, for the parts that were loaded.
    /// </summary>
    private List<Constat> VerdictChauffe(long errCpu, long errGpu, string? errGpuMsg)
    {
        // Averages the non-null values of the samples taken between `de` and `o` seconds
        // inclusive; with none it returns null.
        float? Moy(Func<Mesure, float?> f, double de, double o)
        {
            var v = echantillons.Where(p => p.t >= de && p.t <= o).Select(p => f(p.m)).Where(x => x.HasValue)
                .Select(x => x!.Value).ToList();
            return v.Count > 0 ? v.Average() : null;
        }

        var r = new List<Constat>();
        // The test length is the time of the last sample, or 0 when none was recorded.
        double duree = echantillons.Count > 0 ? echantillons[^1].t : 0;
        // Safety stops become problems with cleaning advice; any other reason is only informative.
        if (raisonArret != null)
            r.Add(new Constat(raisonArret.StartsWith("Arrêt de sécurité") ? Niveau.Probleme : Niveau.Info, "Chauffe", raisonArret,
                raisonArret.StartsWith("Arrêt de sécurité") ? "La température a dépassé la limite sûre : le refroidissement ne suffit pas." : "",
                raisonArret.StartsWith("Arrêt de sécurité") ? "Nettoyer la poussière, vérifier les ventilateurs et refaire la pâte thermique." : ""));

        // A stop by the user or by a card failure within the first minute gives no verdict at all;
        // a safety stop always goes on to the full verdict.
        if (duree < 60 && raisonArret != null && !raisonArret.StartsWith("Arrêt de sécurité"))
        {
            r.Add(new Constat(Niveau.Info, "Chauffe", $"Test trop court ({duree:0} s) pour un verdict",
                "Il faut au moins quelques minutes pour que les températures montent au maximum.", ""));
            return r;
        }

        if (chauffeCpu)
        {
            // Maximum processor temperature bands: below 80 °C and from 80 to below 90 are OK,
            // from 90 to below 96 is a warning, 96 and above a problem; 93 °C gives a warning.
            var t = MaxEchantillons(m => m.CpuTemp);
            if (t is null) r.Add(new Constat(Niveau.Attention, "Processeur", "Température du processeur illisible",
                "Le processeur a quand même été testé (calculs vérifiés).", "Installer le pilote des capteurs depuis la page Températures."));
            else if (t < 80) r.Add(new Constat(Niveau.Ok, "Processeur", $"Processeur bien refroidi : {t:0} °C au maximum", "Excellent refroidissement.", ""));
            else if (t < 90) r.Add(new Constat(Niveau.Ok, "Processeur", $"Processeur correct : {t:0} °C au maximum", "C'est normal sous une charge de 100 %.", ""));
            else if (t < 96) r.Add(new Constat(Niveau.Attention, "Processeur", $"Processeur chaud : {t:0} °C au maximum",
                "Beaucoup de processeurs récents (Ryzen 7000/9000, Intel 13e/14e génération, portables) montent volontairement jusqu'à 95 °C. Sur un PC plus vieux, c'est trop.",
                "Un meilleur ventirad ou un nettoyage ferait baisser la température."));
            else r.Add(new Constat(Niveau.Probleme, "Processeur", $"Processeur en surchauffe : {t:0} °C au maximum",
                "Il est à sa limite et doit ralentir pour se protéger.",
                "Nettoyer la poussière, vérifier le ventilateur du processeur et refaire la pâte thermique."));

            // Ralentissement : comparer la vitesse du début et de la fin du test.
            var debut = Moy(m => m.CpuFreq, 5, 25);
            // The start window is 5 to 25 s; the end window is the last 40 s but never starts
            // before 30 s, so a 300 s test averages from 260 to 300 s. Tests of 90 s or less get
            // no speed finding.
            var fin = Moy(m => m.CpuFreq, Math.Max(30, duree - 40), duree);
            if (debut is { } f0 && fin is { } f1 && duree > 90)
            {
                // For example 4500 MHz at the start and 3600 at the end give (1 − 0.8) × 100 = 20
                // %, which is over the 15 % limit.
                double perte = (1 - f1 / f0) * 100;
                // A slowdown with a maximum of 88 °C or more is blamed on heat; the same slowdown
                // while cooler is blamed on a power limit or power plan.
                if (perte > 15 && t is >= 88)
                    r.Add(new Constat(Niveau.Probleme, "Processeur", $"Le processeur a ralenti de {perte:0} % à cause de la chaleur",
                        $"De {f0 / 1000:0.00} GHz au début à {f1 / 1000:0.00} GHz à la fin.",
                        "Le refroidissement ne suit pas : le PC sera plus lent dans les longues tâches et les jeux."));
                else if (perte > 15)
                    r.Add(new Constat(Niveau.Attention, "Processeur", $"Le processeur a ralenti de {perte:0} % pendant le test",
                        $"De {f0 / 1000:0.00} GHz à {f1 / 1000:0.00} GHz sans être très chaud : limite de puissance du PC ou mode économie d'énergie.",
                        "Choisir le mode d'alimentation « Performances optimales » dans Windows."));
                else r.Add(new Constat(Niveau.Ok, "Processeur", $"Vitesse stable : {f1 / 1000:0.00} GHz en moyenne", "Pas de ralentissement pendant le test.", ""));
            }
            // Any processor calculation error at all is a problem; otherwise the number of checked
            // calculations and threads is reported.
            if (errCpu > 0)
                r.Add(new Constat(Niveau.Probleme, "Processeur", $"Le processeur s'est trompé {errCpu} fois dans ses calculs",
                    "Un processeur sain ne fait jamais d'erreur. C'est la cause classique des plantages et écrans bleus.",
                    "Retirer tout surcadençage, remettre le BIOS par défaut, vérifier la température et le bloc d'alimentation."));
            else r.Add(new Constat(Niveau.Ok, "Processeur", $"Aucune erreur de calcul ({stressCpu.Tours:N0} calculs vérifiés sur {stressCpu.NbFils} fils)", "", ""));
        }

        if (chauffeGpu)
        {
            // When the graphics worker reported an error, only that message is given and the
            // temperature checks below are skipped.
            if (errGpuMsg != null)
                r.Add(new Constat(Niveau.Attention, "Carte graphique", "La carte graphique n'a pas pu être testée", errGpuMsg,
                    "Mettre à jour le pilote graphique (DirectX 12 est nécessaire)."));
            else
            {
                var t = MaxEchantillons(m => m.GpuTemp);
                var hot = MaxEchantillons(m => m.GpuPointChaud);
                var mem = MaxEchantillons(m => m.GpuMemTemp);
                // Maximum card temperature bands: below 75 °C, from 75 to below 84, from 84 to
                // below 90 and 90 or more; a missing temperature is informative only.
                if (t is null) r.Add(new Constat(Niveau.Info, "Carte graphique", "Température de la carte graphique illisible", "La carte a quand même été testée (calculs vérifiés).", ""));
                else if (t < 75) r.Add(new Constat(Niveau.Ok, "Carte graphique", $"Carte graphique bien refroidie : {t:0} °C au maximum", "", ""));
                else if (t < 84) r.Add(new Constat(Niveau.Ok, "Carte graphique", $"Carte graphique correcte : {t:0} °C au maximum", "Normal en pleine charge.", ""));
                else if (t < 90) r.Add(new Constat(Niveau.Attention, "Carte graphique", $"Carte graphique chaude : {t:0} °C au maximum", "Elle risque de ralentir dans les longues parties.", "Nettoyer ses ventilateurs et vérifier que le boîtier aspire de l'air frais."));
                else r.Add(new Constat(Niveau.Probleme, "Carte graphique", $"Carte graphique en surchauffe : {t:0} °C au maximum", "", "Nettoyer la carte, vérifier ses ventilateurs ; une carte de plus de 3 ans peut avoir besoin de nouvelle pâte thermique."));

                // The hot spot gives a problem from 105 °C; a warning from 95 °C, or when it
                // exceeds the main temperature by more than 25 degrees, so 88 °C over 60 °C gives
                // a warning.
                if (hot is { } hp)
                {
                    if (hp >= 105) r.Add(new Constat(Niveau.Probleme, "Carte graphique", $"Point chaud très élevé : {hp:0} °C",
                        t is { } tg ? $"Écart de {hp - tg:0} °C avec la température principale." : "",
                        "Un grand écart veut souvent dire que la pâte thermique de la carte est sèche."));
                    else if (hp >= 95 || t is { } tt && hp - tt > 25) r.Add(new Constat(Niveau.Attention, "Carte graphique", $"Point chaud élevé : {hp:0} °C",
                        t is { } ttt ? $"Écart de {hp - ttt:0} °C avec la température principale (normal : moins de 20 °C)." : "", ""));
                    else r.Add(new Constat(Niveau.Ok, "Carte graphique", $"Point chaud correct : {hp:0} °C", "", ""));
                }
                // Only a video memory temperature of 100 °C or more gives a finding; lower values
                // say nothing.
                if (mem is { } gm && gm >= 100)
                    r.Add(new Constat(Niveau.Attention, "Carte graphique", $"Mémoire vidéo chaude : {gm:0} °C", "",
                        "Les puces mémoire ont besoin d'un bon flux d'air (ou de nouveaux pads thermiques)."));

                // The card uses later windows than the processor: 10 to 30 s at the start and the
                // last 40 s from 35 s on; `f0 > 0` keeps the division valid.
                var debut = Moy(m => m.GpuFreq, 10, 30);
                var fin = Moy(m => m.GpuFreq, Math.Max(35, duree - 40), duree);
                if (debut is { } f0 && fin is { } f1 && duree > 90 && f0 > 0)
                {
                    double perte = (1 - f1 / f0) * 100;
                    // Only a slowdown above 15 % with a card reaching 82 °C or more is reported,
                    // as a warning; other speed changes add nothing.
                    if (perte > 15 && t is >= 82)
                        r.Add(new Constat(Niveau.Attention, "Carte graphique", $"La carte a ralenti de {perte:0} % en chauffant", $"De {f0:0} MHz à {f1:0} MHz.", ""));
                }
                if (errGpu > 0)
                    r.Add(new Constat(Niveau.Probleme, "Carte graphique", $"La carte graphique s'est trompée {errGpu} fois", "Une carte saine donne toujours le même résultat. Ça cause des plantages, des artefacts et des pilotes qui redémarrent.", "Retirer tout surcadençage de la carte, vérifier sa température et son alimentation."));
                else r.Add(new Constat(Niveau.Ok, "Carte graphique", $"Aucune erreur de calcul ({stressGpu.Lots:N0} lots vérifiés)", stressGpu.NomCarte, ""));
            }
        }
        return r;
    }

    // =================== Page Mémoire ===================

    private Control PageMemoire()
    {
        var p = NouvellePage("Test de la mémoire",
            "Écrit des motifs dans la mémoire, puis relit chaque case. Une seule erreur suffit pour dire qu'un module est défectueux.");

        p.Controls.Add(Titre2("Mémoire vive (RAM)"));
        // Free memory is read once, when the page is built, only for the label; the test reads it
        // again when it starts.
        double libre = TestRam.GoLibres();
        var rang = Rangee();
        rang.Controls.Add(Etiquette("Quantité :"));
        // The label shows free memory minus 1.5 GB, at least 0.5: 12.3 GB free reads "10.8 Go
        // libres".
        rang.Controls.Add(choixRamGo = new Choix($"Le plus possible ({Math.Max(0.5, libre - 1.5):0.#} Go libres)", "2 Go", "4 Go", "8 Go", "16 Go")
        { Width = Theme.Scale(250) });
        rang.Controls.Add(Etiquette("Passes :"));
        rang.Controls.Add(choixRamPasses = new Choix("1 (rapide)", "2", "4 (approfondi)") { Width = Theme.Scale(140) });
        btnRam = new Bouton("Tester la RAM", true);
        btnRam.Click += (_, _) => LancerTestRam();
        rang.Controls.Add(btnRam);
        p.Controls.Add(rang);
        p.Controls.Add(jaugeRam = new Jauge { Tag = "plein", Margin = new Padding(0, Theme.Scale(4), 0, Theme.Scale(6)) });
        p.Controls.Add(lblRam = Texte("Ferme tes autres programmes avant le test : la mémoire qu'ils utilisent ne peut pas être vérifiée."));
        var rang2 = Rangee();
        var btnOff = new Bouton("Test Windows au redémarrage (plus complet)");
        // Opens Windows' own memory diagnostic after a confirmation; a failure to start it is
        // ignored.
        btnOff.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "L'outil de Windows teste TOUTE la mémoire, mais il faut redémarrer le PC.\n" +
                "Il ouvrira sa propre fenêtre pour choisir.\n\nOuvrir l'outil ?", NomProgramme,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo("mdsched.exe") { UseShellExecute = true }); } catch { }
            }
        };
        rang2.Controls.Add(btnOff);
        p.Controls.Add(rang2);

        p.Controls.Add(Titre2("Mémoire de la carte graphique (VRAM)"));
        var rangV = Rangee();
        btnVram = new Bouton("Tester la mémoire vidéo", true);
        btnVram.Click += (_, _) => LancerTestVram();
        rangV.Controls.Add(btnVram);
        p.Controls.Add(rangV);
        p.Controls.Add(jaugeVram = new Jauge { Tag = "plein", Margin = new Padding(0, Theme.Scale(4), 0, Theme.Scale(6)), Couleur = Theme.Vert });
        p.Controls.Add(lblVram = Texte("Vérifie environ 80 % de la mémoire de la carte graphique."));

        p.Controls.Add(Titre2("Résultats"));
        resRam = ListeConstats();
        p.Controls.Add(resRam);
        return p;
    }

    /// <summary>
    /// Starts the RAM test, or cancels it if it is already running; the cancelled run still ends
    /// below with its partial result.
    /// </summary>
    private async void LancerTestRam()
    {
        if (arretRam != null) { arretRam.Cancel(); return; }
        double libre = TestRam.GoLibres();
        // Index 0 asks for free memory minus 1.5 GB; the others ask for fixed sizes.
        double go = choixRamGo.SelectedIndex switch { 1 => 2, 2 => 4, 3 => 8, 4 => 16, _ => libre - 1.5 };
        // Each size is capped at free memory minus 1 GB: with 5 GB free, asking for 8 tests 4.
        go = Math.Min(go, libre - 1.0);
        // Below a quarter of a gigabyte the test is not started and the button stays unchanged.
        if (go < 0.25) { lblRam.Text = "Pas assez de mémoire libre. Ferme des programmes et réessaie."; return; }
        int passes = choixRamPasses.SelectedIndex switch { 1 => 2, 2 => 4, _ => 1 };

        arretRam = new CancellationTokenSource();
        btnRam.Text = "Arrêter"; btnRam.Rouge(true);
        // Created on the UI thread, so each report runs its callback there and can touch the label
        // and gauge.
        var progres = new Progress<(string txt, int pct)>(x =>
        {
            lblRam.Text = x.txt; jaugeRam.Valeur = x.pct;
        });
        var tok = arretRam.Token;
        // The test runs on the thread pool; the code after the await resumes on the UI thread.
        ResultatRam r = await Task.Run(() => TestRam.Lancer(go, passes,
            (t, v) => ((IProgress<(string, int)>)progres).Report((t, v)), tok));
        // Clearing the source first lets the next click start a new test instead of cancelling.
        arretRam = null;
        btnRam.Text = "Tester la RAM"; btnRam.Rouge(false);
        jaugeRam.Valeur = 100;

        // Only earlier RAM findings are replaced; VRAM findings in the same list stay.
        constatsMemoire.RemoveAll(c => c.Categorie == "RAM");
        // An error with nothing tested is a warning; any memory error is a problem; otherwise no
        // error, shown as informative instead of OK when the run also carried a message.
        if (r.Erreur != null && r.GoTestes == 0)
            constatsMemoire.Add(new Constat(Niveau.Attention, "RAM", "Le test de la mémoire n'a pas pu se faire", r.Erreur, ""));
        else if (r.Erreurs > 0)
            constatsMemoire.Add(new Constat(Niveau.Probleme, "RAM", $"{r.Erreurs:N0} erreur(s) dans la mémoire vive !",
                $"{r.GoTestes:0.0} Go testés en {r.Passes} passe(s).",
                "Un module est défectueux ou mal réglé : retirer XMP/EXPO, puis tester les modules un par un pour trouver le mauvais."));
        else constatsMemoire.Add(new Constat(r.Erreur != null ? Niveau.Info : Niveau.Ok, "RAM", $"Aucune erreur dans {r.GoTestes:0.0} Go de mémoire vive",
            $"{r.Passes} passe(s) de 7 motifs en {InfosSysteme.Duree(TimeSpan.FromSeconds(r.Secondes))}." + (r.Erreur != null ? " " + r.Erreur : ""), ""));
        lblRam.Text = "Test terminé.";
        MontrerConstats(resRam, constatsMemoire);
    }

    /// <summary>
    /// Same flow as the RAM test, for the graphics card memory, with no size or pass choice.
    /// </summary>
    private async void LancerTestVram()
    {
        if (arretVram != null) { arretVram.Cancel(); return; }
        arretVram = new CancellationTokenSource();
        btnVram.Text = "Arrêter"; btnVram.Rouge(true);
        var progres = new Progress<(string txt, int pct)>(x => { lblVram.Text = x.txt; jaugeVram.Valeur = x.pct; });
        var tok = arretVram.Token;
        ResultatVram r = await Task.Run(() => TestVram.Lancer((t, v) => ((IProgress<(string, int)>)progres).Report((t, v)), tok));
        arretVram = null;
        btnVram.Text = "Tester la mémoire vidéo"; btnVram.Rouge(false);

        // Only earlier VRAM findings are replaced, keeping the RAM ones.
        constatsMemoire.RemoveAll(c => c.Categorie == "VRAM");
        if (r.Erreur != null && r.GoTestes == 0)
            constatsMemoire.Add(new Constat(Niveau.Attention, "VRAM", "Le test de la mémoire vidéo n'a pas pu se faire", r.Erreur, ""));
        else if (r.Erreurs > 0)
            constatsMemoire.Add(new Constat(Niveau.Probleme, "VRAM", $"{r.Erreurs:N0} erreur(s) dans la mémoire de la carte graphique !",
                $"{r.GoTestes:0.0} Go testés sur {r.Carte}.",
                "Retirer tout surcadençage de la mémoire vidéo. Si ça continue, la carte est défectueuse (artefacts, plantages)."));
        else constatsMemoire.Add(new Constat(Niveau.Ok, "VRAM", $"Aucune erreur dans {r.GoTestes:0.0} Go de mémoire vidéo",
            r.Carte + (r.Erreur != null ? " — " + r.Erreur : ""), ""));
        lblVram.Text = "Test terminé.";
        // Both memory tests show their findings in the same results list.
        MontrerConstats(resRam, constatsMemoire);
    }

    // =================== Page Disques ===================

    private Control PageDisques()
    {
        var p = NouvellePage("Disques",
            "La santé de chaque disque (données S.M.A.R.T.) et un test de vitesse réelle.");

        grilleDisques = Grilles.Creer();
        grilleDisques.Dock = DockStyle.None; grilleDisques.Tag = "plein";
        foreach (var (n, t) in new[] { ("n", "Disque"), ("t", "Type"), ("ta", "Taille"), ("s", "Santé"),
            ("u", "Usure"), ("te", "Température"), ("h", "Heures"), ("e", "Erreurs") })
            grilleDisques.Columns.Add(n, t);
        grilleDisques.Columns[0].FillWeight = 220;
        // One row per disk known at startup; the list is not refreshed on this page.
        foreach (var d in infos.Disques)
        {
            int i = grilleDisques.Rows.Add(d.Nom, d.Type + " " + d.Bus, $"{d.TailleGo:0} Go",
                d.Sante + (d.Etat != "OK" ? " (" + d.Etat + ")" : ""),
                d.Usure is null ? "—" : d.Usure + " %",
                d.Temperature is null ? "—" : d.Temperature + " °C" + (d.TemperatureMax is { } tm ? $" (max {tm})" : ""),
                d.HeuresAllume?.ToString("N0") ?? "—",
                ((d.ErreursLecture ?? 0) + (d.ErreursEcriture ?? 0)) is var e && (d.ErreursLecture != null || d.ErreursEcriture != null) ? e.ToString() : "—");
            // Health colour: "Bonne" green, "Inconnue" muted, "Avertissement" yellow, and any
            // other value red.
            grilleDisques.Rows[i].Cells[3].Style.ForeColor = grilleDisques.Rows[i].Cells[3].Style.SelectionForeColor =
                d.Sante == "Bonne" ? Theme.Vert : d.Sante == "Inconnue" ? Theme.TexteDoux :
                d.Sante == "Avertissement" ? Theme.Jaune : Theme.Rouge;
        }
        // Sized to its rows, with room for at least one row even without disks, so the grid never
        // scrolls by itself.
        grilleDisques.Height = grilleDisques.ColumnHeadersHeight + Math.Max(1, infos.Disques.Count) * grilleDisques.RowTemplate.Height + 4;
        p.Controls.Add(grilleDisques);

        p.Controls.Add(Titre2("Test de vitesse"));
        var rang = Rangee();
        rang.Controls.Add(Etiquette("Disque :"));
        // Lists ready fixed and removable drives as "letter label (free space)"; dividing by
        // 1073741824 turns bytes into gigabytes.
        var lecteurs = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable)
            .Select(d => $"{d.Name.TrimEnd('\\')} {d.VolumeLabel} ({d.AvailableFreeSpace / 1073741824.0:0} Go libres)").ToArray();
        rang.Controls.Add(choixLecteur = new Choix(lecteurs) { Width = Theme.Scale(280) });
        rang.Controls.Add(Etiquette("Taille :"));
        rang.Controls.Add(choixTailleDisque = new Choix("1 Go", "4 Go") { Width = Theme.Scale(90) });
        btnDisque = new Bouton("Tester la vitesse", true);
        btnDisque.Click += (_, _) => LancerTestDisque();
        rang.Controls.Add(btnDisque);
        p.Controls.Add(rang);
        p.Controls.Add(jaugeDisque = new Jauge { Tag = "plein", Margin = new Padding(0, Theme.Scale(4), 0, Theme.Scale(6)) });
        p.Controls.Add(lblDisque = Texte("Un fichier temporaire est écrit puis effacé. Repères : disque dur 100 à 250 Mo/s, SSD SATA environ 500 Mo/s, SSD NVMe 1 500 à 7 000 Mo/s."));
        grilleVitesses = Grilles.Creer();
        grilleVitesses.Dock = DockStyle.None; grilleVitesses.Tag = "plein"; grilleVitesses.Height = Theme.Scale(170);
        foreach (var (n, t) in new[] { ("l", "Disque"), ("e", "Écriture"), ("le", "Lecture"), ("i", "4 Ko au hasard"), ("v", "Verdict") })
            grilleVitesses.Columns.Add(n, t);
        grilleVitesses.Columns[4].FillWeight = 220;
        p.Controls.Add(grilleVitesses);
        return p;
    }

    /// <summary>
    /// Starts a speed test on the chosen drive, or cancels the running one; results go to the speed
    /// grid and to the disk findings.
    /// </summary>
    private async void LancerTestDisque()
    {
        if (arretDisque != null) { arretDisque.Cancel(); return; }
        // Without any listed drive there is no selection, and nothing happens.
        if (choixLecteur.SelectedItem is not string sel) return;
        // The first two characters of the entry are the drive letter and colon, so "C: … (120 Go
        // libres)" becomes "C:\".
        string lecteur = sel[..2] + "\\";
        // The second size choice writes 4096 MB; the first 1024 MB.
        int mo = choixTailleDisque.SelectedIndex == 1 ? 4096 : 1024;
        arretDisque = new CancellationTokenSource();
        btnDisque.Text = "Arrêter"; btnDisque.Rouge(true);
        var progres = new Progress<(string txt, int pct)>(x => { lblDisque.Text = x.txt; jaugeDisque.Valeur = x.pct; });
        var tok = arretDisque.Token;
        ResultatDisque r = await Task.Run(() => TestDisque.Lancer(lecteur, mo,
            (t, v) => ((IProgress<(string, int)>)progres).Report((t, v)), tok));
        arretDisque = null;
        btnDisque.Text = "Tester la vitesse"; btnDisque.Rouge(false);
        jaugeDisque.Valeur = 100;
        // A failed test shows only its error: no grid row and no finding.
        if (r.Erreur != null) { lblDisque.Text = "Le test n'a pas pu se faire : " + r.Erreur; return; }
        string verdict; Niveau niv;
        // The verdict depends only on the read speed: below 60 MB/s, below 300, below 1000, and
        // above; 520 MB/s reads as a SATA SSD.
        if (r.LectureMo < 60) { verdict = "Très lent : disque fatigué, câble USB 2.0 ou disque presque plein"; niv = Niveau.Attention; }
        else if (r.LectureMo < 300) { verdict = "Vitesse de disque dur (ou SSD bridé)"; niv = Niveau.Info; }
        else if (r.LectureMo < 1000) { verdict = "Vitesse de SSD SATA : bien"; niv = Niveau.Ok; }
        else { verdict = "Vitesse de SSD NVMe : excellent"; niv = Niveau.Ok; }
        int i = grilleVitesses.Rows.Add(lecteur.TrimEnd('\\'), $"{r.EcritureMo:N0} Mo/s", $"{r.LectureMo:N0} Mo/s",
            $"{r.Iops4k:N0} par seconde", verdict);
        grilleVitesses.Rows[i].Cells[4].Style.ForeColor = grilleVitesses.Rows[i].Cells[4].Style.SelectionForeColor = Theme.CouleurNiveau(niv);
        // Replaces any earlier finding for the same drive, matched by the drive letter at the
        // start of its title.
        constatsDisques.RemoveAll(c => c.Titre.StartsWith(lecteur.TrimEnd('\\')));
        constatsDisques.Add(new Constat(niv, "Disques", $"{lecteur.TrimEnd('\\')} lit à {r.LectureMo:N0} Mo/s et écrit à {r.EcritureMo:N0} Mo/s",
            verdict + $". Accès au hasard de 4 Ko : {r.Iops4k:N0} par seconde.", ""));
        lblDisque.Text = "Test terminé.";
    }

    // =================== Page Bilan ===================

    private Control PageBilan()
    {
        // The full check page: the run and report buttons, the optional burn test, a progress
        // line, the summary and the merged findings.
        var p = NouvellePage("Bilan complet",
            "Passe tout le PC en revue : températures, pilotes, écrans bleus, erreurs matérielles, disques, mémoire, batterie et Internet.");

        var rang = Rangee();
        btnBilan = new Bouton("Lancer le bilan", true); btnBilan.Click += (_, _) => LancerBilan();
        btnRapport = new Bouton("Enregistrer le rapport"); btnRapport.Click += (_, _) => EnregistrerRapport();
        // Checked by default, so the full check includes a 3-minute burn test unless unticked.
        caseChauffeBilan = new CheckBox
        {
            Text = "Avec un test de chauffe de 3 minutes", Checked = true, ForeColor = Theme.Texte,
            AutoSize = true, Margin = new Padding(Theme.Scale(6), Theme.Scale(8), Theme.Scale(12), 0)
        };
        rang.Controls.Add(btnBilan); rang.Controls.Add(caseChauffeBilan); rang.Controls.Add(btnRapport);
        p.Controls.Add(rang);

        p.Controls.Add(lblBilan = Texte(""));
        p.Controls.Add(lblResume = new Label
        {
            Font = Theme.Police(13f, FontStyle.Bold), ForeColor = Theme.Texte, AutoSize = true,
            Margin = new Padding(0, Theme.Scale(4), 0, Theme.Scale(8)), Tag = "texte"
        });
        resBilan = ListeConstats();
        p.Controls.Add(resBilan);
        return p;
    }

    /// <summary>
    /// Runs the system checks, then an optional burn test, and finally merges every finding list
    /// into one sorted list with a summary line.
    /// </summary>
    private async void LancerBilan()
    {
        if (bilanEnCours) return;
        bilanEnCours = true;
        btnBilan.Enabled = false;
        lblResume.Text = "";
        // Clears the previous results before a new run.
        MontrerConstats(resBilan, Array.Empty<Constat>());

        try
        {
            // Captured before any burn test starts, so the checks see resting values.
            var repos = derniere;
            var progres = new Progress<string>(t => lblBilan.Text = t);
            // Disk info is read again because health values may have changed since startup; the
            // report sees the update too.
            infos.Disques = await Task.Run(InfosSysteme.LireDisques);
            // The checks run on the thread pool; progress text comes back to the UI thread through
            // `progres`.
            constatsBilan = await Task.Run(() => Bilan.Lancer(infos, repos, t => ((IProgress<string>)progres).Report(t)));
            // The check results are shown at once, before the burn test.
            MontrerConstats(resBilan, constatsBilan);

            // The burn test is skipped if unticked or if a test is already running; the last burn
            // findings are then merged as they are.
            if (caseChauffeBilan.Checked && !stressCpu.Actif && !stressGpu.Actif)
            {
                lblBilan.Text = "Test de chauffe de 3 minutes en cours (processeur et carte graphique)… Tu peux suivre sur la page Test de chauffe.";
                // Forces both parts for this test whatever was chosen on the burn test page.
                choixChauffe.SelectedIndex = 0;
                // Resumes only when `ArreterChauffe` completes the task, whether by the end of the
                // 3 minutes, a safety stop or a stop by the user.
                await DemarrerChauffe(TimeSpan.FromMinutes(3));
            }

            // Memory and disk findings come from tests run earlier, and stay empty if none was
            // run.
            var tous = constatsBilan.Concat(constatsChauffe).Concat(constatsMemoire).Concat(constatsDisques)
                .ToList();
            MontrerConstats(resBilan, Trier(tous));

            // The summary counts problems and warnings: any problem gives red, only warnings
            // yellow, neither green.
            int pb = tous.Count(c => c.Niveau == Niveau.Probleme), at = tous.Count(c => c.Niveau == Niveau.Attention);
            lblResume.Text = pb > 0
                ? $"{pb} problème(s) trouvé(s) et {at} point(s) à surveiller"
                : at > 0 ? $"Aucun problème grave, {at} point(s) à surveiller" : "Tout va bien : aucun problème trouvé";
            lblResume.ForeColor = pb > 0 ? Theme.Rouge : at > 0 ? Theme.Jaune : Theme.Vert;
            lblBilan.Text = $"Bilan fait le {DateTime.Now:yyyy-MM-dd à HH:mm}. Les tests de mémoire et de disque faits avant sont inclus.";
        }
        finally
        {
            // Runs even if a step throws, so the button is usable again.
            bilanEnCours = false;
            btnBilan.Enabled = true;
        }
    }

    /// <summary>
    /// Sorts by severity, problems first and OK last; LINQ's ordering is stable, so findings of the
    /// same level keep their order.
    /// </summary>
    private static List<Constat> Trier(IEnumerable<Constat> l)
        => l.OrderByDescending(c => c.Niveau == Niveau.Probleme ? 3 : c.Niveau == Niveau.Attention ? 2 : c.Niveau == Niveau.Info ? 1 : 0).ToList();

    /// <summary>
    /// Writes the HTML report from all four finding lists to the desktop and opens it in the
    /// default program.
    /// </summary>
    private void EnregistrerRapport()
    {
        // The name carries the minute, so two reports saved in the same minute share a file and
        // the second overwrites the first.
        string chemin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"Rapport Diagnostic Facile {DateTime.Now:yyyy-MM-dd HH-mm}.html");
        try
        {
            File.WriteAllText(chemin, Rapport.Html(infos, constatsBilan, constatsChauffe, constatsMemoire, constatsDisques));
            Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true });
            lblBilan.Text = "Rapport enregistré sur le Bureau : " + Path.GetFileName(chemin);
        }
        catch (Exception ex)
        {
            // Any failure, in writing or in opening the file, ends here with the error message.
            MessageBox.Show(this, "Le rapport n'a pas pu être enregistré.\n" + ex.Message, NomProgramme);
        }
    }

    // =================== Outils ===================

    private float? MaxEchantillons(Func<Mesure, float?> f)
    {
        // NaN marks the empty case: it is added only when no sample has a value, so the maximum is
        // NaN only then and becomes null.
        var max = echantillons.Select(p => f(p.m))
            .Where(v => v != null).Select(v => v!.Value).DefaultIfEmpty(float.NaN).Max();
        return float.IsNaN(max) ? null : max;
    }
}
