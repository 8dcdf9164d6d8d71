using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PuliziaPC.Tests {
    /// <summary>
    /// Runs the program's own Main on one UI thread for the whole run. Tests reach its windows
    /// through Esegui, and exceptions that reach the message loop are collected in Errori.
    /// </summary>
    internal static class Interfaccia {
        public static readonly List<Exception> Errori = new List<Exception>();
        public static readonly string Dati = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PuliziaPC");
        static readonly SynchronizationContext contesto;

        static Interfaccia() {
            // The UI thread touches only locals: a static field would wait for this constructor.
            var pronto = new ManualResetEventSlim();
            var errori = Errori;
            SynchronizationContext trovato = null;
            var thread = new Thread(() => {
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => errori.Add(e.Exception);
                EventHandler primo = null;
                primo = (s, e) => { Application.Idle -= primo; trovato = SynchronizationContext.Current; pronto.Set(); };
                Application.Idle += primo;
                typeof(Finestra).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!pronto.Wait(60000)) throw new TimeoutException("La finestra principale non si è aperta.");
            contesto = trovato;
        }

        public static Finestra Principale => Esegui(() => Application.OpenForms.OfType<Finestra>().First());

        public static T Esegui<T>(Func<T> azione) {
            T risultato = default(T); Exception errore = null;
            contesto.Send(_ => { try { risultato = azione(); } catch (Exception ex) { errore = ex; } }, null);
            if (errore != null) throw new InvalidOperationException(errore.Message, errore);
            return risultato;
        }

        public static void Esegui(Action azione) => Esegui(() => { azione(); return 0; });

        /// <summary>
        /// Starts an action that may open a modal window, without waiting for it.
        /// </summary>
        public static void Avvia(Action azione) => contesto.Post(_ => azione(), null);

        public static T Attendi<T>(Func<T> cerca, int secondi = 30) where T : class {
            for (DateTime fine = DateTime.Now.AddSeconds(secondi); DateTime.Now < fine; Thread.Sleep(50)) {
                T trovato = Esegui(cerca);
                if (trovato != null) return trovato;
            }
            throw new TimeoutException("Condizione non raggiunta entro " + secondi + " s.");
        }

        public static void Attendi(Func<bool> condizione) => Attendi(() => condizione() ? "" : null);

        public static T Campo<T>(object oggetto, string nome) =>
            (T)oggetto.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oggetto);

        public static IEnumerable<Control> Discendenti(Control radice) =>
            radice.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Discendenti(c)));

        public static T Trova<T>(Control radice, Func<T, bool> filtro = null) where T : Control =>
            Discendenti(radice).OfType<T>().FirstOrDefault(x => filtro == null || filtro(x));

        public static string[] Celle(ListViewItem riga) =>
            riga.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray();

        public static Button Pulsante(Control radice, string testo) => Trova<Button>(radice, x => x.Text == testo);

        /// <summary>
        /// Selects a navigation item of the main window, passing through -1 so that the same page
        /// opens again, and returns the work area.
        /// </summary>
        public static Panel Apri(string voce) => Esegui(() => {
            var finestra = Application.OpenForms.OfType<Finestra>().First();
            var navigazione = Campo<ListBox>(finestra, "navigazione");
            navigazione.SelectedIndex = -1;
            navigazione.SelectedIndex = navigazione.Items.IndexOf(voce);
            return Campo<Panel>(finestra, "lavoro");
        });

        /// <summary>
        /// Waits for a modal window with this title, gives its text to leggi and closes it.
        /// </summary>
        public static T Chiudi<T>(string titolo, Func<Form, T> leggi, DialogResult risposta = DialogResult.OK) {
            Form aperta = Attendi(() => Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Text == titolo && x.Modal));
            return Esegui(() => { T letto = leggi(aperta); aperta.DialogResult = risposta; return letto; });
        }

        /// <summary>
        /// Answers a MessageBox with this title and returns its text.
        /// </summary>
        public static string Rispondi(string titolo, DialogResult risposta = DialogResult.OK) =>
            Chiudi(titolo, x => Campo<string>(x, "msgbox_text"), risposta);
    }
}
