/*
 * Tests the startup and registry pages against real registry keys: each test writes values under a
 * Run key, opens the page and waits for the list view to show them. Riga finds a row by its first
 * column and Stato polls its third column. Cambia selects a row, clicks the named action through
 * Avvia and confirms the modal question with Yes. Disabling a startup entry is expected to move
 * its value from Run to the Backup key, and restoring it moves the value back.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static PuliziaPC.Tests.Interfaccia;

namespace PuliziaPC.Tests {
    public class RegistroTest {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Backup = @"Software\PuliziaPC\AvvioDisabilitato";

        /// <summary>
        /// Returns null when no row has that text, which Stato tolerates through the ?. operator.
        /// </summary>
        static ListViewItem Riga(Control lavoro, string voce) =>
            Trova<ListView>(lavoro).Items.Cast<ListViewItem>().FirstOrDefault(x => x.Text == voce);

        /// <summary>
        /// Polls rather than reading once, because the list is filled and updated after the page
        /// opens; a missing row just keeps it waiting.
        /// </summary>
        static void Stato(Control lavoro, string voce, string stato) =>
            Attendi(() => Riga(lavoro, voce)?.SubItems[2].Text == stato);

        static void Cambia(Control lavoro, string voce, string azione, string titolo) {
            Esegui(() => Riga(lavoro, voce).Selected = true);
            Assert.NotNull(Esegui(() => Pulsante(lavoro, azione)));
            Avvia(() => Pulsante(lavoro, azione).PerformClick());
            // The question must read exactly as the action, a space, the name in guillemets and a
            // question mark, for example Disattiva «Prova»?.
            Assert.Equal(azione + " «" + voce + "»?", Rispondi(titolo, DialogResult.Yes));
        }

        [Fact]
        public void AcceleraAvvioDisattivaERipristinaUnaVoce() {
            // The command line carries arguments, which must survive the round trip unchanged.
            using (var chiave = Registry.CurrentUser.CreateSubKey(Run)) chiave.SetValue("Prova", "/usr/bin/prova --avvio");
            var lavoro = Apri("Accelera avvio");
            Stato(lavoro, "Prova", "Attiva");
            Cambia(lavoro, "Prova", "Disattiva", "Accelera avvio");
            Stato(lavoro, "Prova", "Disattivata");
            // Disabling moves the value rather than copying it: it disappears from Run and appears
            // under Backup with the same data.
            using (var chiave = Registry.CurrentUser.OpenSubKey(Run)) Assert.Null(chiave.GetValue("Prova"));
            using (var chiave = Registry.CurrentUser.OpenSubKey(Backup)) Assert.Equal("/usr/bin/prova --avvio", chiave.GetValue("Prova"));
            Cambia(lavoro, "Prova", "Ripristina", "Accelera avvio");
            Stato(lavoro, "Prova", "Attiva");
            using (var chiave = Registry.CurrentUser.OpenSubKey(Run)) Assert.Equal("/usr/bin/prova --avvio", chiave.GetValue("Prova"));
            using (var chiave = Registry.CurrentUser.OpenSubKey(Backup)) Assert.Null(chiave.GetValue("Prova"));
        }

        [Fact]
        public void PuliziaRegistroContaLeVociEsaminate() {
            using (var chiave = Registry.CurrentUser.CreateSubKey(Run)) {
                // All existing Run values are removed first, so the count of examined entries is
                // exactly the two written here.
                foreach (string nome in chiave.GetValueNames()) chiave.DeleteValue(nome);
                chiave.SetValue("Uno", "/usr/bin/uno");
                // One value is ExpandString, so the count covers both string kinds.
                chiave.SetValue("Due", "%HOME%/due --min", RegistryValueKind.ExpandString);
            }
            var lavoro = Apri("Pulizia registro");
            Assert.Equal("2 esaminate · 0 orfane rilevate",
                Attendi(() => Trova<Label>(lavoro, x => x.Text.EndsWith("orfane rilevate"))?.Text));
            Assert.Equal(0, Esegui(() => Trova<ListView>(lavoro).Items.Count));
        }

        [Fact]
        public void ControlloEstesoElencaLeChiaviDelComputer() {
            // Writes to both the native and the 32-bit HKLM Run keys; each row is expected as
            // name, full key path with the HKLM prefix, state and command, in that order.
            using (var chiave = Registry.LocalMachine.CreateSubKey(Run)) chiave.SetValue("Macchina", "/usr/bin/macchina");
            using (var chiave = Registry.LocalMachine.CreateSubKey(@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"))
                chiave.SetValue("Trentadue", "/usr/bin/trentadue /s");
            var lavoro = Apri("Pulizia registro");
            Avvia(() => Pulsante(lavoro, "Controllo esteso").PerformClick());
            // The modal dialog is read through Chiudi, whose callback gathers each row's cells
            // joined by '|' together with the summary label.
            var letto = Chiudi("Controllo esteso", dialogo => System.Tuple.Create(
                Trova<ListView>(dialogo).Items.Cast<ListViewItem>().Select(x => string.Join("|", Celle(x))).ToArray(),
                Trova<Label>(dialogo, x => x.Text.EndsWith("orfane rilevate")).Text));
            Assert.Equal(new[] {
                @"Macchina|HKLM\Software\Microsoft\Windows\CurrentVersion\Run|Attiva|/usr/bin/macchina",
                @"Trentadue|HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run|Attiva|/usr/bin/trentadue /s" }, letto.Item1);
            Assert.Equal("2 esaminate · 0 orfane rilevate", letto.Item2);
        }
    }
}
