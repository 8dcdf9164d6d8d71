/*
 * Exercises the main window end to end: each test opens a page by its navigation label, acts on
 * its controls by field name or by type and text, then checks the visible result, the files
 * written under Dati, or the text of a message box. Control access goes through Esegui, while
 * clicks that raise a modal message go through Avvia so that Rispondi can read the box and dismiss
 * it by its title. The last test calls Preferenze.Leggi directly on a throwaway folder instead of
 * going through the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static PuliziaPC.Tests.Interfaccia;

namespace PuliziaPC.Tests {
    public class FinestraTest {
        [Fact]
        public void OgniVoceDellaNavigazioneApreLaSuaPagina() {
            var finestra = Principale;
            // The whole array is compared, so adding, renaming or reordering any navigation entry
            // makes this test fail.
            var voci = Esegui(() => Campo<ListBox>(finestra, "navigazione").Items.Cast<string>().ToArray());
            Assert.Equal(new[] { "Pulizia file", "Cache Internet", "Accelera avvio", "Sicurezza", "Whitelist", "Storico",
                "Strumenti di Windows", "Pulizia registro", "Impostazioni", "Analisi vulnerabilità" }, voci);
            foreach (string voce in voci) {
                // Each entry must both fill the work area with at least one control and set the
                // header label to exactly its own text.
                var lavoro = Apri(voce);
                Assert.True(Esegui(() => lavoro.Controls.Count) > 0, voce);
                Assert.Equal(voce, Esegui(() => Campo<Label>(finestra, "titolo").Text));
            }
            Assert.True(Esegui(() => finestra.Visible));
            // Running as root, the window says so and offers no restart as administrator.
            var stato = Esegui(() => Campo<StatusStrip>(finestra, "statusBar").Items.Cast<ToolStripItem>().Select(x => x.Text).ToArray());
            Assert.Contains("Amministratore", stato);
            Assert.DoesNotContain("Riavvia come amministratore", stato);
            // A narrow window switches to the compact menu.
            Esegui(() => finestra.ClientSize = new System.Drawing.Size(640, 500));
            Assert.Equal("CW", Esegui(() => Campo<Label>(finestra, "marchio").Text));
            // Widening back to 1100 must restore the full brand label, so the layout switch is
            // checked in both directions.
            Esegui(() => finestra.ClientSize = new System.Drawing.Size(1100, 660));
            Assert.Equal("CheckWin", Esegui(() => Campo<Label>(finestra, "marchio").Text));
            // Checked last, so that any error recorded while opening every page or resizing is
            // caught.
            Assert.Empty(Errori);
        }

        [Fact]
        public void StrumentiDiWindowsIncorporaIlModuloDegliStrumenti() {
            var lavoro = Apri("Strumenti di Windows");
            Assert.True(Esegui(() => Pulsante(lavoro, "Cerca driver con Windows Update")?.Visible == true));
            Assert.NotNull(Esegui(() => Pulsante(lavoro, "Informazioni di sistema")));
            // The tools page hosts a whole form inside the work area; it is found by type and its
            // caption is checked.
            Assert.Equal("Antimalware e driver", Esegui(() => Trova<Form>(lavoro).Text));
        }

        [Fact]
        public void PuliziaFileRifiutaUnPercorsoNonLocale() {
            var lavoro = Apri("Pulizia file");
            // Typing a relative name is expected to update the status label at once, before any
            // scan is attempted.
            Esegui(() => Campo<TextBox>(Principale, "cartella").Text = "Documenti");
            Assert.Equal(@"Indica un percorso locale, per esempio C: o C:\Users.", Esegui(() => Campo<ToolStripStatusLabel>(Principale, "stato").Text));
            // Avvia is used because the click opens a modal message; Rispondi then reads its text
            // and closes it.
            Avvia(() => Pulsante(lavoro, "Scansiona").PerformClick());
            Assert.Equal("Serve un percorso locale assoluto.", Rispondi("CheckWin"));
            // A drive-letter folder passes Normalizza, which asks kernel32 for its long name.
            Esegui(() => Campo<TextBox>(Principale, "cartella").Text = @"C:\Dati");
            Avvia(() => Pulsante(lavoro, "Scansiona").PerformClick());
            Assert.Equal("Scegli una cartella su un disco locale, al di fuori delle aree di sistema.", Rispondi("CheckWin"));
            // Normalizza is also called directly: a UNC share must throw IOException with the same
            // message the button shows for a relative path.
            var errore = Assert.Throws<IOException>(() => Motore.Normalizza(@"\\server\condivisione"));
            Assert.Equal("Serve un percorso locale assoluto.", errore.Message);
        }

        [Fact]
        public void CacheInternetSenzaProfiliLoDice() {
            var lavoro = Apri("Cache Internet");
            Avvia(() => Pulsante(lavoro, "Cache Internet").PerformClick());
            Assert.Equal("Nessuna cache compatibile trovata nei profili locali.", Rispondi("Cache Internet"));
        }

        [Fact]
        public void WhitelistSalvaLeEstensioniSenzaDoppioni() {
            var lavoro = Apri("Whitelist");
            Esegui(() => {
                // The input mixes a case variant and a blank line; the expected file keeps .bak
                // once in its first-seen form, drops the blank line and keeps the order.
                Trova<TextBox>(lavoro).Lines = new[] { ".bak", ".BAK", "", ".log" };
                Pulsante(lavoro, "Salva").PerformClick();
            });
            Assert.Equal(new[] { ".bak", ".log" }, File.ReadAllLines(Path.Combine(Dati, "whitelist.txt")));
            // Reopening the page shows that the list is reloaded from the file rather than kept in
            // the text box.
            lavoro = Apri("Whitelist");
            Assert.Equal(new[] { ".bak", ".log" }, Esegui(() => Trova<TextBox>(lavoro).Lines));
            // One bad line aborts the save and leaves the file as it was.
            Esegui(() => Trova<TextBox>(lavoro).Lines = new[] { ".tmp", ".b-k" });
            // Avvia again, because an invalid extension raises a modal error.
            Avvia(() => Pulsante(lavoro, "Salva").PerformClick());
            Assert.Equal("Estensione non valida: .b-k", Rispondi("CheckWin"));
            Assert.Equal(new[] { ".bak", ".log" }, File.ReadAllLines(Path.Combine(Dati, "whitelist.txt")));
        }

        [Fact]
        public void StoricoMostraPrimaLePiuRecenti() {
            Directory.CreateDirectory(Dati);
            string storico = Path.Combine(Dati, "storico.txt");
            // Lines are written oldest first, and the page must show them in reverse order.
            File.WriteAllLines(storico, new[] { "01/12/2026 | Residui | prima", "02/12/2026 | Duplicati | seconda" });
            var lavoro = Apri("Storico");
            Assert.Equal(new[] { "02/12/2026 | Duplicati | seconda", "01/12/2026 | Residui | prima" }, Esegui(() => Trova<TextBox>(lavoro).Lines));
            // With the file gone, Aggiorna must replace the old lines with the single placeholder
            // instead of keeping them.
            File.Delete(storico);
            Esegui(() => Pulsante(lavoro, "Aggiorna").PerformClick());
            Assert.Equal(new[] { "Nessuna pulizia registrata." }, Esegui(() => Trova<TextBox>(lavoro).Lines));
        }

        [Fact]
        public void ImpostazioniSalvateVengonoApplicate() {
            var finestra = Principale;
            var lavoro = Apri("Impostazioni");
            Esegui(() => {
                // Unchecking and saving must both write Icone=0 and update the window's live
                // Preferenze, so a save takes effect without a restart.
                Trova<CheckBox>(lavoro, x => x.Text == "Mostra icone nella barra laterale").Checked = false;
                Pulsante(lavoro, "Salva impostazioni").PerformClick();
            });
            Assert.Contains("Icone=0", File.ReadAllLines(Path.Combine(Dati, "impostazioni.ini")));
            Assert.False(Esegui(() => Campo<Preferenze>(finestra, "preferenze").Icone));
            Esegui(() => {
                // Restoring defaults is not checked on its own; the live flag is expected back to
                // true only after the second save.
                Pulsante(lavoro, "Ripristina predefiniti").PerformClick();
                Pulsante(lavoro, "Salva impostazioni").PerformClick();
            });
            Assert.True(Esegui(() => Campo<Preferenze>(finestra, "preferenze").Icone));
        }

        [Fact]
        public void PreferenzeLeggiSegueLeSueRegole() {
            // A fresh GUID-named temp folder keeps this read apart from the Dati folder the other
            // tests share.
            string cartella = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(cartella);
            File.WriteAllLines(Path.Combine(cartella, "impostazioni.ini"), new[] {
                "Dimensione=20", "Accento=" + unchecked((int)0x80FF0000), "ColoriPersonalizzati=true", "Icone=no", "Carattere=A=B", "senza uguale" });
            var lette = Preferenze.Leggi(cartella);
            // The folder is deleted before the asserts, so Leggi must have finished reading the
            // file by the time it returns.
            Directory.Delete(cartella, true);
            // Worked case: Dimensione=20 is expected to read back as 9.
            Assert.Equal(9f, lette.Dimensione);
            // 0x80FF0000 carries alpha 0x80, yet the expected colour is opaque red, so the alpha
            // byte is expected to be forced to 255.
            Assert.Equal(System.Drawing.Color.FromArgb(255, 255, 0, 0), lette.Accento);
            Assert.False(lette.UsaColoriPersonalizzati);
            // Because "true" is not accepted for custom colours, the active accent falls back to
            // BluWindows.
            Assert.Equal(Preferenze.BluWindows, lette.AccentoAttivo);
            // Icone=no is not read as false, so the icon flag keeps true.
            Assert.True(lette.Icone);
            // Only the first '=' splits the key from the value.
            Assert.Equal("A=B", lette.Carattere);
        }
    }
}
