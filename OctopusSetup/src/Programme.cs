/*
 * Runs a Windows site installer either as a form or as a silent console run. Main first sets the
 * TLS protocols and parses the switches into one Reglages object. It then fills in a neighbouring
 * package if none was named. After that it either hands the settings to the Fenetre window, or in
 * silent mode reads any passwords from standard input and passes them to SansFenetre. SansFenetre
 * sends console output and an optional log file through one echo delegate, checks the
 * administrator password and returns the Installeur result as the exit code. Help and a closed
 * window end with 0, and any exception in silent mode ends with 1.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Octopus.Setup
{
    static class Programme
    {
        /// <summary>
        /// Shown in the banner printed by Aide.
        /// </summary>
        public const string Version = "4.3.2";

        /// <summary>
        /// Called with -1 to attach to the console of the parent process, so Console writes reach
        /// the terminal that launched the installer. Its return value is ignored at every call.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int idProcessus);
        /// <summary>
        /// Sets the protocols used by ServicePointManager connections for the whole process. It has
        /// no return value, and if both attempts throw NotSupportedException the runtime default
        /// stays in place.
        /// </summary>
        private static void ActiverTlsModerne()
        {
            //  Les binaires .NET 4.0 posés par le Marketplace héritent des réglages
            //  machine. Flags évite qu une correction TLS 1.3 CI avance supprime
            //  silencieusement le support TLS 1.2 de l installeur.
            try
            {
                // Tls13 is OR'd with Tls12 so a single assignment enables both. If the runtime
                // rejects the combination with NotSupportedException, the catch below retries
                // with Tls12 alone.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 |
                    SecurityProtocolType.Tls13;
            }
            catch (NotSupportedException)
            {
                // The second NotSupportedException is swallowed as well, so this method never
                // stops the installer.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
                catch (NotSupportedException) { }
            }
        }
        [STAThread]
        private static int Main(string[] args)
        {
            // Runs first, so the protocol setting is in place before any later connection made in
            // this process.
            ActiverTlsModerne();
            var reglages = new Reglages();
            // The stdin flags are only recorded here, and reading is deferred until all switches
            // are parsed. This means their position on the command line does not matter.
            bool lireMdpBase = false, lirePasswordsStdin = false;

            for (int index = 0; index < args.Length; index++)
            {
                // When a value switch is the last argument, suivant is null. The setting then
                // becomes null, and the index++ that follows ends the loop.
                string suivant = index + 1 < args.Length ? args[index + 1] : null;
                // Matching is case-insensitive, so /SILENT and /Silent both hit the /silent case.
                // Arguments that match no case fall through the switch and are ignored.
                switch (args[index].ToLowerInvariant())
                {
                    case "/s":
                    case "/silent":
                        reglages.Silencieux = true;
                        break;
                    case "/?":
                    case "/help":
                    case "--help":
                        // Returns at once, so switches after the help flag are never parsed and
                        // nothing is installed.
                        return Aide();
                    case "/clientid":
                        reglages.ClientId = suivant;
                        // Skips the value just consumed, so it is not parsed again as a switch on
                        // the next pass. Every switch that takes a value repeats this step.
                        index++;
                        break;
                    case "/siteid":
                        reglages.SiteId = suivant;
                        index++;
                        break;
                    case "/token":
                        reglages.Jeton = suivant;
                        index++;
                        break;
                    case "/appurl":
                        reglages.UrlApplication = suivant;
                        index++;
                        break;
                    case "/path":
                        reglages.Chemin = suivant;
                        index++;
                        break;
                    case "/channel":
                        reglages.Canal = suivant;
                        index++;
                        break;
                    case "/registry":
                        reglages.Registre = suivant;
                        index++;
                        break;
                    case "/controlplane":
                        reglages.ControlPlane = suivant;
                        index++;
                        break;
                    case "/noclientcheck":
                        reglages.VerifierClient = false;
                        break;
                    case "/nowebserver":
                        reglages.SansServeurWeb = true;
                        break;
                    case "/package":
                        reglages.PaquetLocal = suivant;
                        index++;
                        break;
                    case "/log":
                        reglages.Journal = suivant;
                        index++;
                        break;
                    case "/dbhost":
                        reglages.DbHote = suivant;
                        index++;
                        break;
                    case "/dbname":
                        reglages.DbBase = suivant;
                        index++;
                        break;
                    case "/dbuser":
                        reglages.DbUtilisateur = suivant;
                        index++;
                        break;
                    case "/dbpassword":
                        reglages.DbMotDePasse = suivant;
                        index++;
                        break;
                    //  A preferer : un mot de passe passe par /dbpassword reste lisible
                    //  dans la liste des processus et par le succès wmic de Windows.
                    case "/dbpassword-stdin":
                        // Only recorded here; the line is read after parsing and only in silent
                        // mode.
                        lireMdpBase = true;
                        break;
                    //  Déploiement pilote : les trois mots de passe, un par ligne,
                    //  dans l'ordre mot de passe de la base, du compte qui la crée,
                    //  puis de l'administrateur du site.
                    case "/passwords-stdin":
                        lirePasswordsStdin = true;
                        break;
                    case "/createdb":
                        reglages.CreerBase = true;
                        break;
                    case "/dbadminuser":
                        reglages.DbAdminUtilisateur = suivant;
                        index++;
                        break;
                    case "/dbadminpassword":
                        reglages.DbAdminMotDePasse = suivant;
                        index++;
                        break;
                    case "/org":
                        //  Sans organisation ni administrateur, le site s'installe mais
                        //  il refuse toute connexion : rien d'autre ne leur donne un droit.
                        reglages.Organisation = suivant;
                        index++;
                        break;
                    case "/adminemail":
                        reglages.AdminEmail = suivant;
                        index++;
                        break;
                    case "/adminfirst":
                        reglages.AdminPrenom = suivant;
                        index++;
                        break;
                    case "/adminlast":
                        reglages.AdminNom = suivant;
                        index++;
                        break;
                    case "/adminpassword":
                        reglages.AdminMotDePasse = suivant;
                        index++;
                        break;
                }
            }

            //  Un paquet posé à côté de l'installeur est utilisé sans drapeau à
            //  retenir : poser l'installeur et son `octopus-core-…zip`
            //  ensemble dans un dossier suffit à une machine sans réseau.
            if (string.IsNullOrEmpty(reglages.PaquetLocal))
            {
                // Only consulted when no /package value was given, so an explicit path always wins
                // over a neighbouring file.
                string paquet = TrouverPaquetVoisin();
                if (paquet != null) reglages.PaquetLocal = paquet;
            }

            // In window mode the stdin flags are never acted on, and the exit code is 0 whatever
            // happens inside the window.
            if (!reglages.Silencieux)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Fenetre(reglages));
                return 0;
            }

            if (lireMdpBase || lirePasswordsStdin)
            {
                // Reads after all switches, so a value from standard input overwrites any
                // /dbpassword, /dbadminpassword or /adminpassword given on the command line.
                AttachConsole(-1);
                using (var entree = new StreamReader(Console.OpenStandardInput(), new System.Text.UTF8Encoding(false)))
                {
                    //  Ordre imposé par la procédure : mot de passe de la base en
                    //  premier, administrateur en dernier. Un drapeau isolé ne consomme
                    //  que la première ligne.
                    reglages.DbMotDePasse = Ligne(entree);
                    // Example: with the lines a, b and c, the base password is a, the creating
                    // account gets b and the administrator gets c. If only two lines arrive, the
                    // administrator password becomes empty, and SansFenetre rejects it when an
                    // administrator email is set.
                    if (lirePasswordsStdin)
                    {
                        reglages.DbAdminMotDePasse = Ligne(entree);
                        reglages.AdminMotDePasse = Ligne(entree);
                    }
                }
            }
            // Silent mode's exit code comes entirely from SansFenetre.
            return SansFenetre(reglages);
        }

        /// <summary>
        /// Wraps the whole silent run so any exception becomes an ERREUR line and exit code 1
        /// rather than an unhandled crash.
        /// </summary>
        private static int SansFenetre(Reglages r)
        {
            AttachConsole(-1);
            StreamWriter journal = null;
            // The delegate captures the journal variable itself, so once the file is opened below,
            // every later message goes to both the console and the log.
            Action<string> echo = delegate (string l)
            {
                Console.WriteLine(l);
                if (journal != null) journal.WriteLine(l);
            };

            try
            {
                if (!string.IsNullOrEmpty(r.Journal))
                {
                    // The log file is overwritten, not appended to, so each run starts a fresh log.
                    // A log that cannot be opened ends the run below like any other error.
                    journal = new StreamWriter(r.Journal, false, System.Text.Encoding.UTF8);
                    // Each line is flushed as it is written, so the log holds everything echoed up
                    // to the point where a run stops.
                    journal.AutoFlush = true;
                }
                // Comme la fenetre : pas de compte administrateur sans mot de passe.
                if (!string.IsNullOrEmpty(r.AdminEmail) && string.IsNullOrEmpty(r.AdminMotDePasse))
                {
                    // Thrown after the log is opened, so this refusal is also written to the log
                    // file through the catch below.
                    throw new InvalidOperationException("L'administrateur a besoin d'un mot de passe : troisieme ligne de /passwords-stdin, ou /adminpassword.");
                }
                // The installer gets the settings, the echo delegate for messages and a delegate
                // that ignores its int argument. Its Executer result is returned unchanged as the
                // exit code.
                return new Installeur(r, echo, delegate (int n) { }).Executer();
            }
            catch (Exception ex)
            {
                // Only the exception message is reported; the stack trace is not written to the
                // console or the log.
                echo("ERREUR : " + ex.Message);
                return 1;
            }
            finally
            {
                // Runs after the return value is already chosen, closing the log on success and on
                // error alike.
                if (journal != null) journal.Dispose();
            }
        }

        /// <summary>
        /// Reads one line of standard input. End of input gives an empty string, never null.
        /// </summary>
        private static string Ligne(StreamReader entree)
        {
            string texte = entree.ReadLine() ?? string.Empty;
            // Removes any leading U+FEFF character left in the line, so a byte-order mark cannot
            // become part of a password.
            return texte.TrimStart('\uFEFF');
        }

        /// <summary>
        /// Searches the folder holding the running executable for octopus-core-*.zip.
        /// </summary>
        private static string TrouverPaquetVoisin()
        {
            try
            {
                string dossier = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string[] trouves = Directory.GetFiles(dossier, "octopus-core-*.zip");
                // Exactly one match is required. With none or several, null is returned and no
                // package is chosen, which avoids picking one of several at random.
                return trouves.Length == 1 ? trouves[0] : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Prints the usage text to the parent console and returns exit code 0.
        /// </summary>
        private static int Aide()
        {
            AttachConsole(-1);
            Console.WriteLine();
            Console.WriteLine("  OCTOPUS — installeur de site " + Version);
            Console.WriteLine();
            Console.WriteLine("  Sans argument, une fenetre s'ouvre.");
            Console.WriteLine();
            Console.WriteLine("  Deploiement pilote — trois mots de passe, trois lignes,");
            Console.WriteLine("  dans cet ordre : compte de la base, compte qui la cree,");
            Console.WriteLine("  administrateur du site.");
            Console.WriteLine();
            // The example pipes three strings, and each becomes one line on standard input, in the
            // order that /passwords-stdin reads them.
            Console.WriteLine("    @('mdpBase','mdpRoot','mdpAdmin') | OctopusSetup.exe /silent ^");
            Console.WriteLine("        /clientid OCT-CLI-0042 /siteid SITE-CASA-01 ^");
            Console.WriteLine("        /org \"Hotel Exemple\" /createdb /dbadminuser root ^");
            Console.WriteLine("        /adminemail admin@hotel-exemple.example /adminfirst Jean ^");
            Console.WriteLine("        /passwords-stdin");
            Console.WriteLine();
            Console.WriteLine("  /silent               sans fenetre");
            Console.WriteLine("  /clientid <id>        identifiant client");
            Console.WriteLine("  /siteid <id>          identifiant du site");
            Console.WriteLine("  /token <jeton>        jeton d'activation : rattache le site au tunnel");
            Console.WriteLine("                        d'OCTOPUS Central, ce qui le rend joignable de");
            Console.WriteLine("                        l'exterieur sans ouvrir de port. Facultatif.");
            Console.WriteLine("  /appurl <url>         adresse de l'application sur le site");
            Console.WriteLine("  /path <dossier>       dossier d'installation (defaut C:\\octopus\\site)");
            Console.WriteLine("  /channel <canal>      stable (defaut), pilot, LTS, development");
            Console.WriteLine("  /registry <url>       registre a interroger");
            Console.WriteLine("  /controlplane <url>   ou se verifie le client (defaut api.controlplane.example)");
            Console.WriteLine("  /noclientcheck        n'interroge pas le Control Plane — a n'employer");
            Console.WriteLine("                        que sur un site sans liaison");
            Console.WriteLine("  /nowebserver          ne pose ni vhost ni certificat. Sans eux la radio");
            Console.WriteLine("                        ne fonctionne sur aucun poste : a reserver aux");
            Console.WriteLine("                        machines ou le serveur web est deja configure");
            Console.WriteLine("  /package <zip>        installation hors ligne depuis un paquet local");
            Console.WriteLine("  /log <fichier>        journal d'installation");
            Console.WriteLine();
            Console.WriteLine("  /dbhost <hote>        defaut 127.0.0.1");
            Console.WriteLine("  /dbname <base>        defaut octopus");
            Console.WriteLine("  /dbuser <compte>      defaut octopus");
            Console.WriteLine("  /createdb             cree la base et le compte s'ils n'existent pas");
            Console.WriteLine("  /dbadminuser <compte> compte MySQL habilite a creer (defaut root)");
            Console.WriteLine();
            Console.WriteLine("  /org <nom>            nom de l'organisation du site");
            Console.WriteLine("  /adminemail <adresse> l'administrateur du site — sans lui, le site");
            Console.WriteLine("                        s'installe et reste ferme");
            Console.WriteLine("  /adminfirst <prenom>  prenom de l'administrateur");
            Console.WriteLine("  /adminlast <nom>      nom de l'administrateur");
            Console.WriteLine();
            Console.WriteLine("  /passwords-stdin      lit les trois mots de passe, un par ligne, en UTF-8");
            Console.WriteLine("  /dbpassword-stdin     lit le seul mot de passe de la base");
            // The two idem lines below carry the same warning: those passwords are visible in the
            // process list too.
            Console.WriteLine("  /dbpassword <mdp>     deconseille : visible dans la liste des processus");
            Console.WriteLine("  /dbadminpassword <m>  idem");
            Console.WriteLine("  /adminpassword <mdp>  idem");
            Console.WriteLine();
            return 0;
        }
    }
}
