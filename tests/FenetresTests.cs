/*
 * Drives the setup and uninstall windows in this process against the shared server fixture,
 * reading and setting their private controls by reflection. SurLaFenetre builds each window on its
 * own STA thread and runs the scenario there, so every control is touched on the thread that owns
 * it. Attendre pumps messages while polling, and RepondreAuxBoites answers modal boxes from a
 * WinForms timer on that same thread. Each test hands the window a Reglages whose registry and
 * control plane are the server URL and whose site lies in the test's temp folder. Dispose removes
 * that folder and the machine's OCTOPUS data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Octopus.Setup;
using Xunit;

namespace Octopus.Tests
{
    /// <summary>Les deux fenetres, ouvertes dans ce processus (sous Xvfb), face aux remplacants.</summary>
    [Collection("Serveur")]
    public class FenetresTests : IDisposable
    {
        /// <summary>
        /// Lets Champ, Quitter and Lire reach private instance fields and methods as well as the
        /// static Lire.
        /// </summary>
        private const BindingFlags Prive = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private readonly Serveur _serveur;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string _temp = Outils.DossierTemporaire();

        /// <summary>
        /// Injected from the "Serveur" collection fixture, so one server process serves every test
        /// in the collection.
        /// </summary>
        public FenetresTests(Serveur serveur) { _serveur = serveur; }

        /// <summary>
        /// Removing the OCTOPUS folder as well keeps the site.json of one test from being seen by
        /// the next.
        /// </summary>
        public void Dispose() { Outils.Nettoyer(_temp); }

        /// <summary>
        /// Reads a private field by its exact name; if no field has that name, GetField returns
        /// null and the call throws NullReferenceException.
        /// </summary>
        private static T Champ<T>(object o, string nom) { return (T)o.GetType().GetField(nom, Prive).GetValue(o); }

        /// <summary>Ouvre la fenetre sur un thread STA, y joue le scenario, puis la ferme ; deux minutes au plus.</summary>
        private static void SurLaFenetre(Func<Form> creer, Action<Form> scenario)
        {
            // Captured by the thread's delegate so a scenario failure is rethrown on the test
            // thread, wrapped, after Join.
            Exception echec = null;
            Thread t = new Thread(delegate()
            {
                // Stays null if creer throws, so finally disposes only a window that was actually
                // built.
                Form f = null;
                try
                {
                    f = creer();
                    f.Show();
                    // Processes the messages queued by showing the window before the scenario
                    // reads or sets any control.
                    Application.DoEvents();
                    scenario(f);
                }
                catch (Exception e) { echec = e; }
                finally { if (f != null) f.Dispose(); }
            });
            // Background, so a thread still stuck after the timeout does not keep the test process
            // alive.
            t.IsBackground = true;
            // WinForms windows and their modal boxes need a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            if (!t.Join(120000)) throw new TimeoutException("La fenetre n'a pas fini son scenario en deux minutes.");
            if (echec != null) throw new Exception("Scenario en echec", echec);
        }

        /// <summary>Fait tourner les messages de la fenetre jusqu'a la condition ; une minute au plus.</summary>
        private static void Attendre(Func<bool> condition)
        {
            // The condition is checked before each pump and 20 ms sleep, so one that is already
            // true returns at once.
            DateTime fin = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                if (DateTime.Now > fin) throw new TimeoutException("Condition jamais remplie.");
                // Pumping here is what lets the window do its pending work, including the ticks of
                // a RepondreAuxBoites timer.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Repond, depuis le test, aux boites modales que la fenetre ouvre : chaque boite vue est
        /// notee, puis repondre la ferme.
        /// </summary>
        private static List<Form> RepondreAuxBoites(Form principale, Action<Form> repondre)
        {
            // Filled later by the timer, so callers poll its Count through Attendre rather than
            // reading it right after the call.
            List<Form> vues = new List<Form>();
            // A WinForms timer ticks through the message loop of the thread that created it, so
            // the handler runs on the window thread, either while a modal box runs its own loop or
            // while Attendre pumps.
            System.Windows.Forms.Timer minuterie = new System.Windows.Forms.Timer();
            minuterie.Interval = 100;
            minuterie.Tick += delegate
            {
                // OpenForms is copied first because repondre may close a box, which would change
                // the collection during enumeration.
                foreach (Form boite in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // Skips the main window, hidden forms and boxes already seen, so each box is
                    // answered once even if it stays open across several ticks.
                    if (boite == principale || !boite.Visible || vues.Contains(boite)) continue;
                    vues.Add(boite);
                    repondre(boite);
                }
            };
            minuterie.Start();
            return vues;
        }

        /// <summary>
        /// Both endpoints point at the same server, and the site lies in this test's temp folder so
        /// Dispose removes it.
        /// </summary>
        private Reglages Reglages()
        {
            return new Reglages { Registre = _serveur.Url, ControlPlane = _serveur.Url, Chemin = Path.Combine(_temp, "site") };
        }

        private static void Quitter(Control champ)
        {
            // Calls the protected OnLeave directly, raising Leave as if focus had left the field,
            // without needing real focus.
            typeof(Control).GetMethod("OnLeave", Prive).Invoke(champ, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void LeClientDeclareRemplitLeFormulaire()
        {
            // First window: entering a declared client id and leaving the field fills
            // organisation, site id and channel, and the status says the install will be refused.
            SurLaFenetre(() => new Octopus.Setup.Fenetre(Reglages()), f =>
            {
                Label etat = Champ<Label>(f, "_etat");
                Champ<TextBox>(f, "_clientId").Text = "OCT-CLI-0042";
                Quitter(Champ<TextBox>(f, "_clientId"));
                // The filled fields are checked only once the status shows the verdict.
                Attendre(() => etat.Text.Contains("refusee"));

                Assert.Equal("Hotel Exemple", Champ<TextBox>(f, "_organisation").Text);
                Assert.Equal("SITE-CASA-01", Champ<TextBox>(f, "_siteId").Text);
                Assert.Equal("LTS", Champ<ComboBox>(f, "_canal").SelectedItem);
                Assert.Contains("suspended — l'installation sera refusee", etat.Text);
            });
            // Second window: an unknown id first yields "inconnu"; a known id then fills the site
            // id but keeps the organisation the user had already typed.
            SurLaFenetre(() => new Octopus.Setup.Fenetre(Reglages()), f =>
            {
                Label etat = Champ<Label>(f, "_etat");
                TextBox client = Champ<TextBox>(f, "_clientId");
                Champ<TextBox>(f, "_organisation").Text = "Mon Hotel";
                client.Text = "OCT-CLI-9999";
                Quitter(client);
                Attendre(() => etat.Text.Contains("inconnu"));
                client.Text = "OCT-CLI-0007";
                Quitter(client);
                Attendre(() => etat.Text.Contains("refusee"));

                Assert.Equal("Mon Hotel", Champ<TextBox>(f, "_organisation").Text);
                Assert.Equal("SITE-RABAT-02", Champ<TextBox>(f, "_siteId").Text);
            });
        }

        [Fact]
        public void LeFormulaireInstalleLeSite()
        {
            Reglages r = Reglages();
            r.VerifierClient = false; // comme /noclientcheck
            SurLaFenetre(() => new Octopus.Setup.Fenetre(r), f =>
            {
                Button installer = Champ<Button>(f, "_installer");
                TextBox journal = Champ<TextBox>(f, "_journal");
                Label etat = Champ<Label>(f, "_etat");
                // Every box is closed at once; the list records how many the window raised.
                List<Form> boites = RepondreAuxBoites(f, b => b.Close());
                // First click with nothing filled in: exactly one box titled "Renseignements
                // manquants" appears, and neither the journal nor the status is written.
                installer.PerformClick();
                Attendre(() => boites.Count == 1);
                Assert.Equal("Renseignements manquants", boites[0].Text);
                Assert.Equal("", journal.Text);
                Assert.Equal("", etat.Text);

                Champ<TextBox>(f, "_clientId").Text = "OCT-CLI-0042";
                Champ<TextBox>(f, "_dbMdp").Text = "base1";
                Champ<TextBox>(f, "_dbAdminMdp").Text = "racine12";
                // Both admin password boxes get the same value.
                Champ<TextBox>(f, "_adminMdp").Text = Champ<TextBox>(f, "_adminMdp2").Text = "admin-1234";
                installer.PerformClick();
                // Waits for the button to be enabled again, which marks the end of the install.
                Attendre(() => installer.Enabled);

                Assert.Equal("Site installe.", etat.Text);
                Assert.Single(boites);
                Assert.Contains("agent : install", journal.Text);
                // Passwords reach the journal only as a length: "base1" shows as 5 characters.
                Assert.Contains("  DbPassword = (5 caracteres)", journal.Text);
                Assert.Equal(100, Champ<ProgressBar>(f, "_barre").Value);
                // After the install every password box has been emptied.
                foreach (string mdp in new[] { "_dbMdp", "_dbAdminMdp", "_adminMdp", "_adminMdp2" })
                    Assert.Equal("", Champ<TextBox>(f, mdp).Text);
            });
            // A fresh window opened once the site exists labels the button "Mettre a jour".
            SurLaFenetre(() => new Octopus.Setup.Fenetre(Reglages()), f =>
                Assert.Equal("Mettre a jour", Champ<Button>(f, "_installer").Text));
        }

        private static Octopus.Uninstall.Etat Lire()
        {
            // Invokes the uninstaller's private static Lire with no arguments to get the Etat the
            // uninstall window is built from.
            return (Octopus.Uninstall.Etat)typeof(Octopus.Uninstall.Programme).GetMethod("Lire", Prive).Invoke(null, null);
        }

        [Fact]
        public void LeDesinstalleurRetireLeSiteEtSaBase()
        {
            // Lays out a minimal site plus the data folder with site.json and the agent script,
            // which is the state Lire reads.
            string site = Path.Combine(_temp, "site");
            Directory.CreateDirectory(Path.Combine(site, "public"));
            File.WriteAllText(Path.Combine(site, "artisan"), "");
            File.WriteAllText(Path.Combine(site, "public", "index.php"), "");
            // The database name is quoted here, yet the summary shows it without quotes as
            // "octo_casa".
            File.WriteAllText(Path.Combine(site, ".env"), "APP_NAME=OCTOPUS\nDB_DATABASE=\"octo_casa\"\n");
            Directory.CreateDirectory(Path.Combine(Outils.Octopus, "bin"));
            // site.json supplies the site path, core version and client id that the summary label
            // shows.
            File.WriteAllText(Path.Combine(Outils.Octopus, "site.json"), "{\"path\": \"" + site + "\", \"core\": \"4.3.2\", \"client_id\": \"OCT-CLI-0042\"}");
            // The agent script goes into OCTOPUS/bin, the folder named in the error of the test
            // without an agent.
            File.Copy(Path.Combine(Outils.Registre, "octopus-agent.ps1"), Path.Combine(Outils.Octopus, "bin", "octopus-agent.ps1"));

            SurLaFenetre(() => new Octopus.Uninstall.Fenetre(Lire()), f =>
            {
                string resume = Champ<Label>(f, "_resume").Text;
                Assert.Contains("Site trouve : " + site, resume);
                Assert.Contains("OCTOPUS 4.3.2", resume);
                Assert.Contains("OCT-CLI-0042", resume);
                Assert.Contains("Base        : octo_casa", resume);
                // Since a database name was found, the database checkbox is enabled.
                Assert.True(Champ<CheckBox>(f, "_base").Enabled);

                Champ<CheckBox>(f, "_fichiers").Checked = true;
                Champ<CheckBox>(f, "_base").Checked = true;
                Champ<TextBox>(f, "_dbMdp").Text = "secret";
                // The confirmation box is told apart by its text box: the test types the database
                // name there and clicks "Supprimer"; any other box is closed.
                List<Form> boites = RepondreAuxBoites(f, b =>
                {
                    TextBox nom = b.Controls.OfType<TextBox>().FirstOrDefault();
                    if (nom == null) { b.Close(); return; }
                    nom.Text = "octo_casa";
                    b.Controls.OfType<Button>().Single(x => x.Text == "Supprimer").PerformClick();
                });
                Champ<Button>(f, "_retirer").PerformClick();
                TextBox journal = Champ<TextBox>(f, "_journal");
                // The removal runs while Attendre pumps; the test waits for the final "site
                // retire." line.
                Attendre(() => journal.Text.Contains("site retire."));

                // Journal lines end in CRLF, and the closing message follows a blank line.
                Assert.EndsWith("site retire.\r\n\r\nOCTOPUS a ete retire de cette machine.\r\n", journal.Text);
                Assert.Contains("  WithFiles = True", journal.Text);
                Assert.Contains("  WithDatabase = True", journal.Text);
                // The database admin user is root, and the typed "secret" appears only as its
                // 6-character length.
                Assert.Contains("  DbAdminUser = root", journal.Text);
                Assert.Contains("  DbAdminPassword = (6 caracteres)", journal.Text);
                // After a successful removal the button stays disabled, while after the failure in
                // the next test it is enabled again.
                Assert.False(Champ<Button>(f, "_retirer").Enabled);
                Assert.Equal("Confirmer la suppression de la base", boites[0].Text);
            });
            // Checked once the window thread has ended: the site folder and site.json are both
            // gone.
            Assert.False(Directory.Exists(site));
            Assert.False(File.Exists(Path.Combine(Outils.Octopus, "site.json")));
        }

        [Fact]
        public void SansAgentLeDesinstalleurSArreteEnCode1()
        {
            SurLaFenetre(() => new Octopus.Uninstall.Fenetre(Lire()), f =>
            {
                // Nothing is laid out, so Lire finds no site and the database checkbox is
                // disabled.
                Assert.Contains("Aucun site OCTOPUS", Champ<Label>(f, "_resume").Text);
                Assert.False(Champ<CheckBox>(f, "_base").Enabled);
                // Boxes are accepted with OK rather than closed, so a confirmation lets the
                // removal go ahead.
                RepondreAuxBoites(f, b => b.DialogResult = DialogResult.OK);
                Champ<Button>(f, "_retirer").PerformClick();
                TextBox journal = Champ<TextBox>(f, "_journal");
                // The missing agent makes the run stop with code 1, and the button is enabled
                // again for another try.
                Attendre(() => journal.Text.Contains("(code 1)"));

                Assert.Contains("L'agent est introuvable. Il devrait etre dans " + Path.Combine(Outils.Octopus, "bin"), journal.Text);
                Assert.True(Champ<Button>(f, "_retirer").Enabled);
            });
        }
    }
}
