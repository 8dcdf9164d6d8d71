/*
 * Builds the Windows tools page as a filling panel: an adaptive bar with a button that starts
 * msinfo32, and the tools form from Manutenzione embedded to fill the space under the bar.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace PuliziaPC {
    internal static class StrumentiWindows {
        public static Control Crea(Form owner) {
            var pagina = new Panel { Dock = DockStyle.Fill };
            var barra = Finestra.CreaBarraAdattabile();
            var informazioni = new Button { Text = "Informazioni di sistema", AutoSize = true };
            informazioni.Click += delegate {
                // Combining with Environment.SystemDirectory gives an absolute path, so the
                // executable does not depend on the search path.
                Manutenzione.Apri(owner, Path.Combine(Environment.SystemDirectory, "msinfo32.exe"), "");
            };
            barra.Controls.Add(informazioni);
            // The embedded form is added before the bar so docking lays out the bar first.
            Finestra.Incorpora(pagina, Manutenzione.CreaStrumenti(owner));
            pagina.Controls.Add(barra);
            return pagina;
        }
    }
}
