/*
 * Builds a "Sicurezza" dialog with three tabs: antivirus health, local TCP and UDP listening ports
 * with their owning processes, and the on/off state of each firewall profile. Each refresh
 * collects all three on a background task and applies the results on the UI thread, changing a
 * control only when its content differs. Port owners come from parsing `netstat -ano` output,
 * matched to .NET's listener lists by a shared "PROTOCOL endpoint" key. A refresh runs when the
 * dialog is shown, every ten seconds, and on the "Aggiorna" button, and a flag prevents
 * overlapping runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PuliziaPC {
    internal static class Sicurezza {
        /// <summary>
        /// Native Windows Security Center call: a zero return code means the health value in the
        /// out parameter is valid.
        /// </summary>
        [DllImport("wscapi.dll", CharSet = CharSet.Unicode)]
        internal static extern int WscGetSecurityProviderHealth(
            int providers, out int health);

        /// <summary>
        /// Turns any exception from the reader into a text that starts with a fixed prefix, so
        /// callers always get a string; DescriviProcesso detects failure by that exact prefix, so
        /// it must stay in sync.
        /// </summary>
        private static string Esponi(Func<string> leggi) {
            try { return leggi(); }
            catch (Exception e) {
                return "Informazioni non disponibili. " +
                    e.GetBaseException().Message;
            }
        }
        /// <summary>
        /// The health code indexes the four-entry message array; a non-zero return code or a value
        /// outside 0..3 gives "Stato non disponibile". The WMI product list is wrapped separately,
        /// so a WMI failure still keeps the health line.
        /// </summary>
        private static string Antivirus() {
            int stato;
            int codice = WscGetSecurityProviderHealth(4, out stato);
            var statiNoti = new[] { "Protezione segnalata come attiva",
                "Stato non monitorato", "Richiede attenzione",
                "Protezione in pausa" };
            string prima = (codice == 0 && stato >= 0 && stato < statiNoti.Length)
                ? statiNoti[stato] : "Stato non disponibile";
            string prodotti = Esponi(() => {
                List<string> nomi = new List<string>();
                using (var ricerca = new ManagementObjectSearcher(
                    "root\\SecurityCenter2", "SELECT displayName FROM AntivirusProduct"))
                using (var risultati = ricerca.Get())
                    foreach (ManagementObject prodotto in risultati)
                        using (prodotto) {
                            string nome = prodotto["displayName"] as string;
                            if (!string.IsNullOrWhiteSpace(nome)) nomi.Add(nome);
                        }
                // Names are de-duplicated ignoring case, so a product registered twice is listed
                // once.
                return nomi.Count == 0 ? "Nessun prodotto elencato dal Centro sicurezza."
                    : string.Join(Environment.NewLine,
                        nomi.Distinct(StringComparer.OrdinalIgnoreCase));
            });
            return prima + Environment.NewLine + prodotti;
        }
        /// <summary>
        /// Throws if the firewall COM class is not registered; the caller wraps this method in
        /// Esponi, which turns that into the displayed text.
        /// </summary>
        private static string Firewall() {
            Type tipo = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true);
            dynamic politica = Activator.CreateInstance(tipo);
            try {
                // Valori profilo di Windows Defender Firewall per dominio, privato e pubblico.
                int attivi = politica.CurrentProfileTypes;
                var nomi = new[] { "Dominio", "Privato", "Pubblico" };
                // Index 0, 1, 2 gives masks 1, 2, 4; for example, CurrentProfileTypes = 6 marks
                // "Privato" and "Pubblico" as in use. string.Join consumes the lazy Select before
                // the finally block releases the COM object.
                return string.Join(Environment.NewLine, nomi.Select((nome, indice) => {
                    int maschera = 1 << indice;
                    bool acceso = politica.FirewallEnabled[maschera];
                    return nome + ((attivi & maschera) != 0 ? " · in uso" : "") +
                        ": " + (acceso ? "Attivo" : "Disattivato");
                }));
            } finally { Marshal.ReleaseComObject(politica); }
        }

        /// <summary>
        /// Result of one port scan: rows of seven cells in ListView column order (protocol,
        /// address, port, PID, process, path, scope) and at most one warning line.
        /// </summary>
        private sealed class ElencoPorte {
            public string Avviso;
            public readonly List<string[]> Righe = new List<string[]>();
        }
        /// <summary>
        /// If the listener lists cannot be read, returns no rows and only a warning. If the PID
        /// lookup fails, it continues with an empty map, so every row shows "Non rilevato". TCP
        /// rows come first, then UDP, each sorted by port.
        /// </summary>
        private static ElencoPorte Porte() {
            ElencoPorte elenco = new ElencoPorte();
            IPEndPoint[] tcp, udp;
            IPGlobalProperties proprieta;
            try {
                proprieta = IPGlobalProperties.GetIPGlobalProperties();
                tcp = proprieta.GetActiveTcpListeners().Distinct()
                    .OrderBy(x => x.Port).ToArray();
                udp = proprieta.GetActiveUdpListeners().Distinct()
                    .OrderBy(x => x.Port).ToArray();
            } catch (Exception e) {
                elenco.Avviso = "Porte locali non disponibili: " +
                    e.GetBaseException().Message;
                return elenco;
            }
            Dictionary<string, HashSet<int>> proprietari;
            try { proprietari = ProprietariPorte(); }
            catch (Exception e) {
                proprietari = new Dictionary<string, HashSet<int>>();
                elenco.Avviso = "Lettura PID non disponibile: " +
                    e.GetBaseException().Message;
            }
            // Caches process descriptions by PID for this scan only, so a process owning several
            // ports is queried once.
            var processi = new Dictionary<int, string[]>();
            foreach (IPEndPoint endpoint in tcp) elenco.Righe.AddRange(
                Localizza("TCP", endpoint, proprietari, processi));
            foreach (IPEndPoint endpoint in udp) elenco.Righe.AddRange(
                Localizza("UDP", endpoint, proprietari, processi));
            if (elenco.Righe.Count == 0 && elenco.Avviso == null)
                elenco.Avviso = "Nessuna porta locale rilevata.";
            return elenco;
        }
        private static Dictionary<string, HashSet<int>> ProprietariPorte() {
            var mappa = new Dictionary<string, HashSet<int>>();
            string netstat = Path.Combine(Environment.SystemDirectory, "netstat.exe");
            using (Process processo = Process.Start(new ProcessStartInfo(netstat, "-ano") {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true
            })) {
                if (processo == null) throw new IOException("netstat non disponibile.");
                string riga;
                while ((riga = processo.StandardOutput.ReadLine()) != null) {
                    string[] campi = riga.Split((char[])null,
                        StringSplitOptions.RemoveEmptyEntries);
                    // Keeps TCP rows whose remote column ends in ":0" (listening sockets) and
                    // every UDP row. The PID is taken from the last field because UDP rows have no
                    // state column.
                    if (campi.Length < 4 || (campi[0] != "TCP" && campi[0] != "UDP") ||
                        (campi[0] == "TCP" && !campi[2].EndsWith(":0",
                            StringComparison.Ordinal))) continue;
                    // Splits at the last colon so IPv6 works: "[::]:135" gives "[::]", trimmed to
                    // "::", and port 135.
                    int separatore = campi[1].LastIndexOf(':');
                    if (separatore < 0) continue;
                    IPAddress indirizzo;
                    int porta, pid;
                    // NumberStyles.None rejects signs and spaces, and ports above 65535 are
                    // dropped because IPEndPoint would throw on them.
                    if (!IPAddress.TryParse(campi[1].Substring(0, separatore)
                            .Trim('[', ']'), out indirizzo) ||
                        !int.TryParse(campi[1].Substring(separatore + 1),
                            NumberStyles.None, CultureInfo.InvariantCulture,
                            out porta) || porta > 65535 ||
                        !int.TryParse(campi[campi.Length - 1], NumberStyles.None,
                            CultureInfo.InvariantCulture, out pid)) continue;
                    // Built with IPEndPoint.ToString, exactly as in Localizza, so both sides
                    // format IPv4 and IPv6 endpoints identically and the lookup matches.
                    string chiave = campi[0] + " " + new IPEndPoint(indirizzo, porta);
                    HashSet<int> pids;
                    if (!mappa.TryGetValue(chiave, out pids))
                        mappa[chiave] = pids = new HashSet<int>();
                    pids.Add(pid);
                }
                // Waits only after standard output has been read to its end.
                processo.WaitForExit();
                if (processo.ExitCode != 0)
                    throw new IOException("netstat non ha restituito i proprietari delle porte.");
            }
            return mappa;
        }
        /// <summary>
        /// Returns a name and path pair. PID 0 is labelled "Sistema" without a lookup. A process
        /// that has exited or cannot be opened gets a placeholder name, and an unreadable main
        /// module keeps the name but replaces the path.
        /// </summary>
        private static string[] DescriviProcesso(int pid) {
            if (pid == 0) return new[] { "Sistema", "" };
            try {
                using (Process processo = Process.GetProcessById(pid)) {
                    string nome = processo.ProcessName,
                        percorso = Esponi(() => processo.MainModule.FileName);
                    if (percorso.StartsWith("Informazioni non disponibili.",
                        StringComparison.Ordinal)) percorso = "percorso non accessibile";
                    return new[] { nome, percorso };
                }
            } catch (Exception) { return new[] { "Non accessibile o terminato", "" }; }
        }
        /// <summary>
        /// Lazy iterator, consumed at once by AddRange in Porte. Loopback addresses are marked
        /// "Solo questo PC". An endpoint with no netstat match yields one row with an empty PID,
        /// and one with several owners yields one row per PID in ascending order.
        /// </summary>
        private static IEnumerable<string[]> Localizza(string protocollo,
            IPEndPoint endpoint, Dictionary<string, HashSet<int>> proprietari,
            Dictionary<int, string[]> processi) {
            string ambito = IPAddress.IsLoopback(endpoint.Address)
                ? "Solo questo PC" : "",
                chiave = protocollo + " " + endpoint,
                indirizzo = endpoint.Address.ToString(),
                porta = endpoint.Port.ToString(CultureInfo.InvariantCulture);
            HashSet<int> pids;
            if (!proprietari.TryGetValue(chiave, out pids)) {
                yield return new[] { protocollo, indirizzo, porta,
                    "", "Non rilevato", "", ambito }; yield break;
            }
            foreach (int pid in pids.OrderBy(x => x)) {
                string[] processo;
                if (!processi.TryGetValue(pid, out processo))
                    processi[pid] = processo = DescriviProcesso(pid);
                yield return new[] { protocollo, indirizzo, porta,
                    pid.ToString(CultureInfo.InvariantCulture),
                    processo[0], processo[1], ambito };
            }
        }
        /// <summary>
        /// Returns the text box so each refresh can replace its placeholder text.
        /// </summary>
        private static TextBox Pagina(Schede schede, string nome) {
            Panel pagina = new Panel { Text = nome };
            TextBox box = new TextBox { Dock = DockStyle.Fill, Multiline = true,
                ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = "Lettura in corso…" };
            pagina.Controls.Add(box);
            schede.Aggiungi(pagina);
            return box;
        }
        /// <summary>
        /// Builds the dialog and wires its refresh; the caller owns showing and disposing it.
        /// </summary>
        public static Form Crea(Form proprietario) {
            var dialog = new Form { Text = "Sicurezza", Font = proprietario.Font };
            var schede = Finestra.CreaSchede(proprietario);
            var antivirus = Pagina(schede, "Antivirus");
            var pagPorte = new Panel { Text = "Porte locali" };
            var porte = new ListView { Dock = DockStyle.Fill, View = View.Details,
                FullRowSelect = true, GridLines = true, ShowItemToolTips = true };
            porte.Columns.Add("Protocollo", 100);
            porte.Columns.Add("Indirizzo locale", 165);
            porte.Columns.Add("Porta", 68, HorizontalAlignment.Right);
            porte.Columns.Add("PID", 68, HorizontalAlignment.Right);
            porte.Columns.Add("Processo", 165);
            porte.Columns.Add("Percorso eseguibile", 420);
            porte.Columns.Add("Ambito", 140);
            // Tall enough for three lines of the owner's font: the fixed note plus an optional
            // warning line.
            var notaPorte = new Label { Dock = DockStyle.Top,
                Height = proprietario.Font.Height * 3 + 10, Padding = new Padding(6),
                Text = "TCP in ascolto e UDP locali. La raggiungibilità dall’esterno " +
                    "dipende dal firewall e dalla rete." };
            // The Fill list is added before the Top label so the label docks first and the list
            // takes the remaining space.
            pagPorte.Controls.AddRange(new Control[] { porte, notaPorte });
            schede.Aggiungi(pagPorte);
            var firewall = Pagina(schede, "Firewall");
            var barra = Finestra.CreaBarraAdattabile();
            var aggiorna = new Button { Text = "Aggiorna", AutoSize = true };
            var orario = new Label { AutoSize = true, Padding = new Padding(6, 6, 0, 0) };
            barra.Controls.AddRange(new Control[] { aggiorna, orario });
            dialog.Controls.Add(schede); dialog.Controls.Add(barra);
            Timer timer = new Timer { Interval = 10000 };
            // Set while a refresh is running, so timer ticks and clicks during a slow scan are
            // ignored.
            bool inCorso = false;
            Action leggi = () => {
                if (inCorso) return;
                inCorso = true; aggiorna.Enabled = false;
                // Captured on the UI thread (leggi is only called from UI events), so the
                // continuation can touch controls.
                TaskScheduler interfaccia = TaskScheduler.FromCurrentSynchronizationContext();
                Task.Factory.StartNew(() => Tuple.Create(
                    Esponi(Antivirus), Porte(), Esponi(Firewall)),
                    System.Threading.CancellationToken.None, TaskCreationOptions.None,
                    TaskScheduler.Default)
                .ContinueWith(task => {
                    // Results that arrive after the dialog is closed or hidden are dropped.
                    if (dialog.IsDisposed || !dialog.Visible) return;
                    // A faulted task shows its error in the time label; Antivirus and Firewall are
                    // already wrapped by Esponi.
                    if (task.IsFaulted) orario.Text = task.Exception.GetBaseException().Message;
                    else {
                        // Assigning only on change avoids resetting the text box's caret and
                        // scroll position every ten seconds.
                        if (antivirus.Text != task.Result.Item1)
                            antivirus.Text = task.Result.Item1;
                        var datiPorte = task.Result.Item2;
                        notaPorte.Text = "TCP in ascolto e UDP locali. La raggiungibilità " +
                            "dall’esterno dipende dal firewall e dalla rete." +
                            (datiPorte.Avviso == null ? "" : Environment.NewLine + datiPorte.Avviso);
                        // Rebuilds the list only if the row count changed or any row's cell texts
                        // differ from the new data.
                        if (porte.Items.Count != datiPorte.Righe.Count ||
                            porte.Items.Cast<ListViewItem>().Select((voce, i) =>
                                !voce.SubItems.Cast<ListViewItem.ListViewSubItem>()
                                    .Select(cella => cella.Text)
                                    .SequenceEqual(datiPorte.Righe[i])).Any(diversa => diversa)) {
                            // Keeps the scroll position: with the top row at 40 and only 25 new
                            // rows, the top becomes row 24.
                            int primo = porte.TopItem == null ? 0 : porte.TopItem.Index;
                            porte.BeginUpdate();
                            try {
                                porte.Items.Clear();
                                // The tooltip shows the executable path, which may be wider than
                                // its column.
                                porte.Items.AddRange(datiPorte.Righe.Select(riga => new ListViewItem(riga) {
                                    ToolTipText = riga[5]
                                }).ToArray());
                                if (primo > 0 && porte.Items.Count > 0)
                                    porte.TopItem = porte.Items[Math.Min(primo, porte.Items.Count - 1)];
                            } finally { porte.EndUpdate(); }
                        }
                        if (firewall.Text != task.Result.Item3)
                            firewall.Text = task.Result.Item3;
                        // "T" is the current culture's long time pattern.
                        orario.Text = "Aggiornato alle " + DateTime.Now.ToString("T");
                    }
                    // Re-enables the button and allows the next refresh after both success and
                    // failure.
                    inCorso = false; aggiorna.Enabled = true;
                }, interfaccia);
            };
            aggiorna.Click += (s, e) => leggi();
            timer.Tick += (s, e) => leggi();
            // The first read starts on Shown, so the UI scheduler captured in leggi is the
            // dialog's synchronization context.
            dialog.Shown += (s, e) => { leggi(); timer.Start(); };
            // Stops further ticks once the dialog is gone.
            dialog.Disposed += (s, e) => timer.Dispose();
            return dialog;
        }
    }
}
