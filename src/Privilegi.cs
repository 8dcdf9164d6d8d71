/*
 * Checks once whether the process runs as administrator. Riavvia offers to relaunch the executable
 * elevated through the "runas" verb.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;
namespace PuliziaPC { internal static class Privilegi {static bool LeggiToken(){using WindowsIdentity id=WindowsIdentity.GetCurrent();return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);}
public static readonly bool Amministratore=LeggiToken();
/// <summary>
/// Returns true only when an elevated process started; this process is not closed here. 1223 is the
/// Win32 cancelled code, shown when the user refuses the elevation prompt.
/// </summary>
public static bool Riavvia(Form finestra){if(Amministratore)return false;if(MessageBox.Show(finestra,"Riavviare Pulizia per PC come amministratore? Salva prima eventuali modifiche alla whitelist.",finestra.Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return false;try{using Process p=Process.Start(new ProcessStartInfo(Application.ExecutablePath){UseShellExecute=true,Verb="runas"});return p!=null;}catch(System.ComponentModel.Win32Exception ex){if(ex.NativeErrorCode!=1223)MessageBox.Show(finestra,ex.Message,finestra.Text);return false;}}}}
