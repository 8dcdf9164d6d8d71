/*
 * Loads, saves and edits display preferences: font, size, three colours, sidebar icons and whether
 * custom colours apply. Leggi reads key=value lines from an ini file in the given data folder and
 * keeps defaults for anything missing or invalid. Salva writes the file back through a temporary
 * file. Pannello builds a settings page that edits a private copy and hands a further copy to the
 * caller's save callback.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
namespace PuliziaPC { internal sealed class Preferenze {public string Carattere="Segoe UI";public float Dimensione=9f;public Color Accento=BluWindows;public Color Sfondo=SfondoWindows;public Color Eliminazione=RossoWindows;public bool Icone=true;public const string Autore="C(2026) Dott. L. Verdi";public static readonly Color BluWindows=Color.FromArgb(0,95,184);private static readonly Color SfondoWindows=Color.FromArgb(243,246,250);private static readonly Color RossoWindows=Color.FromArgb(163,38,51);
/// <summary>
/// When custom colours are off, these return the built-in colours but keep the stored ones, so
/// re-enabling the option restores the user's choices.
/// </summary>
public bool UsaColoriPersonalizzati;public Color AccentoAttivo=>UsaColoriPersonalizzati?Accento:BluWindows;public Color SfondoAttivo=>UsaColoriPersonalizzati?Sfondo:SfondoWindows;public Color EliminazioneAttiva=>UsaColoriPersonalizzati?Eliminazione:RossoWindows;
static string Archivio(string dati)=>Path.Combine(dati,"impostazioni.ini");
/// <summary>
/// Each line is split at its first '=', so a value may itself contain '='; lines without '=' are
/// skipped. A missing or unreadable file yields defaults.
/// </summary>
public static Preferenze Leggi(string dati){var p=new Preferenze();try{if(!File.Exists(Archivio(dati)))return p;foreach(string riga in File.ReadAllLines(Archivio(dati))){int s=riga.IndexOf('=');if(s<0)continue;string ch=riga.Substring(0,s),v=riga.Substring(s+1);
// Keys are matched exactly with no trimming, and a repeated key overwrites the earlier one.
// Dimensione must lie within 8–14: "10.5" is kept, "20" leaves 9. Icone is false only for "0",
// while ColoriPersonalizzati is true only for "1".
if(ch=="Carattere"&&!string.IsNullOrWhiteSpace(v))p.Carattere=v;else if(ch=="Dimensione"&&float.TryParse(v,NumberStyles.Float,CultureInfo.InvariantCulture,out float d)&&d>=8&&d<=14)p.Dimensione=d;else if(ch=="Accento"&&int.TryParse(v,out int c))p.Accento=Opaco(c);else if(ch=="Sfondo"&&int.TryParse(v,out c))p.Sfondo=Opaco(c);else if(ch=="Eliminazione"&&int.TryParse(v,out c))p.Eliminazione=Opaco(c);else if(ch=="Icone")p.Icone=v!="0";else if(ch=="ColoriPersonalizzati")p.UsaColoriPersonalizzati=v=="1";}}catch(IOException){}catch(UnauthorizedAccessException){}return p;}
/// <summary>
/// Drops the alpha channel, so 0x80FF0000 becomes opaque red.
/// </summary>
static Color Opaco(int argb){Color c=Color.FromArgb(argb);return Color.FromArgb(c.R,c.G,c.B);}
/// <summary>
/// The raw colours are saved, not the active ones. ToArgb gives a signed int (opaque 0,95,184 is
/// -16752712), which Leggi parses back. The finally block removes the temporary file if the write,
/// replace or move failed.
/// </summary>
public void Salva(string dati){Directory.CreateDirectory(dati);string a=Archivio(dati),tmp=a+"."+Guid.NewGuid().ToString("N");try{File.WriteAllLines(tmp,new[]{"Carattere="+Carattere,"Dimensione="+Dimensione.ToString(CultureInfo.InvariantCulture),"Accento="+Accento.ToArgb(),"Sfondo="+Sfondo.ToArgb(),"Eliminazione="+Eliminazione.ToArgb(),"Icone="+(Icone?"1":"0"),"ColoriPersonalizzati="+(UsaColoriPersonalizzati?"1":"0")});if(File.Exists(a))File.Replace(tmp,a,null);else File.Move(tmp,a);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
/// <summary>
/// All fields are strings or value types, so the shallow clone is independent of the original.
/// </summary>
public Preferenze Copia()=>(Preferenze)MemberwiseClone();
/// <summary>
/// Compares the WCAG contrast of black and white against the background's relative luminance; ties
/// go to black. For 0,95,184 the luminance is about 0.116, giving 3.3 for black and 6.3 for white,
/// so white is chosen.
/// </summary>
public static Color TestoSu(Color sfondo){double l=Linearizza(sfondo.R)*.2126+Linearizza(sfondo.G)*.7152+Linearizza(sfondo.B)*.0722;double nero=(l+.05)/.05,bianco=1.05/(l+.05);return nero>=bianco?Color.Black:Color.White;}
/// <summary>
/// Standard sRGB-to-linear conversion, with a linear segment for small values.
/// </summary>
static double Linearizza(byte canale){double c=canale/255d;return c<=.04045?c/12.92:Math.Pow((c+.055)/1.055,2.4);}
public static Control Pannello(Form owner,Preferenze attuali,Action<Preferenze> salva){
Preferenze bozza=attuali.Copia();Panel pagina=new Panel{Dock=DockStyle.Fill};FlowLayoutPanel comandi=Finestra.CreaBarraAdattabile();FlowLayoutPanel riquadro=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(12)};Button font=new Button{AutoSize=true};Button accento=new Button{Text="Colore evidenza",AutoSize=true,MinimumSize=new Size(200,30),Padding=new Padding(8,3,8,3)};Button sfondo=new Button{Text="Colore sfondo",AutoSize=true,MinimumSize=new Size(200,30),Padding=new Padding(8,3,8,3)};Button eliminazione=new Button{Text="Colore pulsante di eliminazione",AutoSize=true,MinimumSize=new Size(200,30),Padding=new Padding(8,3,8,3)};CheckBox icone=new CheckBox{Text="Mostra icone nella barra laterale",AutoSize=true};CheckBox colori=new CheckBox{Text="Usa colori personalizzati",AutoSize=true};Label anteprima=new Label{Text="Anteprima · CheckWin",Width=300,Height=52,TextAlign=ContentAlignment.MiddleCenter,Margin=new Padding(3,10,3,12)};
// Because Checked is set to bozza's own value, the colori handler it may trigger changes nothing
// and its nested aggiorna call stops there.
Action aggiorna=()=>{font.Text="Carattere · "+bozza.Carattere+" "+bozza.Dimensione.ToString("0.#")+" pt";accento.UseVisualStyleBackColor=sfondo.UseVisualStyleBackColor=eliminazione.UseVisualStyleBackColor=false;accento.BackColor=bozza.Accento;accento.ForeColor=TestoSu(bozza.Accento);sfondo.BackColor=bozza.Sfondo;sfondo.ForeColor=TestoSu(bozza.Sfondo);eliminazione.BackColor=bozza.Eliminazione;eliminazione.ForeColor=TestoSu(bozza.Eliminazione);anteprima.BackColor=bozza.AccentoAttivo;anteprima.ForeColor=TestoSu(bozza.AccentoAttivo);colori.Checked=bozza.UsaColoriPersonalizzati;icone.Checked=bozza.Icone;};
// The 8–14 limits match those Leggi accepts.
font.Click+=(s,e)=>{using Font iniziale=new Font(bozza.Carattere,bozza.Dimensione);using var scelta=new FontDialog{Font=iniziale,MinSize=8,MaxSize=14,FontMustExist=true,ShowEffects=false};if(scelta.ShowDialog(owner)!=DialogResult.OK)return;bozza.Carattere=scelta.Font.FontFamily.Name;bozza.Dimensione=scelta.Font.SizeInPoints;aggiorna();};
accento.Click+=(s,e)=>ScegliColore(owner,bozza.Accento,x=>{bozza.Accento=x;bozza.UsaColoriPersonalizzati=true;aggiorna();});sfondo.Click+=(s,e)=>ScegliColore(owner,bozza.Sfondo,x=>{bozza.Sfondo=x;bozza.UsaColoriPersonalizzati=true;aggiorna();});eliminazione.Click+=(s,e)=>ScegliColore(owner,bozza.Eliminazione,x=>{bozza.Eliminazione=x;bozza.UsaColoriPersonalizzati=true;aggiorna();});
icone.CheckedChanged+=(s,e)=>bozza.Icone=icone.Checked;colori.CheckedChanged+=(s,e)=>{bozza.UsaColoriPersonalizzati=colori.Checked;aggiorna();};
// The handlers capture the variable bozza, so after a reset they all edit the new defaults;
// nothing is stored until Salva is clicked.
Button salvataggio=new Button{Text="Salva impostazioni",AutoSize=true};Button predefiniti=new Button{Text="Ripristina predefiniti",AutoSize=true};Button dono=new Button{Text="Dona con PayPal",AutoSize=true};dono.Click+=(s,e)=>Manutenzione.Apri(owner,"https://www.donazioni.example/dona/",string.Empty);salvataggio.Click+=(s,e)=>salva(bozza.Copia());predefiniti.Click+=(s,e)=>{bozza=new Preferenze();aggiorna();};
comandi.Controls.AddRange(new Control[]{salvataggio,predefiniti});riquadro.Controls.AddRange(new Control[]{font,colori,accento,sfondo,eliminazione,icone,anteprima,dono,new Label{Text=Autore,AutoSize=true}});pagina.Controls.AddRange(new Control[]{riquadro,comandi});aggiorna();return pagina;}
static void ScegliColore(Form owner,Color attuale,Action<Color> scelto){using var picker=new ColorDialog{Color=attuale,FullOpen=true};if(picker.ShowDialog(owner)==DialogResult.OK)scelto(picker.Color);}}}
