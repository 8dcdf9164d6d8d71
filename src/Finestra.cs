/*
 * Builds the main window: a navigation list on the left, a header, a work panel on the right and a
 * status footer. Choosing a navigation entry calls ApriPagina, which replaces the work panel's
 * content; entries 0 and 1 share one cleanup panel for folder scans and browser caches. Scans and
 * deletions run on a thread-pool task and return to the UI thread through continuations on the UI
 * scheduler, which fill risultatiCorrenti, shown 500 rows per page, with checked rows kept in
 * selezione. While occupata is true, navigation, sorting, checkbox handling and closing are held
 * back, and AggiornaComandi recomputes every button's state after each change. Preferences, the
 * whitelist and the deletion history are files in the per-user data folder held by dati.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

namespace PuliziaPC
{
    // L’interfaccia concentra preferenze, scansione, selezione, manutenzione ed eliminazione.
    internal sealed class Finestra : Form
    {
        /// <summary>
        /// Rows shown per list page; MostraPagina takes this slice and AggiornaComandi rounds the
        /// page count up, so 1201 results give 3 pages.
        /// </summary>
        private const int RighePagina = 500;
        private static readonly Color inchiostro = Color.FromArgb(21, 33, 48);
        private static readonly Color superficie = Color.FromArgb(255, 255, 255);
        private static readonly Color menu = Color.FromArgb(239, 244, 249);
        private static readonly Color testoMenu = Color.FromArgb(31, 41, 55);
        /// <summary>
        /// Two-letter codes drawn in compact mode when icons are off; indexed by navigation item,
        /// so it must keep the order and count of the ten navigation entries, as dettagli and
        /// iconeNavigazione must.
        /// </summary>
        private static readonly string[] sigle = new[]
        {
            "FI", "CA", "AV", "SI", "WL", "ST", "WI", "RE", "IM", "VU"
        };
        /// <summary>
        /// Subtitle that ApriPagina shows under the title, looked up by the page index.
        /// </summary>
        private static readonly string[] dettagli = new[]
        {
            "Cerca residui, duplicati o file grandi nella cartella che scegli.",
            "Scegli una cache del browser e rivedi i file da eliminare.",
            "Gestisci i programmi che partono con il tuo account.",
            "Controlla antivirus, firewall e porte in ascolto.",
            "Proteggi percorsi ed estensioni dalle pulizie.",
            "Consulta le operazioni di pulizia completate.",
            "Accedi agli strumenti di manutenzione e alle informazioni sul PC.",
            "Cerca voci di avvio orfane o avvia il controllo esteso.",
            "Personalizza il carattere, i colori e le icone.",
            "Controlla le protezioni locali e leggi i suggerimenti per intervenire."
        };
        /// <summary>
        /// Base column captions; OrdinaPerColonna rebuilds every header from these, adding an
        /// arrow, and their order matches the column numbers ConfrontaRisultati switches on.
        /// </summary>
        private static readonly string[] intestazioni = new[]
        {
            "Nome", "Dimensione", "Ultima modifica", "Percorso", "Gruppo"
        };
        /// <summary>
        /// statusBar sits at the top of the footer; footerCompatto is shown under it only in narrow
        /// windows, to hold the credit label.
        /// </summary>
        private readonly StatusStrip statusBar, footerCompatto;
        private readonly ToolStripStatusLabel credito;
        private readonly ToolTip suggerimentoNav;
        private static readonly Icon[] iconeNavigazione = new[]
        {
            SystemIcons.Application, SystemIcons.Information, SystemIcons.Question, SystemIcons.Shield,
            SystemIcons.Shield, SystemIcons.Information, SystemIcons.Application, SystemIcons.Warning,
            SystemIcons.WinLogo, SystemIcons.Shield
        };
        /// <summary>
        /// Set by DimensionaNavigazione; the item drawing and the hover tooltip both change with
        /// it.
        /// </summary>
        private bool menuCompatto;
        /// <summary>
        /// Index of the navigation item under the mouse, -1 when none, used only for the hover
        /// background.
        /// </summary>
        private int vocePuntata = -1;

        private readonly ComboBox tipo;
        private readonly TextBox cartella;
        private readonly Button scegli, avvia, annulla, elimina, cache, tuttaCache, precedentePagina, prossimaPagina;
        private readonly Label numeroPagina;
        private readonly ColumnStyle larghezzaNavigazione;
        /// <summary>
        /// Replaced, not modified, by Mostra and OrdinaRisultati, so other code must not keep a
        /// reference to an old list.
        /// </summary>
        private List<Risultato> risultatiCorrenti = new List<Risultato>();
        /// <summary>
        /// Checked results across all pages; MostraPagina restores each row's Checked state from
        /// here, so checks survive page changes and re-sorting.
        /// </summary>
        private readonly HashSet<Risultato> selezione = new HashSet<Risultato>();
        /// <summary>
        /// Maps each duplicate-group key to a 1-based number in order of first appearance; the
        /// number fills the Gruppo column and drives sorting on it.
        /// </summary>
        private readonly Dictionary<string, int> gruppiRisultati = new Dictionary<string, int>();
        /// <summary>
        /// -1 means no column chosen, so results keep the order the scan returned.
        /// </summary>
        private int colonnaOrdinata = -1;
        private bool crescente = true;
        private Preferenze preferenze;
        private Font fontUtente, fontTitolo;
        /// <summary>
        /// Body and title font pairs cached by family and size, so returning to an earlier setting
        /// reuses them; all are disposed with the form.
        /// </summary>
        private readonly Dictionary<Tuple<string, float>, Tuple<Font, Font>> fontInterfaccia =
            new Dictionary<Tuple<string, float>, Tuple<Font, Font>>();
        /// <summary>
        /// Zero-based page of the results list, distinct from pagina, which is the navigation page.
        /// </summary>
        private int paginaRisultati = 0;
        /// <summary>
        /// True while MostraPagina rebuilds rows, so the ItemChecked events raised by setting
        /// Checked do not edit selezione.
        /// </summary>
        private bool aggiornaRighe = false;
        private readonly ToolStripButton eleva;
        private readonly ToolStripProgressBar indicatore;
        private readonly ToolStripStatusLabel stato;
        private readonly ListBox navigazione;
        private readonly Panel lavoro;
        private readonly Label titolo, marchio, descrizione;
        private readonly TableLayoutPanel layout, pulizia;
        /// <summary>
        /// Folder remembered for the file-cleanup page while other pages are open; starts as the
        /// user's Downloads folder when it exists.
        /// </summary>
        private string ultimaCartella = "";
        private int pagina = 0;

        private readonly ListView elenco;
        /// <summary>
        /// Per-user data folder holding whitelist.txt, storico.txt and the preferences.
        /// </summary>
        private readonly string dati = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PuliziaPC");
        /// <summary>
        /// Exists only during a scan; deletions do not create one, which keeps the stop button
        /// disabled while deleting.
        /// </summary>
        private CancellationTokenSource scansione;
        /// <summary>
        /// True from the start of a scan or deletion until TerminaOperazione.
        /// </summary>
        private bool occupata;

        /// <summary>
        /// Windows Forms dialogs such as FolderBrowserDialog need the single-threaded apartment,
        /// and SetCompatibleTextRenderingDefault must run before any window is created.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Finestra());
        }

        /// <summary>
        /// Every control is created before ApplicaPreferenze runs, because it and
        /// DimensionaNavigazione touch titolo, marchio, navigazione, credito and the action
        /// buttons.
        /// </summary>
        private Finestra()
        {
            cartella = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
            larghezzaNavigazione = new ColumnStyle(SizeType.Absolute, 184F);
            layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, RowCount = 3 };
            marchio = new Label { Text = "CheckWin", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            descrizione = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            statusBar = new StatusStrip { Dock = DockStyle.Top, SizingGrip = false, ShowItemToolTips = true };
            footerCompatto = new StatusStrip { Dock = DockStyle.Bottom, SizingGrip = false };
            credito = new ToolStripStatusLabel();
            suggerimentoNav = new ToolTip();
            tipo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
            scegli = Bottone("Scegli cartella");
            avvia = Bottone("Scansiona");
            annulla = Bottone("Interrompi");
            elimina = Bottone("Elimina selezionati…");
            cache = Bottone("Cache Internet");
            tuttaCache = Bottone("Seleziona cache");
            precedentePagina = Bottone("‹");
            prossimaPagina = Bottone("›");
            numeroPagina = new Label { AutoSize = true, Padding = new Padding(3, 7, 3, 0) };
            eleva = new ToolStripButton("Riavvia come amministratore");
            indicatore = new ToolStripProgressBar { Width = 112, Visible = false };
            stato = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            navigazione = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, ItemHeight = 32 };
            lavoro = new Panel { Dock = DockStyle.Fill };
            titolo = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(23, 91, 77), Font = new Font("Segoe UI", 18F, FontStyle.Bold)
            };
            pulizia = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            elenco = new ListView
            {
                View = View.Details, CheckBoxes = true, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false
            };
            Text = "CheckWin"; Icon = SystemIcons.Shield;
            // Preferences must be loaded before ApplicaPreferenze and before the accent strip
            // below reads AccentoAttivo.
            preferenze = Preferenze.Leggi(dati);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(1100, 660); MinimumSize = new Size(620, 440);
            ApplicaPreferenze();
            // The navigation column uses the larghezzaNavigazione instance so that
            // DimensionaNavigazione can resize it later just by changing Width.
            layout.ColumnStyles.Add(larghezzaNavigazione);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Header, content and footer rows; the header and footer heights set here are
            // overwritten by DimensionaNavigazione.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            Controls.Add(layout);
            marchio.BackColor = menu; marchio.ForeColor = testoMenu; marchio.Margin = new Padding(0);
            layout.Controls.Add(marchio, 0, 0);
            var intestazione = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                Padding = new Padding(14, 4, 12, 0), Margin = new Padding(12, 0, 0, 0), BackColor = superficie
            };
            intestazione.RowStyles.Add(new RowStyle(SizeType.Percent, 61));
            intestazione.RowStyles.Add(new RowStyle(SizeType.Percent, 39));
            intestazione.RowStyles.Add(new RowStyle(SizeType.Absolute, 4));
            intestazione.Controls.Add(titolo, 0, 0); intestazione.Controls.Add(descrizione, 0, 1);
            // Named so ApplicaPreferenze can find it later and recolor it when the accent changes.
            intestazione.Controls.Add(new Panel
            {
                Name = "Accento", Dock = DockStyle.Fill, Margin = new Padding(0),
                BackColor = preferenze.AccentoAttivo
            }, 0, 2);
            layout.Controls.Add(intestazione, 1, 0);
            navigazione.BackColor = menu; navigazione.ForeColor = testoMenu; navigazione.Margin = new Padding(0);
            navigazione.AccessibleName = "Funzioni di CheckWin";
            navigazione.Items.AddRange(new object[]
            {
                "Pulizia file", "Cache Internet", "Accelera avvio", "Sicurezza", "Whitelist", "Storico",
                "Strumenti di Windows", "Pulizia registro", "Impostazioni", "Analisi vulnerabilità"
            });
            // Measured again now that the items exist, since the column width depends on the
            // widest item text.
            DimensionaNavigazione();
            navigazione.DrawMode = DrawMode.OwnerDrawFixed;
            // Selected items get a lightened accent fill plus a 3-pixel accent bar, hovered items
            // a pale blue only while the list is enabled, and the rest the menu color; compact
            // mode draws only a centered 22-pixel icon or the two-letter code, otherwise an icon
            // and an ellipsized label.
            navigazione.DrawItem += (sender, e) =>
            {
                // A negative index comes for an empty list and has nothing to draw.
                if (e.Index < 0) return;
                bool attiva = (e.State & DrawItemState.Selected) != 0;
                Color sfondo = attiva ? SfumaAccento(preferenze.AccentoAttivo) : e.Index == vocePuntata && navigazione.Enabled ?
                    Color.FromArgb(228, 236, 245) : menu;
                using (var brush = new SolidBrush(sfondo)) e.Graphics.FillRectangle(brush, e.Bounds);
                if (attiva) using (var marker = new SolidBrush(preferenze.AccentoAttivo))
                    e.Graphics.FillRectangle(marker, e.Bounds.X + 2, e.Bounds.Y + 7, 3, e.Bounds.Height - 14);
                if (menuCompatto)
                {
                    if (preferenze.Icone) e.Graphics.DrawIcon(iconeNavigazione[e.Index],
                        new Rectangle(e.Bounds.X + (e.Bounds.Width - 22) / 2, e.Bounds.Y + (e.Bounds.Height - 22) / 2, 22, 22));
                    else TextRenderer.DrawText(e.Graphics, sigle[e.Index], e.Font, e.Bounds,
                        Preferenze.TestoSu(sfondo), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    e.DrawFocusRectangle(); return;
                }
                // Text starts 43 pixels in to clear the 20-pixel icon at offset 13, or 15 pixels
                // in without icons; DimensionaNavigazione uses the same margins.
                int margine = preferenze.Icone ? 43 : 15;
                if (preferenze.Icone) e.Graphics.DrawIcon(iconeNavigazione[e.Index],
                    new Rectangle(e.Bounds.X + 13, e.Bounds.Y + (e.Bounds.Height - 20) / 2, 20, 20));
                var testo = new Rectangle(e.Bounds.X + margine, e.Bounds.Y, e.Bounds.Width - margine, e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, navigazione.Items[e.Index].ToString(), e.Font, testo,
                    Preferenze.TestoSu(sfondo), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                e.DrawFocusRectangle();
            };
            layout.Controls.Add(navigazione, 0, 1);
            // Repaints only when the hovered item changes; the tooltip gives the full name only in
            // compact mode, where no label is drawn, and an empty string clears it.
            navigazione.MouseMove += (sender, e) =>
            {
                int indice = navigazione.IndexFromPoint(e.Location);
                if (indice == vocePuntata) return;
                vocePuntata = indice; navigazione.Invalidate();
                suggerimentoNav.SetToolTip(navigazione, menuCompatto && indice >= 0 ? navigazione.Items[indice].ToString() : "");
            };
            // Clears the hover highlight once the mouse leaves the list.
            navigazione.MouseLeave += (sender, e) => { vocePuntata = -1; navigazione.Invalidate(); };
            lavoro.Margin = new Padding(12, 8, 0, 0); lavoro.BackColor = superficie;
            layout.Controls.Add(lavoro, 1, 1);
            statusBar.Items.Add(stato); statusBar.Items.Add(indicatore);
            // Credit label with the assembly version cut to three parts; DimensionaNavigazione
            // later moves it between the two strips.
            credito.Text = "C(2026) Mario Bianchi · v" + typeof(Finestra).Assembly.GetName().Version.ToString(3);
            statusBar.Items.Add(credito);
            statusBar.ShowItemToolTips = true;
            // Privilegi.Amministratore decides both this label and whether the restart button is
            // added at all.
            statusBar.Items.Add(new ToolStripStatusLabel(Privilegi.Amministratore ? "Amministratore" : "Utente standard"));
            if (!Privilegi.Amministratore)
            {
                eleva.ToolTipText = "Riavvia con autorizzazione UAC per sbloccare i comandi riservati.";
                eleva.Click += (sender, e) =>
                {
                    // Ignored while busy; the window closes only when Privilegi.Riavvia returns
                    // true, so a refused restart keeps it open.
                    if (!occupata && Privilegi.Riavvia(this)) Close();
                };
                statusBar.Items.Add(eleva);
            }
            // Both strips and their container share one color, so the footer reads as a single
            // band.
            statusBar.BackColor = footerCompatto.BackColor = Color.FromArgb(228, 236, 245);
            var contenitoreFooter = new Panel
            {
                Dock = DockStyle.Fill, Margin = new Padding(0, 5, 0, 0), BackColor = statusBar.BackColor
            };
            contenitoreFooter.Controls.AddRange(new Control[] { statusBar, footerCompatto });
            layout.Controls.Add(contenitoreFooter, 0, 2);
            layout.SetColumnSpan(contenitoreFooter, 2);
            // The toolbar row is placed at row 0, the folder row at row 1, and the list fills row
            // 2.
            pulizia.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            pulizia.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            pulizia.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var riga = new TableLayoutPanel
            {
                ColumnCount = 2, Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            };
            riga.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            riga.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            riga.Controls.Add(cartella, 0, 0); riga.Controls.Add(scegli, 1, 0);
            pulizia.Controls.Add(riga, 0, 1);
            // Scansiona casts the selected index straight to Analisi, so the order of these
            // entries fixes which analysis each one starts.
            tipo.Items.AddRange(new[] { "Residui da almeno 7 giorni", "Duplicati esatti", "File da 10 MiB" });
            tipo.SelectedIndex = 0;
            // One wrapping toolbar holds the controls of both cleanup pages; AggiornaComandi shows
            // only those that suit the current page.
            pulizia.Controls.Add(Barra(tipo, cache, avvia, annulla, tuttaCache, elimina,
                precedentePagina, numeroPagina, prossimaPagina), 0, 0);
            // Columns follow the order of intestazioni; the size column is right-aligned.
            elenco.Columns.Add(intestazioni[0], 200); elenco.Columns.Add(intestazioni[1], 120, HorizontalAlignment.Right);
            elenco.Columns.Add(intestazioni[2], 170); elenco.Columns.Add(intestazioni[3], 350);
            elenco.Columns.Add(intestazioni[4], 100);
            elenco.ColumnClick += (sender, e) => OrdinaPerColonna(e.Column);
            pulizia.Controls.Add(elenco, 0, 2);
            // A chosen folder goes into cartella, whose TextChanged handler resets the results.
            scegli.Click += (sender, e) =>
            {
                using (var browser = new FolderBrowserDialog { Description = "Cartella da analizzare", ShowNewFolderButton = false })
                    if (browser.ShowDialog(this) == DialogResult.OK) cartella.Text = browser.SelectedPath;
            };
            // Results belong to the previous folder and analysis type, so any change of either
            // discards them.
            cartella.TextChanged += (sender, e) => Reset();
            tipo.SelectedIndexChanged += (sender, e) => Reset();
            avvia.Click += (sender, e) => Scansiona();
            // Only requests cancellation; the scan continuation notices it and ends the operation.
            annulla.Click += (sender, e) => { if (scansione != null) scansione.Cancel(); };
            elimina.Click += (sender, e) => Rimuovi();
            // ScegliCache returns null when no cache is chosen; otherwise the path replaces the
            // folder and a scan starts at once.
            cache.Click += (sender, e) =>
            {
                try
                {
                    string percorso = Manutenzione.ScegliCache(this);
                    if (percorso == null) return;
                    cartella.Text = percorso; Scansiona();
                }
                catch (Exception ex) { Errore(ex); }
            };
            // Selects every result on all pages, not only the visible rows; MostraPagina then
            // redraws the checks under its guard flag.
            tuttaCache.Click += (sender, e) =>
            {
                selezione.UnionWith(risultatiCorrenti);
                MostraPagina(); AggiornaSelezione();
            };
            // Page bounds are enforced by the enabled state that AggiornaComandi gives these
            // buttons, not here.
            precedentePagina.Click += (sender, e) => { paginaRisultati--; MostraPagina(); AggiornaComandi(); };
            prossimaPagina.Click += (sender, e) => { paginaRisultati++; MostraPagina(); AggiornaComandi(); };
            elenco.ItemChecked += (sender, e) =>
            {
                // Ignored while busy, while rows are being rebuilt, or for rows whose Tag is not a
                // result.
                if (occupata || aggiornaRighe || !(e.Item.Tag is Risultato file)) return;
                if (e.Item.Checked) selezione.Add(file); else selezione.Remove(file);
                AggiornaSelezione();
            };
            // While busy, closing is refused and a running scan is asked to stop; the user must
            // close again after the operation ends, and a deletion cannot be stopped.
            FormClosing += (sender, e) =>
            {
                if (!occupata) return;
                if (scansione != null) scansione.Cancel();
                e.Cancel = true;
            };
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(downloads)) ultimaCartella = downloads;
            // The handler is attached before the first selection so that page 0 is built through
            // ApriPagina.
            navigazione.SelectedIndexChanged += (sender, e) => ApriPagina(navigazione.SelectedIndex);
            navigazione.SelectedIndex = 0;
            // Every resize re-evaluates the compact menu and the footer layout.
            ClientSizeChanged += (sender, e) => DimensionaNavigazione();
            DimensionaNavigazione();
            // The tooltip and the cached fonts are not child controls, so they are released here
            // explicitly.
            Disposed += (sender, e) =>
            {
                suggerimentoNav.Dispose();
                foreach (var font in fontInterfaccia.Values) { font.Item1.Dispose(); font.Item2.Dispose(); }
            };
        }

        /// <summary>
        /// Takes the font pair from the cache or creates it: a body font at the chosen size and a
        /// title font in the same family at that size plus 7, never under 17 (10 gives 17, 12 gives
        /// 19), then reapplies colors, item height and button styles.
        /// </summary>
        private void ApplicaPreferenze()
        {
            var chiave = Tuple.Create(preferenze.Carattere, preferenze.Dimensione);
            Tuple<Font, Font> caratteri;
            if (!fontInterfaccia.TryGetValue(chiave, out caratteri))
            {
                var carattere = new Font(preferenze.Carattere, preferenze.Dimensione);
                caratteri = Tuple.Create(carattere, new Font(carattere.FontFamily,
                    Math.Max(17F, preferenze.Dimensione + 7F)));
                fontInterfaccia.Add(chiave, caratteri);
            }
            fontUtente = caratteri.Item1;
            fontTitolo = caratteri.Item2;
            Font = fontUtente; titolo.Font = fontTitolo; marchio.Font = fontTitolo;
            BackColor = preferenze.SfondoAttivo; titolo.ForeColor = inchiostro;
            descrizione.ForeColor = Color.FromArgb(66, 83, 106);
            // Searches nested controls; during the constructor's first call the accent strip does
            // not exist yet, hence the null check.
            var accento = layout.Controls.Find("Accento", true).FirstOrDefault();
            if (accento != null) accento.BackColor = preferenze.AccentoAttivo;
            // Items stay at least 38 pixels tall, or font height plus 14 for larger fonts.
            navigazione.ItemHeight = Math.Max(38, fontUtente.Height + 14);
            StileAzione(avvia, preferenze.AccentoAttivo);
            StileAzione(elimina, preferenze.EliminazioneAttiva);
            DimensionaNavigazione(); navigazione.Invalidate();
        }

        /// <summary>
        /// The normal width is the widest item text plus icon margin, scrollbar width and 12, at
        /// least 205; with 150-pixel text, icons and a 17-pixel scrollbar that is 222, so the menu
        /// turns compact below 832 pixels of client width.
        /// </summary>
        private void DimensionaNavigazione()
        {
            int margine = preferenze.Icone ? 43 : 15;
            int larghezza = navigazione.Items.Cast<object>().Select(x => TextRenderer.MeasureText(x.ToString(), Font).Width).DefaultIfEmpty(0).Max();
            int normale = Math.Max(205, larghezza + margine + SystemInformation.VerticalScrollBarWidth + 12);
            menuCompatto = ClientSize.Width < normale + 610;
            // Compact width fits one icon or code: twice the font height plus 14, never under 55.
            larghezzaNavigazione.Width = menuCompatto ? Math.Max(55, Font.Height * 2 + 14) : normale;
            // The brand label switches to its short form in compact mode, and the subtitle is
            // hidden.
            marchio.Text = menuCompatto ? "CW" : "CheckWin";
            descrizione.Visible = !menuCompatto;
            // The first call, from ApplicaPreferenze in the constructor, runs before the rows
            // exist, so this block is skipped then.
            if (layout.RowStyles.Count == 3)
            {
                // The footer has its own threshold of 840 pixels; adding the credit label to one
                // strip's Items moves it out of the other, and the Owner checks avoid moving it on
                // every resize.
                bool compatto = ClientSize.Width < 840;
                if (compatto && credito.Owner != footerCompatto) footerCompatto.Items.Add(credito);
                // Reinserted after the status text and progress bar, with Math.Min keeping the
                // index within the item count.
                if (!compatto && credito.Owner != statusBar) statusBar.Items.Insert(Math.Min(2, statusBar.Items.Count), credito);
                footerCompatto.Visible = compatto;
                // Header height is 58 in compact mode, otherwise three font heights plus 14 and at
                // least 76; the footer fits the visible strips plus 8.
                layout.RowStyles[0].Height = menuCompatto ? 58 : Math.Max(76, Font.Height * 3 + 14);
                layout.RowStyles[2].Height = statusBar.PreferredSize.Height +
                    (compatto ? footerCompatto.PreferredSize.Height : 0) + 8;
            }
            navigazione.Invalidate();
        }

        /// <summary>
        /// Ignored for no selection or while busy; at this point pagina still holds the page being
        /// left.
        /// </summary>
        private void ApriPagina(int indice)
        {
            if (indice < 0 || occupata) return;
            // Only the file-cleanup page remembers its folder, and an empty folder does not
            // overwrite the saved one.
            if (pagina == 0) ultimaCartella = cartella.Text.Length == 0 ? ultimaCartella : cartella.Text;
            // Moving between pages 0 and 1 keeps the shared cleanup panel; otherwise every child
            // is removed and disposed except that panel, which is reused on later visits.
            bool conservaPulizia = indice <= 1 && lavoro.Controls.Contains(pulizia);
            while (!conservaPulizia && lavoro.Controls.Count > 0)
            {
                Control corrente = lavoro.Controls[0];
                lavoro.Controls.Remove(corrente);
                if (corrente != pulizia) corrente.Dispose();
            }
            pagina = indice; titolo.Text = navigazione.Items[indice].ToString();
            descrizione.Text = dettagli[indice]; stato.Text = "Pronto";
            if (indice <= 1)
            {
                if (!conservaPulizia) lavoro.Controls.Add(pulizia);
                // The cache page starts empty, while the file page gets its saved folder; Reset is
                // called explicitly because TextChanged does not fire when the text stays the
                // same.
                cartella.Text = indice == 1 ? "" : ultimaCartella; Reset();
                return;
            }
            switch (indice)
            {
                // Views that are forms are embedded with Incorpora; the others are added as plain
                // controls. The second argument to Avvio.Crea tells its two pages apart.
                case 2: Incorpora(lavoro, Avvio.Crea(this, false)); break;
                case 3: Incorpora(lavoro, Sicurezza.Crea(this)); break;
                case 4: ApriWhitelist(); break;
                case 5: ApriStorico(); break;
                case 6: lavoro.Controls.Add(StrumentiWindows.Crea(this)); break;
                case 7: Incorpora(lavoro, Avvio.Crea(this, true)); break;
                // The preferences panel receives SalvaPreferenze as its callback for saving.
                case 8: lavoro.Controls.Add(Preferenze.Pannello(this, preferenze, SalvaPreferenze)); break;
                case 9: lavoro.Controls.Add(Vulnerabilita.Crea(this)); break;
            }
        }

        /// <summary>
        /// Saves first and only then replaces and applies the preferences, so a failed save leaves
        /// the old ones active.
        /// </summary>
        private void SalvaPreferenze(Preferenze nuove)
        {
            try { nuove.Salva(dati); preferenze = nuove; ApplicaPreferenze(); stato.Text = "Impostazioni salvate"; }
            catch (Exception ex) { Errore(ex); }
        }

        /// <summary>
        /// A form can be a child control only with TopLevel false, and it stays hidden until Show
        /// is called.
        /// </summary>
        internal static void Incorpora(Control contenitore, Form vista)
        {
            vista.TopLevel = false; vista.FormBorderStyle = FormBorderStyle.None; vista.Dock = DockStyle.Fill;
            contenitore.Controls.Add(vista); vista.Show();
        }

        private static Button Bottone(string testo)
        {
            return new Button { Text = testo, AutoSize = true, MinimumSize = new Size(0, 30), Padding = new Padding(6, 2, 6, 2) };
        }

        private static FlowLayoutPanel Barra(params Control[] controlli)
        {
            var barra = CreaBarraAdattabile();
            barra.Controls.AddRange(controlli);
            return barra;
        }

        /// <summary>
        /// Shared wrapping toolbar: it auto-sizes to its contents and wraps buttons onto new lines
        /// in narrow panels.
        /// </summary>
        internal static FlowLayoutPanel CreaBarraAdattabile()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true, Padding = new Padding(0, 2, 0, 2)
            };
        }

        /// <summary>
        /// Flat colored style while enabled and grey while disabled; it reads Enabled, so it must
        /// be applied again after each state change, as AggiornaComandi does.
        /// </summary>
        private static void StileAzione(Button pulsante, Color sfondo)
        {
            pulsante.FlatStyle = FlatStyle.Flat; pulsante.FlatAppearance.BorderSize = 0;
            pulsante.UseVisualStyleBackColor = false;
            pulsante.BackColor = pulsante.Enabled ? sfondo : Color.FromArgb(229, 234, 240);
            pulsante.ForeColor = pulsante.Enabled ? Preferenze.TestoSu(sfondo) : Color.FromArgb(62, 73, 88);
            pulsante.Cursor = pulsante.Enabled ? Cursors.Hand : Cursors.Default;
        }

        /// <summary>
        /// Mixes one part accent with four parts white per channel: (0, 120, 215) gives (204, 228,
        /// 247).
        /// </summary>
        internal static Color SfumaAccento(Color accento)
        {
            return Color.FromArgb((accento.R + 255 * 4) / 5, (accento.G + 255 * 4) / 5, (accento.B + 255 * 4) / 5);
        }

        /// <summary>
        /// Uses the owner's accent color when the owner is this window, otherwise
        /// Preferenze.BluWindows.
        /// </summary>
        internal static Schede CreaSchede(Form owner)
        {
            var finestra = owner as Finestra;
            return new Schede(finestra == null ? Preferenze.BluWindows : finestra.preferenze.AccentoAttivo);
        }

        /// <summary>
        /// Under 1024 bytes prints the exact count; otherwise divides by 1024 until below 1024 or
        /// TiB, with one optional decimal in the current culture: 1536 gives 1.5 KiB and 10485760
        /// gives 10 MiB.
        /// </summary>
        private static string Misura(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            double valore = bytes; string[] unita = { "B", "KiB", "MiB", "GiB", "TiB" };
            int indice = 0; while (valore >= 1024 && indice < unita.Length - 1) { valore /= 1024; indice++; }
            return valore.ToString("0.#") + " " + unita[indice];
        }

        /// <summary>
        /// A missing file yields an empty array, so no whitelist and no history both read as empty.
        /// </summary>
        private string[] Leggi(string file)
        {
            string percorso = Path.Combine(dati, file);
            return File.Exists(percorso) ? File.ReadAllLines(percorso) : new string[0];
        }

        /// <summary>
        /// Clears the results, then shows free and total space of the folder's drive; the finally
        /// block refreshes the commands even after the early return.
        /// </summary>
        private void Reset()
        {
            SvuotaRisultati();
            try
            {
                if (string.IsNullOrEmpty(cartella.Text)) { stato.Text = "Scegli una cartella per iniziare."; return; }
                // A relative or network path is refused by Normalizza, whose IOException becomes the
                // local path hint; IOException from DriveInfo means a drive that is not ready.
                string radice;
                try { radice = Path.GetPathRoot(Motore.Normalizza(cartella.Text)); }
                catch (IOException ex) { throw new ArgumentException(ex.Message, ex); }
                // The drive is built from the root of the normalized path, so folders anywhere on
                // one drive report the same figures.
                var disco = new DriveInfo(radice);
                stato.Text = disco.Name + "   " + Misura(disco.AvailableFreeSpace) + " disponibili / " +
                    Misura(disco.TotalSize) + " totali";
            }
            catch (IOException) { stato.Text = "Spazio del disco non disponibile."; }
            catch (ArgumentException) { stato.Text = "Indica un percorso locale, per esempio C: o C:\\Users."; }
            finally { AggiornaComandi(); }
        }

        /// <summary>
        /// Recomputes every command's visibility and enabled state from occupata, the current page,
        /// the selection and the result count.
        /// </summary>
        private void AggiornaComandi()
        {
            navigazione.Enabled = !occupata;
            eleva.Enabled = !occupata;
            // The folder chooser and analysis type belong to page 0 and the cache button to page
            // 1; the folder box is editable only on page 0 while idle.
            scegli.Visible = tipo.Visible = pagina == 0; cache.Visible = pagina == 1;
            scegli.Enabled = tipo.Enabled = cache.Enabled = !occupata;
            cartella.ReadOnly = occupata || pagina != 0; elenco.Enabled = !occupata;
            avvia.Enabled = !occupata && !string.IsNullOrEmpty(cartella.Text);
            elimina.Enabled = !occupata && selezione.Count > 0;
            StileAzione(avvia, preferenze.AccentoAttivo);
            StileAzione(elimina, preferenze.EliminazioneAttiva);
            annulla.Enabled = occupata && scansione != null;
            tuttaCache.Visible = pagina == 1;
            tuttaCache.Enabled = !occupata && risultatiCorrenti.Count > 0;
            // Rounded-up page count: 0 results give 0 pages and 501 give 2; the paging controls
            // appear only for more than one page.
            int pagine = (risultatiCorrenti.Count + RighePagina - 1) / RighePagina;
            precedentePagina.Visible = prossimaPagina.Visible = numeroPagina.Visible = pagine > 1;
            precedentePagina.Enabled = !occupata && paginaRisultati > 0;
            prossimaPagina.Enabled = !occupata && paginaRisultati + 1 < pagine;
            numeroPagina.Text = (paginaRisultati + 1) + "/" + pagine;
        }

        /// <summary>
        /// Summary such as count of results, count selected and their total size; nothing is
        /// written when there are no results.
        /// </summary>
        private void AggiornaSelezione()
        {
            AggiornaComandi();
            if (risultatiCorrenti.Count == 0) return;
            stato.Text = risultatiCorrenti.Count + " risultati · " + selezione.Count + " selezionati · " +
                Misura(selezione.Sum(x => x.Byte));
        }

        /// <summary>
        /// Keeps the current list order, not the hash set's order, and includes only results still
        /// in the list.
        /// </summary>
        private List<Risultato> Selezionati()
        {
            return risultatiCorrenti.Where(selezione.Contains).ToList();
        }

        /// <summary>
        /// GetBaseException reaches the underlying cause, so a failed task shows the real error
        /// rather than its wrapper.
        /// </summary>
        private void Errore(Exception ex)
        {
            MessageBox.Show(this, ex.GetBaseException().Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// A Motore is built from the folder, the whitelist and the cache flag; if that throws,
        /// nothing starts. The cache page always uses Analisi.Cache, the file page the chosen type.
        /// </summary>
        private void Scansiona()
        {
            Motore motore;
            try { motore = new Motore(cartella.Text, Leggi("whitelist.txt"), pagina == 1); }
            catch (Exception ex) { Errore(ex); return; }
            var categoria = pagina == 1 ? Analisi.Cache : (Analisi)tipo.SelectedIndex;
            SvuotaRisultati();
            scansione = new CancellationTokenSource(); var token = scansione.Token;
            occupata = true; Progresso("Scansione in corso", null); AggiornaComandi();
            var interfaccia = TaskScheduler.FromCurrentSynchronizationContext();
            // Progress is marshalled with BeginInvoke and dropped once the operation has ended;
            // passing the token also lets a scan cancelled before starting finish as Canceled
            // without running.
            Task.Factory.StartNew(() => motore.Scansiona(categoria, token, (info, percentuale) =>
                BeginInvoke((Action)(() => { if (occupata) Progresso(info, percentuale); }))),
                token, TaskCreationOptions.None, TaskScheduler.Default)
                .ContinueWith(task =>
                {
                    if (task.IsFaulted) { TerminaOperazione("Scansione interrotta."); Errore(task.Exception); return; }
                    // The token is checked too, so results returned after a stop request are
                    // discarded rather than shown.
                    if (task.IsCanceled || token.IsCancellationRequested) { TerminaOperazione("Scansione interrotta."); return; }
                    // Result is read only here, after faults and cancellation are excluded.
                    Mostra(task.Result, task.Result.Count + " risultati · " + motore.Saltati + " percorsi saltati");
                }, interfaccia);
        }

        /// <summary>
        /// A null percentage shows a marquee bar; a value switches to a continuous bar at that
        /// value.
        /// </summary>
        private void Progresso(string fase, int? percentuale)
        {
            stato.Text = fase + (percentuale.HasValue ? " · " + percentuale.Value + "%" : "");
            indicatore.Style = percentuale.HasValue ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
            indicatore.MarqueeAnimationSpeed = 35; if (percentuale.HasValue) indicatore.Value = percentuale.Value;
            indicatore.Visible = true;
        }

        /// <summary>
        /// Disposes and clears the cancellation source, which disables the stop button and keeps
        /// FormClosing from cancelling a disposed source.
        /// </summary>
        private void TerminaOperazione(string messaggio)
        {
            if (scansione != null) { scansione.Dispose(); scansione = null; }
            occupata = false; indicatore.Visible = false; stato.Text = messaggio; AggiornaComandi();
        }

        private void SvuotaRisultati()
        {
            risultatiCorrenti.Clear(); selezione.Clear(); gruppiRisultati.Clear(); paginaRisultati = 0; MostraPagina();
        }

        /// <summary>
        /// Numbers groups by first appearance, so keys a, b, a, c become 1, 2, 1, 3; then applies
        /// the current sort, shows page 0 and ends the operation.
        /// </summary>
        private void Mostra(List<Risultato> risultati, string messaggio)
        {
            risultatiCorrenti = risultati; selezione.Clear(); paginaRisultati = 0; gruppiRisultati.Clear();
            foreach (var file in risultati.Where(x => x.Gruppo != null))
                if (!gruppiRisultati.ContainsKey(file.Gruppo)) gruppiRisultati.Add(file.Gruppo, gruppiRisultati.Count + 1);
            OrdinaRisultati(); MostraPagina();
            TerminaOperazione(messaggio);
        }

        /// <summary>
        /// A new column starts ascending and each further click on it flips direction: first click
        /// ascending, second descending, third ascending.
        /// </summary>
        private void OrdinaPerColonna(int colonna)
        {
            if (occupata || risultatiCorrenti.Count == 0) return;
            crescente = colonna != colonnaOrdinata || !crescente;
            colonnaOrdinata = colonna; paginaRisultati = 0;
            OrdinaRisultati();
            for (int indice = 0; indice < intestazioni.Length; indice++)
                elenco.Columns[indice].Text = intestazioni[indice] + (indice == colonna ? (crescente ? " ▲" : " ▼") : "");
            MostraPagina(); AggiornaComandi();
        }

        /// <summary>
        /// The direction swaps arguments for the main key only; ties are always broken by path,
        /// ascending and case-insensitive, and the sorted result replaces the list.
        /// </summary>
        private void OrdinaRisultati()
        {
            if (colonnaOrdinata < 0) return;
            var confronto = Comparer<Risultato>.Create((primo, secondo) => crescente ?
                ConfrontaRisultati(primo, secondo) : ConfrontaRisultati(secondo, primo));
            risultatiCorrenti = risultatiCorrenti.OrderBy(x => x, confronto)
                .ThenBy(x => x.Percorso, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Column 0 compares file names, 1 sizes, 2 modification times, 3 full paths, and anything
        /// else group numbers.
        /// </summary>
        private int ConfrontaRisultati(Risultato primo, Risultato secondo)
        {
            switch (colonnaOrdinata)
            {
                case 0: return StringComparer.CurrentCultureIgnoreCase.Compare(
                    Path.GetFileName(primo.Percorso), Path.GetFileName(secondo.Percorso));
                case 1: return primo.Byte.CompareTo(secondo.Byte);
                case 2: return primo.Modifica.CompareTo(secondo.Modifica);
                case 3: return StringComparer.CurrentCultureIgnoreCase.Compare(primo.Percorso, secondo.Percorso);
                default:
                    // Results without a group count as 0, so in ascending order they come before
                    // every group.
                    int gruppoPrimo = primo.Gruppo == null ? 0 : gruppiRisultati[primo.Gruppo];
                    int gruppoSecondo = secondo.Gruppo == null ? 0 : gruppiRisultati[secondo.Gruppo];
                    return gruppoPrimo.CompareTo(gruppoSecondo);
            }
        }

        /// <summary>
        /// Rebuilds only the current page, at most 500 rows, with redraw suspended and ItemChecked
        /// handling blocked by aggiornaRighe.
        /// </summary>
        private void MostraPagina()
        {
            aggiornaRighe = true; elenco.BeginUpdate();
            try
            {
                elenco.Items.Clear();
                var righe = risultatiCorrenti.Skip(paginaRisultati * RighePagina).Take(RighePagina);
                elenco.Items.AddRange(righe.Select(file => new ListViewItem(new[]
                {
                    Path.GetFileName(file.Percorso), Misura(file.Byte), file.Modifica.ToLocalTime().ToString("G"),
                    file.Percorso, file.Gruppo == null ? "" : gruppiRisultati[file.Gruppo].ToString()
                })
                { Tag = file, Checked = selezione.Contains(file) }).ToArray());
            }
            finally { elenco.EndUpdate(); aggiornaRighe = false; }
        }

        /// <summary>
        /// Deletes only checked results still in the list; on the cache page it refuses while the
        /// browser is open and keeps the selection for another try.
        /// </summary>
        private void Rimuovi()
        {
            var selezionati = Selezionati(); if (selezionati.Count == 0) return;
            bool cache = pagina == 1;
            if (cache)
            {
                try
                {
                    if (Manutenzione.BrowserAperto(Manutenzione.BrowserPerCache(cartella.Text)))
                    {
                        MessageBox.Show(this, "Chiudi completamente il browser, anche in background, poi premi di nuovo Elimina selezionati. I file selezionati sono ancora nell’elenco.", "Browser ancora aperto", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
                catch (Exception ex) { Errore(ex); return; }
            }
            var conservati = risultatiCorrenti.Where(x => !selezione.Contains(x)).ToList();
            // Groups of the results being kept, including null for ungrouped files; a selected
            // file whose group has no kept member stops the deletion.
            var gruppi = new HashSet<string>(conservati.Select(x => x.Gruppo));
            if (selezionati.Any(x => x.Gruppo != null && !gruppi.Contains(x.Gruppo)))
            {
                MessageBox.Show(this, "Lascia almeno una copia non selezionata in ogni gruppo.", Text); return;
            }
            // Confirmation defaults to No, so pressing Enter does not delete.
            if (MessageBox.Show(this, "Eliminare definitivamente " + selezionati.Count + " file?\r\nDimensione totale selezionata: " +
                Misura(selezionati.Sum(x => x.Byte)) + ".", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            Motore motore;
            // A new Motore rereads the whitelist before deleting; the data folder is created here
            // so the history can be written afterwards.
            try { motore = new Motore(cartella.Text, Leggi("whitelist.txt"), cache); Directory.CreateDirectory(dati); }
            catch (Exception ex) { Errore(ex); return; }
            string categoria = pagina == 1 ? "Cache Internet" : tipo.Text;
            occupata = true; Progresso("Eliminazione in corso", 0); AggiornaComandi();
            var interfaccia = TaskScheduler.FromCurrentSynchronizationContext();
            // Deletion takes no cancellation token and always runs to the end once started.
            Task.Factory.StartNew(() =>
            {
                var rimossi = new List<Risultato>(); int aggiornato = 0;
                for (int indice = 0; indice < selezionati.Count; indice++)
                {
                    if (motore.Elimina(selezionati[indice], conservati)) rimossi.Add(selezionati[indice]);
                    // The long arithmetic avoids overflow; progress is posted only when the
                    // integer percentage changes, so 3 files post 33, 66 and 100.
                    int percentuale = (int)((indice + 1L) * 100 / selezionati.Count);
                    if (percentuale != aggiornato) { aggiornato = percentuale;
                        BeginInvoke((Action)(() => { if (occupata) Progresso("Eliminazione in corso", percentuale); })); }
                }
                return rimossi;
            }, System.Threading.CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
            .ContinueWith(task =>
            {
                if (task.IsFaulted) { TerminaOperazione("Eliminazione interrotta."); Errore(task.Exception); return; }
                // Files that Elimina reported as not removed count as skipped.
                var rimossi = new HashSet<Risultato>(task.Result);
                var rimasti = risultatiCorrenti.Where(x => !rimossi.Contains(x)).ToList();
                // Groups with fewer than two results left are no longer duplicates, so their last
                // members leave the list; ungrouped results stay.
                var aggiornati = rimasti.Where(x => x.Gruppo != null).GroupBy(x => x.Gruppo)
                    .Where(x => x.Count() >= 2).SelectMany(x => x).ToList();
                long recuperati = rimossi.Sum(x => x.Byte);
                string messaggio = rimossi.Count + " rimossi · " + Misura(recuperati) + " di dimensione · " +
                    (selezionati.Count - rimossi.Count) + " saltati";
                try
                {
                    // One history line per deletion that removed something: time, category and
                    // summary; a write failure is reported but the list still updates.
                    if (rimossi.Count > 0) File.AppendAllText(Path.Combine(dati, "storico.txt"),
                        DateTime.Now.ToString("g") + " | " + categoria + " | " + messaggio + Environment.NewLine);
                }
                catch (Exception ex) { Errore(ex); }
                Mostra(rimasti.Where(x => x.Gruppo == null).Concat(aggiornati).ToList(), messaggio);
            }, interfaccia);
        }

        /// <summary>
        /// The Fill editor is added before the Top label and bar, so it takes only the space they
        /// leave.
        /// </summary>
        private void ApriWhitelist()
        {
            try
            {
                var editor = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Lines = Leggi("whitelist.txt") };
                var testo = new Label { Text = "Un percorso assoluto o un’estensione come .bak per riga.", Dock = DockStyle.Top, Height = 28 };
                var salva = Bottone("Salva"); var barra = Barra(salva); barra.Dock = DockStyle.Top;
                lavoro.Controls.Add(editor); lavoro.Controls.Add(testo); lavoro.Controls.Add(barra);
                salva.Click += (sender, e) =>
                {
                    try
                    {
                        // Lines are trimmed and blanks dropped; a line starting with a dot must be
                        // a dot plus letters, digits or underscores (.bak passes, .tar.gz fails),
                        // other lines go through Motore.Normalizza, and one invalid line aborts
                        // the whole save.
                        var righe = editor.Lines.Select(x => x.Trim()).Where(x => x.Length > 0)
                            .Select(x =>
                            {
                                if (!x.StartsWith(".")) return Motore.Normalizza(x);
                                if (x.Length < 2 || !x.Skip(1).All(c => char.IsLetterOrDigit(c) || c == '_'))
                                    throw new IOException("Estensione non valida: " + x);
                                return x;
                            })
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        Directory.CreateDirectory(dati);
                        File.WriteAllLines(Path.Combine(dati, "whitelist.txt"), righe);
                        stato.Text = "Whitelist salvata";
                    }
                    catch (Exception ex) { Errore(ex); }
                };
            }
            catch (Exception ex) { Errore(ex); }
        }

        /// <summary>
        /// Shows the history newest first by reversing the file's lines; the refresh button reads
        /// the file again.
        /// </summary>
        private void ApriStorico()
        {
            try
            {
                var testo = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
                var righe = Leggi("storico.txt");
                testo.Lines = righe.Length > 0 ? righe.Reverse().ToArray() : new[] { "Nessuna pulizia registrata." };
                lavoro.Controls.Add(testo);
                var aggiorna = Bottone("Aggiorna");
                var barra = Barra(aggiorna); barra.Dock = DockStyle.Top; lavoro.Controls.Add(barra);
                aggiorna.Click += (sender, e) =>
                {
                    try
                    {
                        var corrente = Leggi("storico.txt");
                        testo.Lines = corrente.Length > 0 ? corrente.Reverse().ToArray() : new[] { "Nessuna pulizia registrata." };
                        stato.Text = "Storico aggiornato";
                    }
                    catch (Exception ex) { Errore(ex); }
                };
            }
            catch (Exception ex) { Errore(ex); }
        }
    }
}
