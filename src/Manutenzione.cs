/*
 * Builds the maintenance helpers behind a Windows Forms tool. It finds browser cache folders in
 * local Chromium and Firefox profiles and lets the user pick one. It also opens the system pages
 * for antimalware and Windows Update, can request a Microsoft Defender quick scan, and can list
 * and install pending drivers through the Windows Update Agent COM API. The driver work runs on
 * background tasks, and its continuations update the controls on the UI thread. A driver is
 * searched once to fill the list, then searched again by identity and revision just before it is
 * downloaded and installed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;

namespace PuliziaPC {
    internal static class Manutenzione {
        /// <summary>
        /// Root for every browser profile search, usually the user's AppData\Local folder.
        /// </summary>
        static readonly string Locale = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Chromium and Processi are parallel arrays: the browser root at index i is tagged with
        /// the process name at the same index, so both must keep the same order and length.
        /// </summary>
        static readonly string[] Chromium = { @"Google\Chrome\User Data", @"Microsoft\Edge\User Data",
            @"BraveSoftware\Brave-Browser\User Data" }, Processi = { "chrome", "msedge", "brave" };
        /// <summary>
        /// Shared case-insensitive comparer, so paths differing only in letter case count as one
        /// key and sort together.
        /// </summary>
        static readonly StringComparer Confronto = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Managed layout of the OS version structure filled by RtlGetVersion; the Unicode charset
        /// and the 128-character inline buffer match the native layout, so Size computed from it is
        /// what the native call expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Versione {
            public int Size, Major, Minor, Build, Platform;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string ServicePack;
        }
        /// <summary>
        /// RtlGetVersion reports the real OS version even when the process has no compatibility
        /// manifest, and returns 0 on success.
        /// </summary>
        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        static extern int RtlGetVersion(ref Versione versione);

        /// <summary>
        /// Lists the immediate subfolders, or an empty sequence when the folder is missing or
        /// unreadable, so callers can iterate without their own error handling.
        /// </summary>
        static IEnumerable<string> Sottocartelle(string path) {
            try { return Directory.GetDirectories(path); }
            catch (IOException) { return new string[0]; }
            catch (UnauthorizedAccessException) { return new string[0]; }
        }

        /// <summary>
        /// Maps each existing cache folder to the process name of the browser that owns it. Every
        /// subfolder of a Chromium User Data root is treated as a possible profile, and only its
        /// Cache, Code Cache and GPUCache folders that exist are added. For example, an existing
        /// LocalAppData\Google\Chrome\User Data\Default\Cache maps to "chrome". Firefox profiles
        /// contribute their cache2 folder tagged "firefox". The result is empty when no browser
        /// data exists.
        /// </summary>
        public static Dictionary<string, string> CacheBrowser() {
            var cache = new Dictionary<string, string>(Confronto);
            for (int i = 0; i < Chromium.Length; i++) {
                foreach (string profilo in Sottocartelle(Path.Combine(Locale, Chromium[i]))) {
                    foreach (string sottocartella in new[] { "Cache", "Code Cache", "GPUCache" }) {
                        Aggiungi(cache, Path.Combine(profilo, sottocartella), Processi[i]);
                    }
                }
            }
            foreach (string profilo in Sottocartelle(
                Path.Combine(Locale, @"Mozilla\Firefox\Profiles"))) {
                Aggiungi(cache, Path.Combine(profilo, "cache2"), "firefox");
            }
            return cache;
        }

        static void Aggiungi(Dictionary<string,string> paths, string path,
            string browser) {
            // Keys are stored after Motore.Normalizza, so lookups must use the same normalized
            // form; a repeated key keeps the browser written last.
            if (Directory.Exists(path)) paths[Motore.Normalizza(path)] = browser;
        }

        /// <summary>
        /// Accepts only a path that is currently a key of CacheBrowser, as returned by ScegliCache;
        /// any other path, or one whose folder has since been deleted, raises an IOException
        /// instead of returning null.
        /// </summary>
        public static string BrowserPerCache(string path) {
            string browser;
            // The cache table is rebuilt on every call, so the check reflects the folders present
            // right now.
            if (!CacheBrowser().TryGetValue(path, out browser)) {
                throw new IOException("Scegli una cache rilevata tramite il pulsante Cache Internet.");
            }
            return browser;
        }

        /// <summary>
        /// Tells whether any process with this name (without ".exe") is running, such as "chrome"
        /// from Processi.
        /// </summary>
        public static bool BrowserAperto(string nome) {
            Process[] processi = Process.GetProcessesByName(nome);
            // The count is read before the finally block runs, and every Process handle is
            // disposed whether or not any were found.
            try { return processi.Length != 0; }
            finally { foreach (Process processo in processi) processo.Dispose(); }
        }

        /// <summary>
        /// Shows a modal list of the detected caches and returns the chosen path, or null when none
        /// exist or the dialog is closed without confirming.
        /// </summary>
        public static string ScegliCache(Form owner) {
            // Sorted with the same case-insensitive comparer as the keys, so the list order does
            // not depend on dictionary order.
            string[] cache = CacheBrowser().Keys.OrderBy(x => x, Confronto).ToArray();
            if (cache.Length == 0) {
                MessageBox.Show(owner, "Nessuna cache compatibile trovata nei profili locali.",
                    "Cache Internet");
                return null;
            }
            using (var dialog = new Form { Text = "Cache Internet", Width = 900, Height = 350,
                StartPosition = FormStartPosition.CenterParent, Font = owner.Font }) {
                var lista = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
                lista.Items.AddRange(cache);
                // Preselecting the first entry means OK always returns a real item, never a null
                // selection.
                lista.SelectedIndex = 0;
                var conferma = new Button { Dock = DockStyle.Bottom, Height = 34,
                    Text = "Usa questa cache", DialogResult = DialogResult.OK };
                dialog.Controls.Add(lista);
                dialog.Controls.Add(conferma);
                // With AcceptButton set, Enter confirms the selection; closing the window returns
                // Cancel and therefore null.
                dialog.AcceptButton = conferma;
                return dialog.ShowDialog(owner) == DialogResult.OK
                    ? (string)lista.SelectedItem : null;
            }
        }

        /// <summary>
        /// True on Windows 10 and later (major version 10 or higher); false when the native call
        /// fails or on older systems. This chooses between Settings URIs and Control Panel pages.
        /// </summary>
        internal static bool WindowsModerno() {
            // Size must be set before the call, because the native function reads it to learn
            // which structure it was given.
            var versione = new Versione { Size = Marshal.SizeOf(typeof(Versione)) };
            return RtlGetVersion(ref versione) == 0 && versione.Major >= 10;
        }

        /// <summary>
        /// Launches a program, file or URI through the shell and shows any failure as an error box
        /// instead of throwing.
        /// </summary>
        internal static void Apri(Form owner, string programma, string argomenti) {
            try {
                // Shell execution is what lets URI schemes such as windowsdefender: and
                // ms-settings: open their registered handlers.
                Process.Start(new ProcessStartInfo(programma, argomenti) {
                    UseShellExecute = true });
            } catch (Exception ex) {
                MessageBox.Show(owner, ex.Message, owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// One row of the driver list; Id and Revisione together identify the exact update searched
        /// again before install, and ToString supplies the list text.
        /// </summary>
        sealed class Driver {
            public string Titolo;
            public Guid Id;
            public int Revisione;
            public bool Firmware;
            public override string ToString() { return Titolo; }
        }

        /// <summary>
        /// Decides whether an update must be left to the Windows Update interface. The title is
        /// checked first for firmware, BIOS or UEFI; otherwise an empty or missing DriverClass, a
        /// DriverClass of "Firmware", or any failure reading the property all count as firmware.
        /// </summary>
        static bool Firmware(dynamic update) {
            string titolo = update.Title;
            if (titolo.IndexOf("firmware", StringComparison.OrdinalIgnoreCase) >= 0
                || titolo.IndexOf("BIOS", StringComparison.OrdinalIgnoreCase) >= 0
                || titolo.IndexOf("UEFI", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            try {
                // The as string cast turns a non-string value into null, which the next line
                // treats as firmware.
                string driverClass = update.DriverClass as string;
                return string.IsNullOrWhiteSpace(driverClass)
                    || driverClass.Equals("Firmware", StringComparison.OrdinalIgnoreCase);
            } catch (RuntimeBinderException) {
                return true;
            } catch (COMException) {
                return true;
            }
        }

        /// <summary>
        /// Searches Windows Update for drivers that are neither installed nor hidden, and snapshots
        /// each one into a Driver. It runs on a background task and throws on failure, so the
        /// caller shows the message.
        /// </summary>
        static Driver[] CercaDriver() {
            Type tipo = Type.GetTypeFromProgID("Microsoft.Update.Session", true);
            dynamic session = Activator.CreateInstance(tipo);
            try {
                dynamic searcher = session.CreateUpdateSearcher();
                // Stops the search from upgrading the Windows Update service on its own.
                searcher.CanAutomaticallyUpgradeService = false;
                dynamic risultato = searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Driver'");
                // Result code 2 means succeeded and 3 succeeded with errors; partial results are
                // still listed, while any other code is an error.
                if ((int)risultato.ResultCode != 2 && (int)risultato.ResultCode != 3)
                    throw new IOException("Windows Update non ha completato la ricerca.");
                var driver = new List<Driver>();
                dynamic updates = risultato.Updates;
                for (int i = 0; i < (int)updates.Count; i++) {
                    dynamic update = updates.Item(i);
                    driver.Add(new Driver { Titolo = (string)update.Title,
                        Id = Guid.Parse((string)update.Identity.UpdateID),
                        Revisione = (int)update.Identity.RevisionNumber,
                        Firmware = Firmware(update) });
                }
                return driver.ToArray();
            } finally {
                // Released in finally so the COM session is freed even when the search or a cast
                // throws.
                Marshal.ReleaseComObject(session);
            }
        }

        /// <summary>
        /// Installs one driver and returns a status message. It requires administrator rights and a
        /// non-firmware driver. It searches again by UpdateID and revision, checks that the update
        /// can install without prompting, downloads it when needed, installs it and reports whether
        /// a reboot is required. Every failure is an exception whose message the caller shows;
        /// stato is called from the worker thread.
        /// </summary>
        static string InstallaDriver(Driver driver, Action<string> stato) {
            if (!Privilegi.Amministratore || driver.Firmware) {
                throw new InvalidOperationException("Usa Windows Update per questo aggiornamento.");
            }
            Type tipo = Type.GetTypeFromProgID("Microsoft.Update.Session", true);
            dynamic session = Activator.CreateInstance(tipo);
            dynamic raccolta = Activator.CreateInstance(
                Type.GetTypeFromProgID("Microsoft.Update.UpdateColl", true));
            try {
                dynamic searcher = session.CreateUpdateSearcher();
                searcher.CanAutomaticallyUpgradeService = false;
                // The update ID is written in D format and the revision with invariant culture, so
                // the query text does not depend on regional settings.
                dynamic risultato = searcher.Search(
                    "IsInstalled=0 and IsHidden=0 and Type='Driver' and UpdateID='"
                    + driver.Id.ToString("D") + "' and RevisionNumber=" + driver.Revisione.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
                dynamic updates = risultato.Updates;
                // Unlike the listing search, only full success with exactly one match is accepted,
                // so a changed or already installed update is reported and no other update is
                // installed.
                if ((int)risultato.ResultCode != 2 || (int)updates.Count != 1)
                    throw new IOException("Aggiornamento non più disponibile. Ripeti la ricerca.");
                dynamic update = updates.Item(0);
                // The firmware test is repeated on the fresh COM object, since the listed snapshot
                // may be out of date.
                bool firmware = Firmware(update);
                // An unaccepted EULA or an update that can ask for user input would need an
                // interactive prompt, which this silent path cannot show.
                if (firmware || !(bool)update.EulaAccepted
                    || (bool)update.InstallationBehavior.CanRequestUserInput) {
                    throw new IOException("Questo aggiornamento richiede l’interfaccia di Windows Update.");
                }
                // The same one-item collection is given to the downloader and later to the
                // installer.
                raccolta.Add(update);
                dynamic installatore = session.CreateUpdateInstaller();
                if ((bool)installatore.IsBusy || (bool)installatore.RebootRequiredBeforeInstallation) {
                    throw new IOException("Windows Update è occupato o richiede un riavvio prima di procedere.");
                }
                if (!(bool)update.IsDownloaded) {
                    stato("Download del driver…");
                    dynamic downloader = session.CreateUpdateDownloader();
                    downloader.Updates = raccolta;
                    // GetUpdateResult(0) reads the result of the only update in the collection.
                    dynamic esito = downloader.Download().GetUpdateResult(0);
                    if ((int)esito.ResultCode != 2 || !(bool)update.IsDownloaded) {
                        // The HRESULT is a signed int; casting through uint prints negative codes
                        // as eight hex digits, so -1 becomes 0xFFFFFFFF.
                        throw new IOException("Download non riuscito (0x" + ((uint)(int)esito.HResult).ToString("X8") + ").");
                    }
                }
                stato("Installazione del driver…");
                installatore.Updates = raccolta;
                dynamic installazione = installatore.Install();
                dynamic esitoInstallazione = installazione.GetUpdateResult(0);
                if ((int)esitoInstallazione.ResultCode != 2) {
                    throw new IOException("Installazione non confermata da Windows Update (0x"
                        + ((uint)(int)esitoInstallazione.HResult).ToString("X8") + ").");
                }
                return (bool)installazione.RebootRequired
                    ? "Driver installato. Riavvio richiesto." : "Driver installato.";
            } finally {
                // Both COM objects created here are released even when an earlier check throws.
                Marshal.ReleaseComObject(raccolta);
                Marshal.ReleaseComObject(session);
            }
        }

        /// <summary>
        /// Asks for confirmation (No is the default), then shows a modal progress window while
        /// InstallaDriver runs in the background. Returns true only when the install finished
        /// without an exception.
        /// </summary>
        static bool ConfermaInstallazione(Form owner, Driver driver) {
            if (MessageBox.Show(owner, "Scaricare e installare questo driver?\r\n\r\n" + driver.Titolo,
                "Installa driver", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
            using (var attesa = new Form { Text = "Installazione driver", Width = 560, Height = 165,
                StartPosition = FormStartPosition.CenterParent, Font = owner.Font }) {
                var stato = new Label { Dock = DockStyle.Fill, Padding = new Padding(12),
                    Text = "Verifica con Windows Update…" };
                var progresso = new ProgressBar { Dock = DockStyle.Top, Height = 8,
                    Style = ProgressBarStyle.Marquee };
                var fine = new Button { Dock = DockStyle.Bottom, Text = "Chiudi", AutoSize = true,
                    Enabled = false };
                // attiva blocks closing the window while the work runs; riuscita is read after
                // ShowDialog returns.
                bool attiva = true, riuscita = false;
                attesa.Controls.AddRange(new Control[] { stato, progresso, fine });
                fine.Click += delegate { attesa.Close(); };
                // While attiva is true, every close attempt, including the title-bar button, is
                // cancelled, so the window cannot be left while the install is still running.
                attesa.FormClosing += delegate (object sender, FormClosingEventArgs e) {
                    e.Cancel = attiva;
                };
                // The work starts on Shown, so the window handle exists before any BeginInvoke
                // from the worker.
                attesa.Shown += delegate {
                    // Captured on the UI thread so the continuation below runs there and can touch
                    // the controls directly.
                    var interfaccia = TaskScheduler.FromCurrentSynchronizationContext();
                    // The install runs on a pool thread; each status text is marshalled back to
                    // the label with BeginInvoke, which does not block the worker.
                    Task.Factory.StartNew(() => InstallaDriver(driver, testo => attesa.BeginInvoke(
                        (Action)delegate { stato.Text = testo; })),
                        CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
                        .ContinueWith(task => {
                            attiva = false;
                            riuscita = !task.IsFaulted;
                            // Result is read only when the task did not fault; otherwise the
                            // innermost exception message is shown.
                            stato.Text = riuscita ? task.Result : task.Exception.GetBaseException().Message;
                            progresso.Visible = false;
                            fine.Enabled = true;
                        }, interfaccia);
                };
                attesa.ShowDialog(owner);
                return riuscita;
            }
        }

        /// <summary>
        /// Asks Microsoft Defender for a quick scan (-ScanType 1) and reports only that the request
        /// was sent, not the scan result. It does nothing without administrator rights, and every
        /// error is shown in a message box.
        /// </summary>
        static void ScansioneRapida(Form dialog) {
            if (!Privilegi.Amministratore) return;
            try {
                string rootPath = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows Defender\Platform");
                string statica = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles), "Windows Defender");
                // Platform version folders are sorted in descending ordinal order, so the
                // lexically highest one is tried first; the Program Files folder is the last
                // fallback.
                var cartelle = Sottocartelle(rootPath).OrderByDescending(x => x, Confronto).Concat(new[] { statica });
                // The first candidate folder that actually contains MpCmdRun.exe wins; null means
                // none was found.
                string path = cartelle.Select(x => Path.Combine(x, "MpCmdRun.exe")).FirstOrDefault(File.Exists);
                if (path == null) throw new IOException("Microsoft Defender Antivirus non è disponibile.");
                using (Process processo = Process.Start(new ProcessStartInfo(path, "-Scan -ScanType 1") {
                    WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = true })) {
                    // Process.Start can return null with shell execution, so the confirmation
                    // appears only when a process object came back.
                    if (processo != null) MessageBox.Show(dialog, "Scansione richiesta a Microsoft Defender. "
                        + "Controlla l’esito in Sicurezza di Windows.", dialog.Text);
                }
            } catch (Exception ex) {
                MessageBox.Show(dialog, ex.Message, dialog.Text);
            }
        }

        /// <summary>
        /// Builds, but does not show, the antimalware and driver tools window; the caller owns and
        /// displays it. The OS version is read once and decides whether buttons open Settings URIs
        /// or Control Panel pages.
        /// </summary>
        public static Form CreaStrumenti(Form owner) {
            bool moderno = WindowsModerno();
            string system = Environment.SystemDirectory;
            var dialog = new Form { Text = "Antimalware e driver", Font = owner.Font };
            var pulsanti = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
            pulsanti.Controls.Add(new Label { Width = 520, Height = 52, Text = moderno
                ? "Apri Protezione da virus e minacce per scegliere una scansione con il provider configurato."
                : "Apri il Centro operativo per vedere il software di protezione installato e avviare la scansione da lì." });
            var protezione = new Button { Text = moderno ? "Apri Sicurezza di Windows" : "Apri Centro operativo", AutoSize = true };
            protezione.Click += delegate {
                if (moderno) {
                    Apri(dialog, "windowsdefender://threat", "");
                } else {
                    Apri(dialog, Path.Combine(system, "control.exe"), "/name Microsoft.ActionCenter");
                }
            };
            pulsanti.Controls.Add(protezione);
            if (moderno) {
                var rapida = new Button { Text = "Avvia scansione rapida Defender", AutoSize = true,
                    Enabled = Privilegi.Amministratore };
                rapida.Click += delegate { ScansioneRapida(dialog); };
                pulsanti.Controls.Add(rapida);
                if (!Privilegi.Amministratore) pulsanti.Controls.Add(new Label {
                    Width = 520, Height = 24, Text = "Per la scansione diretta, riavvia l’app come amministratore." });
            }
            pulsanti.Controls.Add(new Label { Width = 520, Height = 52, Text =
                "Cerca i driver disponibili in Windows Update o aggiorna un singolo dispositivo da Gestione dispositivi." });
            var aggiornamenti = new Button { Text = "Apri Windows Update", AutoSize = true };
            aggiornamenti.Click += delegate {
                if (moderno) {
                    Apri(dialog, "ms-settings:windowsupdate", "");
                } else {
                    Apri(dialog, Path.Combine(system, "control.exe"), "/name Microsoft.WindowsUpdate");
                }
            };
            var gestione = new Button { Text = "Apri Gestione dispositivi", AutoSize = true };
            gestione.Click += delegate {
                Apri(dialog, Path.Combine(system, "mmc.exe"),
                    "\"" + Path.Combine(system, "devmgmt.msc") + "\"");
            };
            pulsanti.Controls.Add(aggiornamenti);
            pulsanti.Controls.Add(gestione);
            var cerca = new Button { Text = "Cerca driver con Windows Update", AutoSize = true };
            var progresso = new ProgressBar { Width = 260, Height = 7,
                Style = ProgressBarStyle.Marquee, Visible = false };
            var risposte = new ListBox { Width = 575, Height = 135, HorizontalScrollbar = true };
            var installa = new Button { Text = "Installa driver selezionato…", AutoSize = true, Enabled = false };
            var nota = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(560, 0) };
            // Keeps the install button and note in step with the selection. Firmware rows remain
            // enabled for everyone because they only open Settings, while normal drivers need
            // administrator rights. Placeholder strings in the list are not Driver objects, so
            // they count as no selection.
            Action aggiorna = delegate {
                var driver = risposte.SelectedItem as Driver;
                installa.Enabled = driver != null && (driver.Firmware || Privilegi.Amministratore);
                installa.Text = driver != null && driver.Firmware
                    ? "Apri aggiornamenti facoltativi" : "Installa driver selezionato…";
                nota.Text = driver != null && driver.Firmware
                    ? "Per il firmware, conferma l’aggiornamento in Windows Update."
                    : !Privilegi.Amministratore ? "Per installare un driver da CheckWin, riavvia come amministratore." : "";
            };
            risposte.SelectedIndexChanged += delegate { aggiorna(); };
            installa.Click += delegate {
                var driver = risposte.SelectedItem as Driver;
                if (driver == null) return;
                if (driver.Firmware) {
                    if (moderno) {
                        Apri(dialog, "ms-settings:windowsupdate-optionalupdates", "");
                    } else {
                        Apri(dialog, Path.Combine(system, "control.exe"), "/name Microsoft.WindowsUpdate");
                    }
                }
                else if (ConfermaInstallazione(dialog, driver)) { risposte.Items.Remove(driver); aggiorna(); }
            };
            // The button and list are locked into a searching state before the background search
            // starts, and both are restored in the continuation.
            cerca.Click += delegate {
                cerca.Enabled = false;
                progresso.Visible = true;
                // The list is cleared and aggiorna is called before the placeholder is added, so a
                // stale selection cannot leave Install enabled during the search.
                risposte.Items.Clear(); aggiorna();
                risposte.Items.Add("Ricerca in corso…");
                var interfaccia = TaskScheduler.FromCurrentSynchronizationContext();
                Task.Factory.StartNew(CercaDriver, CancellationToken.None, TaskCreationOptions.None,
                    TaskScheduler.Default).ContinueWith(task => {
                    // The search cannot be cancelled, so its result is dropped when the window has
                    // been closed or hidden in the meantime.
                    if (dialog.IsDisposed || !dialog.Visible) return;
                    risposte.Items.Clear();
                    if (task.IsFaulted) risposte.Items.Add(task.Exception.GetBaseException().Message);
                    else if (task.Result.Length == 0) risposte.Items.Add("Nessun driver offerto dal servizio configurato.");
                    else risposte.Items.AddRange(task.Result);
                    cerca.Enabled = true;
                    progresso.Visible = false;
                }, interfaccia);
            };
            pulsanti.Controls.Add(cerca);
            pulsanti.Controls.Add(progresso);
            pulsanti.Controls.Add(risposte);
            pulsanti.Controls.Add(installa);
            pulsanti.Controls.Add(nota);
            // Run once so the initial state (nothing selected) sets the button and note before the
            // window is first shown.
            aggiorna();
            dialog.Controls.Add(pulsanti);
            return dialog;
        }
    }
}
