/*
 * Builds a Windows Forms dialog that lists the current user's startup entries from the registry
 * Run key and the Startup folder, together with entries parked in a backup registry key and a
 * local archive folder, and lets the user move one entry between its active and disabled location.
 * LeggiVoci runs on a background task and gathers up to four sources into a Lettura, noting each
 * source that failed with an access or I/O error. A continuation on the UI context then fills the
 * list. Cambia toggles an entry by moving a file, or by copying a registry value to the other key
 * and deleting the original, and the list is reloaded afterwards. In registry-only mode the list
 * shows only active Run values whose executable is missing, plus disabled ones, and the missing
 * target is checked again before removal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PuliziaPC {
    internal static class Avvio {
        private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Backup = @"Software\PuliziaPC\AvvioDisabilitato";
        /// <summary>
        /// Disabled files are moved from this folder to Archivio, and restoring moves them back
        /// here.
        /// </summary>
        private static readonly string Cartella = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        private static readonly string Archivio = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PuliziaPC", "AvvioDisabilitato");
        /// <summary>
        /// Comando is the raw, unexpanded registry string for registry entries, or the full file
        /// path for folder entries. Tipo and Mancante are set only for registry entries.
        /// </summary>
        private sealed class Voce { public string Nome, Comando, Origine; public bool Disattivata, Mancante; public RegistryValueKind Tipo; }
        /// <summary>
        /// Esaminati counts the Run values read before any filtering. RegistroLetto is false when
        /// reading the Run key threw.
        /// </summary>
        private sealed class Lettura {
            public readonly List<Voce> Voci = new List<Voce>();
            public readonly List<string> Avvisi = new List<string>();
            public bool RegistroLetto;
            public int Esaminati;
        }
        /// <summary>
        /// Returns true only when the command starts with an absolute drive-letter .exe path on a
        /// fixed, ready drive and that file or its folder is not found. Relative names, other drive
        /// types, unmatched commands and access errors all count as present. For example,
        /// `"C:\App\x.exe" /min` yields p = C:\App\x.exe, while an unquoted `C:\Program
        /// Files\x.exe` does not match and returns false.
        /// </summary>
        internal static bool DestinazioneMancante(string comando) {
            string valore = Environment.ExpandEnvironmentVariables(comando).Trim();
            Match match = Regex.Match(valore, @"^(""(?<p>[A-Za-z]:\\[^""]+\.exe)""|(?<p>[A-Za-z]:\\[^\s""]+\.exe))(?:\s|$)", RegexOptions.IgnoreCase);
            if (!match.Success) return false;
            string percorso = match.Groups["p"].Value;
            try {
                var unita = new DriveInfo(Path.GetPathRoot(percorso));
                if (unita.DriveType != DriveType.Fixed || !unita.IsReady) return false;
                // Used only as an existence probe. The two not-found exceptions derive from
                // IOException, so their catches must come before the IOException catch.
                File.GetAttributes(percorso);
                return false;
            } catch (FileNotFoundException) { return true; }
            catch (DirectoryNotFoundException) { return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        /// <summary>
        /// Disattivata picks the direction, so disabled entries go back to the active location. Any
        /// exception propagates to the click handler, which shows its message.
        /// </summary>
        private static void Cambia(Voce voce) {
            if (voce.Origine != "Registro utente") {
                string cartella = voce.Disattivata ? Cartella : Archivio;
                // Refuses when the target folder or the source file, or any of their ancestors, is
                // a reparse point. The file keeps its name, extension included.
                if (!SenzaCollegamenti(cartella) || !SenzaCollegamenti(voce.Comando)) throw new IOException("Percorso di avvio non gestibile.");
                Directory.CreateDirectory(cartella);
                File.Move(voce.Comando, Path.Combine(cartella, voce.Nome));
                return;
            }
            using (var da = Registry.CurrentUser.OpenSubKey(voce.Disattivata ? Backup : Run, true))
            using (var verso = Registry.CurrentUser.CreateSubKey(voce.Disattivata ? Run : Backup)) {
                // If the source key is missing, versione is null, so the Equals test below fails
                // first and GetValueKind is never called on a null key.
                object versione = da == null ? null : da.GetValue(voce.Nome, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // Guards against the value having changed since the list was read, whether in its
                // text or its kind.
                if (!object.Equals(versione, voce.Comando) || da.GetValueKind(voce.Nome) != voce.Tipo)
                    throw new IOException("La voce è cambiata. Aggiorna l’elenco.");
                object valoreEsistente = verso.GetValue(voce.Nome, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // A value that already exists under the same name is tolerated only when it is
                // identical, in which case it is overwritten.
                if (valoreEsistente != null && (!object.Equals(valoreEsistente, versione) || verso.GetValueKind(voce.Nome) != voce.Tipo))
                    throw new IOException("Esiste già una voce diversa con lo stesso nome.");
                // The value is written and flushed before the original is deleted. A failure in
                // between therefore leaves the value in both keys rather than in neither.
                verso.SetValue(voce.Nome, versione, voce.Tipo);
                verso.Flush();
                da.DeleteValue(voce.Nome);
            }
        }
        /// <summary>
        /// Walks from the path up through each parent until GetDirectoryName returns null at the
        /// root. Missing components are skipped, and other exceptions propagate to the caller.
        /// </summary>
        private static bool SenzaCollegamenti(string percorso) {
            percorso = Motore.Normalizza(percorso);
            for (; !string.IsNullOrEmpty(percorso); percorso = Path.GetDirectoryName(percorso)) {
                try {
                    if ((File.GetAttributes(percorso) & FileAttributes.ReparsePoint) != 0) return false;
                } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
            }
            return true;
        }
        /// <summary>
        /// Probes write access. The source key must open writable, and so must the destination or,
        /// if it does not exist yet, its nearest existing ancestor where CreateSubKey would create
        /// it. For Backup that means trying Software\PuliziaPC\AvvioDisabilitato, then
        /// Software\PuliziaPC, then Software. Any exception means false.
        /// </summary>
        private static bool RegistroModificabile(Voce voce) {
            string da = voce.Disattivata ? Backup : Run, verso = voce.Disattivata ? Run : Backup;
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(da, true)) if (k == null) return false;
                for (string p = verso; p.Length > 0; ) {
                    using (RegistryKey c = Registry.CurrentUser.OpenSubKey(p, true)) if (c != null) return true;
                    int separatore = p.LastIndexOf('\\');
                    if (separatore < 0) return false;
                    p = p.Substring(0, separatore);
                }
            } catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { } catch (IOException) { }
            return false;
        }
        /// <summary>
        /// This is an iterator, so the key is opened only when enumeration starts inside
        /// CaricaFonte, which catches its errors. The unnamed default value is skipped, and so is
        /// anything that is not REG_SZ or REG_EXPAND_SZ.
        /// </summary>
        private static IEnumerable<Voce> Registro(string path, bool disattivata) {
            using (var chiave = Registry.CurrentUser.OpenSubKey(path))
                if (chiave == null) yield break;
                else foreach (string nome in chiave.GetValueNames()) {
                    if (nome.Length == 0) continue;
                    var valore = chiave.GetValue(nome, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    if (valore == null) continue;
                    var tipo = chiave.GetValueKind(nome);
                    if (tipo != RegistryValueKind.String && tipo != RegistryValueKind.ExpandString) continue;
                    yield return new Voce { Nome = nome, Comando = valore, Origine = "Registro utente", Disattivata = disattivata, Tipo = tipo, Mancante = DestinazioneMancante(valore) };
                }
        }
        /// <summary>
        /// Lazy like Registro. Only the listed extensions are kept, compared case-insensitively,
        /// and reparse-point files are skipped.
        /// </summary>
        private static IEnumerable<Voce> Collegamenti(string path, bool disattivata) {
            if (!Directory.Exists(path)) yield break;
            foreach (string file in Directory.GetFiles(path)) {
                string estensione = Path.GetExtension(file).ToLowerInvariant();
                if ((estensione == ".lnk" || estensione == ".url" || estensione == ".exe" || estensione == ".cmd" || estensione == ".bat") && (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0)
                    yield return new Voce { Nome = Path.GetFileName(file), Comando = file, Origine = "Cartella Esecuzione automatica", Disattivata = disattivata };
            }
        }
        /// <summary>
        /// Because sources are lazy, enumeration errors surface inside AddRange. The method returns
        /// true only when the source was enumerated without one of the three caught exceptions;
        /// otherwise it records the source name in avvisi.
        /// </summary>
        private static bool CaricaFonte(List<Voce> elenco, IEnumerable<Voce> fonte, string nome, List<string> avvisi) {
            try {
                elenco.AddRange(fonte);
                return true;
            } catch (UnauthorizedAccessException) {
                avvisi.Add(nome);
            } catch (System.Security.SecurityException) {
                avvisi.Add(nome);
            } catch (IOException) {
                avvisi.Add(nome);
            }
            return false;
        }
        /// <summary>
        /// Run values go into a separate list so that Esaminati counts them all before the
        /// registry-only filter keeps just those with missing targets. Backup entries are always
        /// included, and the two folder sources only in full mode.
        /// </summary>
        private static Lettura LeggiVoci(bool soloRegistro) {
            var lettura = new Lettura();
            var registro = new List<Voce>();
            lettura.RegistroLetto = CaricaFonte(registro, Registro(Run, false), "Registro di avvio", lettura.Avvisi);
            lettura.Esaminati = registro.Count;
            lettura.Voci.AddRange(soloRegistro ? registro.Where(x => x.Mancante) : registro);
            CaricaFonte(lettura.Voci, Registro(Backup, true), "Archivio del registro", lettura.Avvisi);
            if (!soloRegistro) {
                CaricaFonte(lettura.Voci, Collegamenti(Cartella, false), "Esecuzione automatica", lettura.Avvisi);
                CaricaFonte(lettura.Voci, Collegamenti(Archivio, true), "Archivio dei file", lettura.Avvisi);
            }
            return lettura;
        }

        /// <summary>
        /// Returns the dialog without showing it. The owner is required, because its Font is read.
        /// </summary>
        public static Form Crea(Form proprietario, bool soloRegistro = false) {
            var dialog = new Form {
                Text = soloRegistro ? "Pulizia registro" : "Accelera avvio",
                Font = proprietario.Font
            };
            string spiegazione = soloRegistro
                ? "Cerca riferimenti non validi nella chiave Run del tuo account. Le voci rimosse si possono ripristinare."
                : "Gestisci i programmi del tuo account. Disattiva quelli che puoi aprire a mano e riattivali quando vuoi.";
            var descrizione = new Label { Dock = DockStyle.Top, Height = 64, Text = spiegazione };
            var elenco = new ListView {
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                Dock = DockStyle.Fill
            };
            elenco.Columns.Add("Voce", 180);
            elenco.Columns.Add("Origine", 175);
            elenco.Columns.Add("Stato", 180);
            elenco.Columns.Add("Comando o file", 330);
            var barra = Finestra.CreaBarraAdattabile();
            var cambio = new Button { Text = "Disattiva", AutoSize = true, Enabled = false };
            var aggiorna = new Button { Text = soloRegistro ? "Analizza registro" : "Aggiorna", AutoSize = true };
            var riepilogo = new Label { AutoSize = true, Padding = new Padding(6, 6, 0, 0) };
            var progresso = new ProgressBar { Dock = DockStyle.Top, Height = 6, Style = ProgressBarStyle.Marquee, Visible = false };
            // Holds the last status text, which selezione restores when nothing blocks the
            // selected entry.
            string esito = "Pronto";

            // aggiorna.Enabled doubles as the "not loading" flag. The action button is enabled
            // only when idle and an entry is selected; a registry entry must also pass the write
            // probe.
            Action selezione = () => {
                var voce = elenco.SelectedItems.Count == 0 ? null : (Voce)elenco.SelectedItems[0].Tag;
                bool abilita = aggiorna.Enabled && voce != null && (voce.Origine != "Registro utente" || RegistroModificabile(voce));
                cambio.Enabled = abilita;
                cambio.Text = voce != null && voce.Disattivata ? "Ripristina" : soloRegistro ? "Rimuovi voce" : "Disattiva";
                riepilogo.Text = voce != null && aggiorna.Enabled && !abilita ? "Modifica non consentita dal registro" : esito;
            };
            Action carica = () => {
                // Guards against starting a second read while one is in progress.
                if (!aggiorna.Enabled) return;
                aggiorna.Enabled = false;
                cambio.Enabled = false;
                progresso.Visible = true;
                esito = soloRegistro ? "Analisi del registro in corso…" : "Lettura delle voci in corso…";
                riepilogo.Text = esito;
                elenco.Items.Clear();
                descrizione.Text = spiegazione;
                // Captured here, so carica must run on the UI thread for the continuation to
                // update controls there.
                var interfaccia = TaskScheduler.FromCurrentSynchronizationContext();
                Task.Factory.StartNew(() => LeggiVoci(soloRegistro), System.Threading.CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
                    .ContinueWith(task => {
                        // The dialog may have been closed while the background read was running.
                        if (dialog.IsDisposed) return;
                        aggiorna.Enabled = true;
                        progresso.Visible = false;
                        if (task.IsFaulted) {
                            esito = "Analisi non completata";
                            descrizione.Text = task.Exception.GetBaseException().Message;
                        } else {
                            var risultato = task.Result;
                            foreach (var voce in risultato.Voci) {
                                string stato = voce.Disattivata ? "Disattivata" : voce.Mancante ? "Programma mancante" : "Attiva";
                                elenco.Items.Add(new ListViewItem(new[] { voce.Nome, voce.Origine, stato, voce.Comando }) { Tag = voce });
                            }
                            // Disabled backup entries appear in the same list but are excluded
                            // from the orphan count. For example, 12 Run values with 3 missing
                            // targets and 2 backup values give 5 rows and "12 esaminate · 3 orfane
                            // rilevate".
                            if (soloRegistro) esito = risultato.RegistroLetto
                                ? risultato.Esaminati + " esaminate · " + risultato.Voci.Count(x => !x.Disattivata) + " orfane rilevate"
                                : "Registro di avvio non leggibile · analisi incompleta";
                            else esito = risultato.Voci.Count + " voci";
                            if (risultato.Avvisi.Count != 0) descrizione.Text = spiegazione + Environment.NewLine + "Accesso limitato: " + string.Join(", ", risultato.Avvisi) + ".";
                        }
                        selezione();
                    }, interfaccia);
            };
            elenco.SelectedIndexChanged += (_, __) => selezione();
            aggiorna.Click += (_, __) => carica();
            cambio.Click += (_, __) => {
                if (elenco.SelectedItems.Count == 0) return;
                var voce = (Voce)elenco.SelectedItems[0].Tag;
                // The default button is No, so a stray Enter does not toggle the entry.
                if (MessageBox.Show(dialog, cambio.Text + " «" + voce.Nome + "»?", dialog.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                try {
                    // Registry removal is refused if the executable has reappeared since the scan.
                    if (soloRegistro && !voce.Disattivata && !DestinazioneMancante(voce.Comando)) throw new IOException("L’eseguibile è tornato disponibile. La voce è stata conservata.");
                    Cambia(voce);
                }
                catch (Exception ex) { MessageBox.Show(dialog, ex.Message, dialog.Text); }
                // The list is reloaded even after a failure, so it reflects the actual state.
                carica();
            };
            barra.Controls.AddRange(new Control[] { aggiorna, cambio, riepilogo });
            if (soloRegistro) {
                // Enabled only when running as administrator.
                var esteso = new Button { Text = "Controllo esteso", AutoSize = true, Enabled = Privilegi.Amministratore };
                esteso.Click += (_, __) => ControlloRegistro.Apri(dialog);
                barra.Controls.Add(esteso);
                // Index 2 places the button before the summary label.
                barra.Controls.SetChildIndex(esteso, 2);
                if (!Privilegi.Amministratore) spiegazione += " Il controllo esteso richiede la modalità amministratore.";
                descrizione.Text = spiegazione;
            }
            // elenco comes first in the collection, so its Fill docking takes whatever space the
            // top-docked controls leave.
            dialog.Controls.AddRange(new Control[] { elenco, descrizione, progresso, barra });
            selezione();
            // The first read starts only once the window is visible.
            dialog.Shown += (_, __) => carica();
            return dialog;
        }
    }
}
