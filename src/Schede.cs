/*
 * Tab control: a button bar over a white content panel. Aggiungi turns each page into a Linguetta
 * button that holds the page in Tag. Seleziona shows one page, hides the rest and marks its button
 * active. The active button draws an accent underline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
namespace PuliziaPC { internal sealed class Schede:Panel {readonly Color accento;readonly FlowLayoutPanel barra=Finestra.CreaBarraAdattabile();readonly Panel contenuto=new Panel{Dock=DockStyle.Fill,BackColor=Color.White};readonly List<Linguetta> pulsanti=new List<Linguetta>();
/// <summary>
/// The height check skips the bottom border line when the bar has no height.
/// </summary>
public Schede(Color accento){this.accento=accento;Dock=DockStyle.Fill;barra.Padding=new Padding(8,3,8,5);barra.BackColor=Color.FromArgb(246,248,251);barra.Paint+=(s,e)=>{int y=barra.ClientSize.Height-1;if(y>=0)using(var p=new Pen(Color.FromArgb(211,221,233)))e.Graphics.DrawLine(p,0,y,barra.ClientSize.Width,y);};
Controls.Add(contenuto);Controls.Add(barra);}
public void Aggiungi(params Panel[] pagine){foreach(Panel pagina in pagine){pagina.Dock=DockStyle.Fill;pagina.BackColor=Color.White;pagina.Visible=false;Linguetta pulsante=new Linguetta(accento){Text=pagina.Text,Tag=pagina,BackColor=barra.BackColor};pulsante.Click+=(s,e)=>Seleziona(pulsante);pulsanti.Add(pulsante);contenuto.Controls.Add(pagina);barra.Controls.Add(pulsante);}
// Every call reselects the first tab, even when pages are added later.
if(pulsanti.Count>0)Seleziona(pulsanti[0]);}
/// <summary>
/// Invalidate is needed because OnPaint draws the underline from Attiva, which a plain field change
/// does not repaint.
/// </summary>
void Seleziona(Linguetta attivo){Panel pagina=(Panel)attivo.Tag;foreach(Control c in contenuto.Controls)if(c!=pagina)c.Hide();pagina.Show();foreach(Linguetta p in pulsanti){bool ok=p==attivo;p.Attiva=ok;p.ForeColor=ok?Color.FromArgb(21,33,48):Color.FromArgb(69,84,105);p.AccessibleDescription=ok?"Scheda attiva":"Apri scheda";p.Invalidate();}}
sealed class Linguetta:Button{readonly Color accento;public bool Attiva;public Linguetta(Color accento){this.accento=accento;AutoSize=true;AutoSizeMode=AutoSizeMode.GrowAndShrink;MinimumSize=new Size(0,38);Padding=new Padding(12,4,12,7);Margin=new Padding(2,1,2,1);FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;FlatAppearance.MouseOverBackColor=Finestra.SfumaAccento(accento);UseVisualStyleBackColor=false;Cursor=Cursors.Hand;}
/// <summary>
/// The underline thickens with DPI: 3 px at 96, 6 px at 192, and never below 3, inset 10 px per
/// side.
/// </summary>
protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(!Attiva)return;int spessore=Math.Max(3,(int)Math.Round(e.Graphics.DpiY/32f));using var pennello=new SolidBrush(accento);e.Graphics.FillRectangle(pennello,10,Height-spessore,Width-20,spessore);}}}}
