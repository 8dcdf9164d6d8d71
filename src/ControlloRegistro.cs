using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PuliziaPC {
    internal static class ControlloRegistro {
        private static readonly string[] Chiavi = {
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"
        };

        /// <summary>
        /// Lists the machine-wide Run entries with the same test as the page of the user's key.
        /// It only reads: nothing is changed. A missing key is simply empty, and an unreadable one
        /// is named while the other is still listed.
        /// </summary>
        public static void Apri(Form owner) {
            using (var dialog = new Form { Text = "Controllo esteso", Width = 900, Height = 420,
                StartPosition = FormStartPosition.CenterParent, Font = owner.Font }) {
                var descrizione = new Label { Dock = DockStyle.Top, Height = 64,
                    Text = "Voci di avvio di tutti gli utenti di questo PC. Il controllo non modifica il registro." };
                var elenco = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, Dock = DockStyle.Fill };
                elenco.Columns.Add("Voce", 180);
                elenco.Columns.Add("Chiave", 330);
                elenco.Columns.Add("Stato", 150);
                elenco.Columns.Add("Comando", 330);
                var riepilogo = new Label { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(6, 6, 0, 0) };
                var avvisi = new List<string>();
                int esaminate = 0, orfane = 0;
                foreach (string percorso in Chiavi) {
                    string chiave = @"HKLM\" + percorso;
                    try {
                        using (var voci = Registry.LocalMachine.OpenSubKey(percorso)) {
                            if (voci == null) continue;
                            foreach (string nome in voci.GetValueNames()) {
                                // As on the page, the unnamed default value and non-string kinds
                                // are skipped.
                                var comando = voci.GetValue(nome, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                                if (nome.Length == 0 || comando == null) continue;
                                bool mancante = Avvio.DestinazioneMancante(comando);
                                esaminate++;
                                if (mancante) orfane++;
                                elenco.Items.Add(new ListViewItem(new[] { nome, chiave, mancante ? "Programma mancante" : "Attiva", comando }));
                            }
                        }
                    } catch (UnauthorizedAccessException) {
                        avvisi.Add(chiave);
                    } catch (System.Security.SecurityException) {
                        avvisi.Add(chiave);
                    } catch (IOException) {
                        avvisi.Add(chiave);
                    }
                }
                riepilogo.Text = esaminate + " esaminate · " + orfane + " orfane rilevate";
                if (avvisi.Count != 0) descrizione.Text += Environment.NewLine + "Accesso limitato: " + string.Join(", ", avvisi) + ".";
                // elenco comes first in the collection, so it fills the space left by the others.
                dialog.Controls.AddRange(new Control[] { elenco, descrizione, riepilogo });
                dialog.ShowDialog(owner);
            }
        }
    }
}
