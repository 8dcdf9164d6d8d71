/*
 * Checks the security and vulnerability pages against live system state that the tests create
 * themselves: a TCP listener on a port chosen by the OS, plus HKLM values for remote desktop and
 * user account control. The listener is stopped in finally, so a failed assertion does not leave
 * the port open.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static PuliziaPC.Tests.Interfaccia;

namespace PuliziaPC.Tests {
    public class SicurezzaTest {
        [Fact]
        public void PorteLocaliMostranoIlProcessoInAscolto() {
            // Port 0 asks the OS for a free port; the actual number is read back from
            // LocalEndpoint.
            var ascolto = new TcpListener(IPAddress.Loopback, 0);
            ascolto.Start();
            try {
                string porta = ((IPEndPoint)ascolto.LocalEndpoint).Port.ToString();
                var lavoro = Apri("Sicurezza");
                // Rows are matched by protocol and local port. Column 1 is the address, column 3
                // the owning process id (this test process, since it owns the listener), and
                // column 6 the exposure text for a loopback-only bind.
                var riga = Attendi(() => Trova<ListView>(lavoro).Items.Cast<ListViewItem>().Select(Celle)
                    .FirstOrDefault(x => x[0] == "TCP" && x[2] == porta));
                Assert.Equal("127.0.0.1", riga[1]);
                Assert.Equal(Process.GetCurrentProcess().Id.ToString(), riga[3]);
                Assert.Equal("Solo questo PC", riga[6]);
                Assert.StartsWith("Stato non monitorato", Esegui(() => Trova<TextBox>(lavoro).Text));
            } finally { ascolto.Stop(); }
        }

        [Fact]
        public void AnalisiVulnerabilitaDaUnVerdettoPerOgniControllo() {
            // Binding to all interfaces makes the port reachable beyond loopback, which the
            // combined SMB and RDP check is expected to flag.
            var ascolto = new TcpListener(IPAddress.Any, 0);
            ascolto.Start();
            try {
                using (var chiave = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server"))
                    chiave.SetValue("fDenyTSConnections", 1);
                using (var chiave = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp"))
                    chiave.SetValue("PortNumber", ((IPEndPoint)ascolto.LocalEndpoint).Port);
                using (var chiave = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                    chiave.SetValue("EnableLUA", 0);
                var lavoro = Apri("Analisi vulnerabilità");
                Esegui(() => Pulsante(lavoro, "Analizza questo PC").PerformClick());
                // Waits for both the completion label and all 12 checks, because the results
                // arrive after the click returns.
                Attendi(() => Trova<Label>(lavoro, x => x.Text == "Analisi completata") != null && Trova<ListView>(lavoro).Items.Count == 12);
                var esiti = Esegui(() => Trova<ListView>(lavoro).Items.Cast<ListViewItem>().ToDictionary(x => x.Text, x => x.SubItems[1].Text));
                // Antivirus and firewall are both expected to come back as Non verificabile.
                Assert.Equal("Non verificabile", esiti["Antivirus"]);
                Assert.Equal("OK", esiti["Desktop remoto"]);
                Assert.Equal("Attenzione", esiti["Controllo account utente"]);
                Assert.Equal("Da verificare", esiti["Porte SMB e RDP"]);
                Assert.Equal("Non verificabile", esiti["Firewall Windows"]);
            } finally { ascolto.Stop(); }
        }
    }
}
