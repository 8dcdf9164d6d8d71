/*
 * Runs a fixed list of local Windows security checks and shows their outcomes in a list view. It
 * reads WMI, the registry, COM objects and TCP listeners. Each check returns a status and a detail
 * text. Verifica wraps each check so any exception becomes a "Non verificabile" row. Crea builds
 * the panel, runs every check in order on a thread-pool task, and posts each row back to the UI
 * thread as it finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PuliziaPC {
  static class Vulnerabilita {
    /// <summary>
    /// Returns a two-element array {status, detail}. The status strings ("OK", "Attenzione", "Da
    /// verificare", "Non verificabile", "Nessuna segnalazione") are compared literally in Crea to
    /// pick row colours and to decide whether to show the remediation text, so new statuses must
    /// match those comparisons.
    /// </summary>
    static string[] Esito(string stato, string dettaglio) { return new[] { stato, dettaglio }; }
    /// <summary>
    /// A nonzero return from the Sicurezza call means no reading, so it reports "Non verificabile".
    /// Otherwise health 0 maps to OK, 2 and 3 both map to Attenzione, and any other value falls
    /// through to "Non verificabile".
    /// </summary>
    static string[] Antivirus() { int health; if (Sicurezza.WscGetSecurityProviderHealth(4, out health) != 0) return Esito("Non verificabile", "Stato non disponibile dal Centro sicurezza."); return health == 0 ? Esito("OK", "Windows segnala una protezione antivirus attiva.") : health == 2 ? Esito("Attenzione", "Windows segnala problemi o protezione in pausa.") : health == 3 ? Esito("Attenzione", "Windows segnala problemi o protezione in pausa.") : Esito("Non verificabile", "Windows non monitora lo stato di questa protezione."); }
    /// <summary>
    /// CurrentProfileTypes is a bitmask, and the loop tests bits 1, 2 and 4 against the names in
    /// order. For example, profili = 6 with the firewall off only for mask 4 yields "Pubblico". If
    /// none of the three bits is set, the loop adds nothing and the result is "Non verificabile".
    /// The COM object is released in finally on every path, including when reading a property
    /// throws.
    /// </summary>
    static string[] Firewall() { dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)); try { int profili = policy.CurrentProfileTypes; var disattivi = new List<string>(); var nomi = new[] { "Dominio", "Privato", "Pubblico" }; for (int i = 0; i < nomi.Length; i++) { int maschera = 1 << i; if ((profili & maschera) != 0 && !(bool)policy.FirewallEnabled[maschera]) disattivi.Add(nomi[i]); } if ((profili & 7) == 0) return Esito("Non verificabile", "Nessun profilo attivo rilevato."); return disattivi.Count == 0 ? Esito("OK", "Firewall Windows attivo sui profili di rete in uso.") : Esito("Attenzione", "Firewall Windows disattivato su: " + string.Join(", ", disattivi)); } finally { Marshal.ReleaseComObject(policy); } }
    /// <summary>
    /// Only the first WMI row is examined, because every branch inside the loop returns. The checks
    /// run in priority order: antivirus off, then real-time protection off, then a missing
    /// signature age (null or uint.MaxValue), then the age itself. An age of 8 gives Attenzione,
    /// and 7 gives OK. Equals against a boxed true treats null the same as false.
    /// </summary>
    static string[] Defender() { using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender", "SELECT AntivirusEnabled,RealTimeProtectionEnabled,AntivirusSignatureAge FROM MSFT_MpComputerStatus")) using (var results = searcher.Get()) foreach (ManagementObject obj in results) using (obj) { if (!Equals(obj["AntivirusEnabled"], true)) return Esito("Da verificare", "Defender Antivirus non attivo. Controlla il provider nella scheda Sicurezza."); if (!Equals(obj["RealTimeProtectionEnabled"], true)) return Esito("Attenzione", "La protezione in tempo reale di Defender non risulta attiva."); object eta = obj["AntivirusSignatureAge"]; if (eta == null || Convert.ToUInt32(eta) == uint.MaxValue) return Esito("Da verificare", "Protezione in tempo reale attiva. Età delle firme non disponibile."); uint giorni = Convert.ToUInt32(eta); return Esito(giorni > 7 ? "Attenzione" : "OK", "Protezione in tempo reale attiva · età firme: " + giorni + " giorni."); } return Esito("Non verificabile", "Nessuno stato Defender disponibile."); }
    /// <summary>
    /// The WHERE clause already filters to active threats, so the result count is the number of
    /// active threats. Zero gives the distinct "Nessuna segnalazione" status, which Crea colours
    /// like OK.
    /// </summary>
    static string[] Minacce() { using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender", "SELECT IsActive FROM MSFT_MpThreat WHERE IsActive=TRUE")) using (var results = searcher.Get()) { int count = results.Count; return count == 0 ? Esito("Nessuna segnalazione", "Defender non riporta minacce attive. Il controllo legge le rilevazioni esistenti.") : Esito("Attenzione", count + " minacce attive riportate da Defender. Apri Sicurezza di Windows."); } }
    /// <summary>
    /// A value under the Policies key takes precedence over the Terminal Server key, both for
    /// fDenyTSConnections and for UserAuthentication. Only the exact integer values 1 (denied) and
    /// 0 (allowed) are recognised; a missing key or value, or any other value, gives "Non
    /// verificabile". When RDP is allowed, a UserAuthentication other than 1, including a missing
    /// value, gives Attenzione.
    /// </summary>
    static string[] DesktopRemoto() { using (var terminal = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server")) using (var rdp = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp")) using (var policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services")) { object denegato = policy == null ? null : policy.GetValue("fDenyTSConnections"); if (denegato == null) denegato = terminal == null ? null : terminal.GetValue("fDenyTSConnections"); if (Equals(denegato, 1)) return Esito("OK", "Desktop remoto disabilitato nella configurazione letta."); if (!Equals(denegato, 0)) return Esito("Non verificabile", "Configurazione RDP non disponibile."); object rete = policy == null ? null : policy.GetValue("UserAuthentication"); if (rete == null) rete = rdp == null ? null : rdp.GetValue("UserAuthentication"); return Equals(rete, 1) ? Esito("Da verificare", "RDP abilitato con autenticazione a livello di rete. Verifica chi può raggiungerlo.") : Esito("Attenzione", "RDP abilitato. L’autenticazione a livello di rete non risulta richiesta nella configurazione letta."); } }
    /// <summary>
    /// InstallState 1 gives Attenzione, and 2 or 3 give OK. Any other value moves on to the next
    /// row. If there are no rows, or no recognised value, the result is "Non verificabile".
    /// </summary>
    static string[] Smb() { using (var searcher = new ManagementObjectSearcher("SELECT InstallState FROM Win32_OptionalFeature WHERE Name='SMB1Protocol'")) using (var results = searcher.Get()) foreach (ManagementObject obj in results) using (obj) { int stato = Convert.ToInt32(obj["InstallState"]); if (stato == 1) return Esito("Attenzione", "Funzionalità SMB 1.0 abilitata."); if (stato == 2 || stato == 3) return Esito("OK", "Funzionalità SMB 1.0 disabilitata o rimossa."); } return Esito("Non verificabile", "La funzionalità SMB 1.0 non è riportata dall’inventario di Windows."); }
    /// <summary>
    /// Online = false limits the search to the locally cached catalog. Any ResultCode other than 2
    /// is reported as incomplete. Both count outcomes return "Da verificare", so this check never
    /// yields OK. Only the session object is explicitly released.
    /// </summary>
    static string[] Aggiornamenti() { dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session", true)); try { dynamic searcher = session.CreateUpdateSearcher(); searcher.Online = false; searcher.CanAutomaticallyUpgradeService = false; dynamic result = searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Software'"); if ((int)result.ResultCode != 2) return Esito("Non verificabile", "Risposta incompleta del catalogo locale."); int count = result.Updates.Count; return count > 0 ? Esito("Da verificare", count + " aggiornamenti software disponibili nel catalogo locale.") : Esito("Da verificare", "Nessun aggiornamento nel catalogo locale. Conferma con una ricerca in Windows Update."); } finally { Marshal.ReleaseComObject(session); } }
    /// <summary>
    /// EnableLUA 0 gives Attenzione. Anything other than 1, including a missing key, gives "Non
    /// verificabile". With EnableLUA at 1, only ConsentPromptBehaviorAdmin equal to 0 gives
    /// Attenzione; a missing or other value counts as OK.
    /// </summary>
    static string[] ControlloAccount() { using (var policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System")) { object abilitato = policy == null ? null : policy.GetValue("EnableLUA"); if (Equals(abilitato, 0)) return Esito("Attenzione", "Controllo account utente (UAC) disattivato nella configurazione."); if (!Equals(abilitato, 1)) return Esito("Non verificabile", "Configurazione UAC non disponibile."); object admin = policy.GetValue("ConsentPromptBehaviorAdmin"); return Equals(admin, 0) ? Esito("Attenzione", "UAC attivo, ma gli amministratori possono elevare i privilegi senza richiesta di conferma.") : Esito("OK", "UAC abilitato nella configurazione letta."); } }
    /// <summary>
    /// Returns the value from the first row only. The result is null when there are no rows or the
    /// property is not a bool. The class name is concatenated into the WQL, so callers pass fixed
    /// class names.
    /// </summary>
    static bool? FirmaRichiesta(string classe) { using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\SMB", "SELECT RequireSecuritySignature FROM " + classe)) using (var results = searcher.Get()) foreach (ManagementObject obj in results) using (obj) return obj["RequireSecuritySignature"] as bool?; return null; }
    /// <summary>
    /// A false on either side wins, even if the other side is unknown. Both true gives OK. Any
    /// other mix, such as client true and server null, gives "Non verificabile".
    /// </summary>
    static string[] FirmaSmb() { bool? client = FirmaRichiesta("MSFT_SmbClientConfiguration"); bool? server = FirmaRichiesta("MSFT_SmbServerConfiguration"); string dettaglio = "Client: " + DescriviFirma(client) + " · Server: " + DescriviFirma(server) + "."; return client == false || server == false ? Esito("Da verificare", dettaglio) : client == true && server == true ? Esito("OK", dettaglio) : Esito("Non verificabile", dettaglio); }
    static string DescriviFirma(bool? valore) { return valore == true ? "firma richiesta" : valore == false ? "firma non obbligatoria" : "non disponibile"; }
    /// <summary>
    /// Reads one integer mode from MSFT_MpPreference. A null value breaks out of the loop and ends
    /// in "Non verificabile". Modes 3 and 4 are recognised only when cartelle is true. For example,
    /// PUAProtection = 3 with cartelle false matches no branch and also ends in "Non verificabile".
    /// </summary>
    static string[] PreferenzaDefender(string proprieta, string nome, bool cartelle) { using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender", "SELECT " + proprieta + " FROM MSFT_MpPreference")) using (var results = searcher.Get()) foreach (ManagementObject obj in results) using (obj) { object valore = obj[proprieta]; if (valore == null) break; int modalita = Convert.ToInt32(valore); if (modalita == 1) return Esito("OK", nome + " configurato in modalità blocco."); if (modalita == 2) return Esito("Da verificare", nome + " configurato in modalità di controllo."); if (cartelle && (modalita == 3 || modalita == 4)) return Esito("Da verificare", nome + " configurato per la protezione dei settori del disco."); if (modalita == 0) return Esito("Da verificare", nome + " disattivato nella configurazione di Defender."); } return Esito("Non verificabile", nome + " non riportato con una modalità riconosciuta."); }
    /// <summary>
    /// Loopback listeners are excluded before collecting ports into a set. The RDP port comes from
    /// PortNumber when it is stored as an int, and otherwise defaults to 3389. Any match yields
    /// only "Da verificare", since listening does not prove the port is reachable from the network.
    /// </summary>
    static string[] ServiziInAscolto() { var porte = new HashSet<int>(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Where(x => !IPAddress.IsLoopback(x.Address)).Select(x => x.Port)); var trovate = new List<string>(); if (porte.Contains(445)) trovate.Add("445 (tipicamente SMB)"); if (porte.Contains(139)) trovate.Add("139 (tipicamente NetBIOS)"); int portaRdp = 3389; using (var rdp = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp")) if (rdp != null && rdp.GetValue("PortNumber") is int) portaRdp = (int)rdp.GetValue("PortNumber"); if (porte.Contains(portaRdp)) trovate.Add(portaRdp + " (porta configurata per RDP)"); return trovate.Count == 0 ? Esito("OK", "Nessuna delle porte TCP osservate risulta in ascolto fuori dal loopback.") : Esito("Da verificare", "Porte in ascolto fuori dal loopback: " + string.Join(", ", trovate) + ". La raggiungibilità dalla rete dipende dalle regole firewall e dal router."); }
    /// <summary>
    /// Each tuple holds the display name, the reader delegate and the remediation text. Array order
    /// is the row order, and the array length sets the progress bar maximum. The two Defender
    /// preference checks use lambdas so that PreferenzaDefender receives its arguments.
    /// </summary>
    static Tuple<string, Func<string[]>, string>[] Controlli() { return new[] { Tuple.Create("Antivirus", (Func<string[]>)Antivirus, "Apri Protezione antivirus e controlla che il provider configurato sia attivo e aggiornato."), Tuple.Create("Firewall Windows", (Func<string[]>)Firewall, "Apri le impostazioni del firewall e verifica i profili attivi. Sui PC aziendali consulta l’amministratore."), Tuple.Create("Defender in tempo reale", (Func<string[]>)Defender, "In Sicurezza di Windows, verifica la protezione in tempo reale e cerca aggiornamenti delle firme. Se usi un altro antivirus, verifica il suo stato."), Tuple.Create("Minacce rilevate da Defender", (Func<string[]>)Minacce, "Apri Cronologia della protezione, controlla le azioni consigliate e avvia una scansione se necessaria."), Tuple.Create("Desktop remoto", (Func<string[]>)DesktopRemoto, "Disattiva Desktop remoto se non lo usi. Se ti serve, richiedi l’autenticazione a livello di rete e limita l’accesso agli indirizzi autorizzati."), Tuple.Create("SMB 1.0", (Func<string[]>)Smb, "Verifica le dipendenze da dispositivi meno recenti, poi rimuovi SMB 1.0 da Funzionalità Windows se non serve."), Tuple.Create("Aggiornamenti nella cache", (Func<string[]>)Aggiornamenti, "Apri Windows Update e avvia Verifica disponibilità aggiornamenti per controllare le patch correnti."), Tuple.Create("Controllo account utente", (Func<string[]>)ControlloAccount, "In Pannello di controllo → Account utente, ripristina le notifiche UAC. Riavvia se richiesto da Windows."), Tuple.Create("Firma SMB", (Func<string[]>)FirmaSmb, "Verifica la compatibilità delle condivisioni e valuta di richiedere la firma SMB su client e server."), Tuple.Create("App potenzialmente indesiderate", (Func<string[]>)(() => PreferenzaDefender("PUAProtection", "Blocco app indesiderate", false)), "In Sicurezza di Windows → Controllo delle app e del browser, verifica il blocco delle app potenzialmente indesiderate."), Tuple.Create("Accesso controllato alle cartelle", (Func<string[]>)(() => PreferenzaDefender("EnableControlledFolderAccess", "Accesso controllato alle cartelle", true)), "In Protezione ransomware, valuta di abilitare l’accesso controllato alle cartelle. Verifica prima la compatibilità delle app che usi."), Tuple.Create("Porte SMB e RDP", (Func<string[]>)ServiziInAscolto, "Controlla il processo in Sicurezza → Porte locali e limita le regole in ingresso del firewall alle reti autorizzate.") }; }
    /// <summary>
    /// Produces the three-column row {name, status, detail}. Any exception from a check, including
    /// COM or WMI creation failures, becomes "Non verificabile" with the innermost exception
    /// message, so one failing check does not stop the rest.
    /// </summary>
    static string[] Verifica(string controllo, Func<string[]> leggi) { try { var esito = leggi(); return new[] { controllo, esito[0], esito[1] }; } catch (Exception ex) { return new[] { controllo, "Non verificabile", ex.GetBaseException().Message }; } }
    public static Control Crea(Form owner) {
      var area = new Panel { Dock = DockStyle.Fill };
      var toolbar = Finestra.CreaBarraAdattabile();
      var analizza = new Button { Text = "Analizza questo PC", AutoSize = true };
      var antivirus = new Button { Text = "Apri protezione antivirus", AutoSize = true };
      var update = new Button { Text = "Apri Windows Update", AutoSize = true };
      var stato = new Label { AutoSize = true, Padding = new Padding(6, 6, 0, 0) };
      var intro = new Label { Dock = DockStyle.Top, Height = owner.Font.Height * 3 + 10, Padding = new Padding(6), Text = "Controllo locale delle protezioni. Per analizzare i file, apri la protezione antivirus. Per una ricerca aggiornata delle patch disponibili, usa Windows Update." };
      var controlli = Controlli();
      // Maximum equals the number of checks, so each posted row adds exactly one step.
      var progresso = new ProgressBar { Height = 7, Dock = DockStyle.Top, Visible = false, Maximum = controlli.Length };
      var elenco = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, ShowItemToolTips = true };
      elenco.Columns.Add("Controllo", 190); elenco.Columns.Add("Esito", 150); elenco.Columns.Add("Dettaglio", 380); elenco.Columns.Add("Soluzione", 420);
      var dettaglio = new TextBox { Dock = DockStyle.Bottom, Height = owner.Font.Height * 4 + 16, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical };
      // The detail box mirrors the selected row's tooltip, which holds the detail plus any
      // remediation text.
      elenco.SelectedIndexChanged += (_, __) => dettaglio.Text = elenco.SelectedItems.Count == 0 ? "" : elenco.SelectedItems[0].ToolTipText;
      // WinForms docks children from the highest index down. The toolbar, progress bar and intro
      // therefore stack from the top, the detail box takes the bottom, and elenco, at index 0,
      // fills whatever space remains.
      toolbar.Controls.AddRange(new Control[] { analizza, antivirus, update, stato }); area.Controls.AddRange(new Control[] { elenco, dettaglio, intro, progresso, toolbar });
      bool moderno = Manutenzione.WindowsModerno();
      // moderno picks between a URI with no arguments and control.exe with a /name argument. The
      // same choice is used for the Windows Update button below.
      antivirus.Click += (_, __) => Manutenzione.Apri(owner, moderno ? "windowsdefender://threat" : Path.Combine(Environment.SystemDirectory, "control.exe"), moderno ? "" : "/name Microsoft.ActionCenter");
      update.Click += (_, __) => Manutenzione.Apri(owner, moderno ? "ms-settings:windowsupdate" : Path.Combine(Environment.SystemDirectory, "control.exe"), moderno ? "" : "/name Microsoft.WindowsUpdate");
      analizza.Click += delegate {
        // The button stays disabled until the continuation runs, which prevents overlapping runs
        // from adding duplicate rows.
        elenco.Items.Clear(); analizza.Enabled = false; progresso.Value = 0; progresso.Visible = true; stato.Text = "Analisi in corso…";
        // Both values are captured here on the UI thread. Read later from the worker,
        // SynchronizationContext.Current would not be the UI context.
        var interfaccia = TaskScheduler.FromCurrentSynchronizationContext(); var contesto = SynchronizationContext.Current;
        // The checks run on TaskScheduler.Default so that slow WMI or COM calls do not block the
        // UI. They still run one at a time, in list order.
        Task.Factory.StartNew(() => {
          foreach (var controllo in controlli) {
            var riga = Verifica(controllo.Item1, controllo.Item2);
            // Checks that came out OK or "Nessuna segnalazione" get no remediation text. Every
            // other status, including "Non verificabile", shows it.
            string soluzione = riga[1] == "OK" || riga[1] == "Nessuna segnalazione" ? "" : controllo.Item3;
            // If the panel has been disposed, the remaining checks are skipped entirely.
            if (area.IsDisposed) break;
            // Post queues the row asynchronously to the UI thread, and the worker moves on without
            // waiting for it.
            contesto.Post(delegate {
              // The panel may be disposed between posting and execution, so disposal is checked
              // again before touching any control.
              if (area.IsDisposed) return;
              // UseItemStyleForSubItems must be false, otherwise the Esito sub-item's own colours
              // set below would be ignored.
              var item = new ListViewItem(riga) { ToolTipText = riga[2] + (soluzione.Length == 0 ? "" : Environment.NewLine + Environment.NewLine + soluzione), UseItemStyleForSubItems = false };
              var esito = item.SubItems[1];
              // Each recognised status gets its own background. Any other status, such as "Non
              // verificabile", gets the final fallback colour.
              esito.BackColor = riga[1] == "Attenzione" ? Color.FromArgb(251, 224, 224) : riga[1] == "Da verificare" ? Color.FromArgb(255, 240, 197) : (riga[1] == "OK" || riga[1] == "Nessuna segnalazione") ? Color.FromArgb(215, 241, 229) : Color.FromArgb(230, 236, 244);
              // The fourth column is added here because the row array only has three. The
              // percentage uses integer division; for example, after 5 of 12 rows it shows 41%.
              esito.ForeColor = SystemColors.WindowText; item.SubItems.Add(soluzione); elenco.Items.Add(item); progresso.Value += 1; stato.Text = (progresso.Value * 100 / progresso.Maximum) + "%";
            }, null);
          }
        }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default).ContinueWith(delegate(Task task) {
          // The continuation runs through the same UI context as the row posts and is queued after
          // them, so rows normally appear before the final status. Because Verifica catches
          // per-check errors, IsFaulted reflects only failures outside the checks.
          if (area.IsDisposed) return; analizza.Enabled = true; progresso.Visible = false; stato.Text = task.IsFaulted ? "Analisi interrotta" : "Analisi completata";
        }, interfaccia);
      };
      // The panel is returned for the caller to host; it owns all controls created above.
      return area;
    }
  }
}
