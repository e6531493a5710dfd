/*
 * Runs the built setup program as a separate mono process in silent mode against the shared server
 * and checks its exit code and merged output. EnLigne prepends the switches every online run
 * needs, and PaquetHorsLigne copies the package and agent with their .sha256 files for the offline
 * cases. Each test keeps its site in its own temp folder, and Dispose removes it and the machine's
 * OCTOPUS data folder so an install does not carry over to the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Octopus.Tests
{
    /// <summary>
    /// Ties the "Serveur" collection to one Serveur fixture shared by this class and FenetresTests,
    /// so registre.sh is started once for both.
    /// </summary>
    [CollectionDefinition("Serveur")]
    public class CollectionServeur : ICollectionFixture<Serveur> { }

    /// <summary>OctopusSetup.exe /silent, lance comme un processus, face aux remplacants.</summary>
    [Collection("Serveur")]
    public class LigneDeCommandeTests : IDisposable
    {
        /// <summary>L'administrateur du site n'a pas de mot de passe par defaut : chaque installation en donne un.</summary>
        private const string MotDePasseAdmin = "admin-1234";
        private readonly Serveur _serveur;
        /// <summary>
        /// A new instance is built for each test, so each test has its own folder.
        /// </summary>
        private readonly string _temp = Outils.DossierTemporaire();

        public LigneDeCommandeTests(Serveur serveur) { _serveur = serveur; }

        /// <summary>
        /// Removing the OCTOPUS data folder too makes each test start with no installed site.
        /// </summary>
        public void Dispose() { Outils.Nettoyer(_temp); }

        private Sortie EnLigne(string stdin, params string[] arguments)
        {
            // Passes /silent, the server URL as both /registry and /controlplane, and the admin
            // password, then the test's own arguments.
            string[] tous = new[] { "/silent", "/registry", _serveur.Url, "/controlplane", _serveur.Url, "/adminpassword", MotDePasseAdmin }.Concat(arguments).ToArray();
            // stdin, when given, is sent as UTF-8 bytes; null sends nothing and closes the input
            // at once.
            return Outils.Installeur(stdin == null ? null : Encoding.UTF8.GetBytes(stdin), tous);
        }

        /// <summary>
        /// Only a path inside the temp folder; the folder itself is not created here.
        /// </summary>
        private string Site { get { return Path.Combine(_temp, "site"); } }

        [Fact]
        public void InstallationSilencieuseEnLigne()
        {
            string journal = Path.Combine(_temp, "installation.log");
            Sortie s = EnLigne(null, "/noclientcheck", "/path", Site, "/clientid", "OCT-CLI-0042", "/createdb",
                "/token", "ABCDE-FGHJK", "/org", "Hotel d'Exemple", "/log", journal);

            // The output is the assertion message, so a failure shows what the installer printed.
            Assert.True(s.Code == 0, s.Texte);
            // The /log file holds the same text the process printed, compared with surrounding
            // whitespace trimmed.
            Assert.Equal(s.Texte.Trim(), File.ReadAllText(journal).Trim());
            Assert.Contains("agent : install", s.Texte);
            // The output lists each value handed to the agent on its own line, indented by two
            // spaces.
            Assert.Contains("  Token = ABCDE-FGHJK", s.Texte);
            Assert.Contains("  ControlPlane = " + _serveur.Url, s.Texte);
            Assert.Contains("  DbAdminUser = root", s.Texte);
            Assert.Contains("  OrgName = Hotel d'Exemple", s.Texte);
            Assert.True(File.Exists(Path.Combine(Site, "public", "index.php")));
            // The install copies the uninstaller byte for byte into OCTOPUS/bin.
            Assert.Equal(File.ReadAllBytes(Outils.DesinstalleurExe), File.ReadAllBytes(Path.Combine(Outils.Octopus, "bin", "OctopusUninstall.exe")));
        }

        [Fact]
        public void UnSiteInstalleEstMisAJour()
        {
            // The first run creates the site, so the second run on the same path becomes an
            // update.
            Assert.Equal(0, EnLigne(null, "/noclientcheck", "/path", Site).Code);

            Sortie s = EnLigne(null, "/noclientcheck", "/path", Site);

            Assert.True(s.Code == 0, s.Texte);
            Assert.Contains("agent : update", s.Texte);
            // An update gives the agent none of the install-only values: token, control plane or
            // database admin user.
            Assert.DoesNotContain("Token =", s.Texte);
            Assert.DoesNotContain("ControlPlane =", s.Texte);
            Assert.DoesNotContain("DbAdminUser =", s.Texte);
        }

        [Theory]
        [InlineData(null, "Aucun identifiant client")]
        [InlineData("OCT-CLI-9999", "n'est pas declare")]
        [InlineData("OCT-CLI-0042", "l'installation est refusee")]
        public void LeClientNonAutoriseArreteLInstallation(string client, string message)
        {
            // Without /noclientcheck the client is checked against the server: a missing id, an
            // unknown id and a declared but refused id each end with code 1 before the agent runs.
            Sortie s = client == null ? EnLigne(null, "/path", Site) : EnLigne(null, "/path", Site, "/clientid", client);

            Assert.Equal(1, s.Code);
            Assert.Contains(message, s.Texte);
            Assert.DoesNotContain("agent :", s.Texte);
        }

        [Theory]
        [InlineData("pilot", "n'est pas publie")]
        [InlineData("development", "octopus-core-4.3.2.zip est arrive altere")]
        public void UnCanalAbsentOuAltereArreteLInstallation(string canal, string message)
        {
            // "pilot" is a channel the server does not publish; "development" serves a package
            // that fails its hash check after download.
            Sortie s = EnLigne(null, "/noclientcheck", "/channel", canal, "/path", Site);

            Assert.Equal(1, s.Code);
            Assert.Contains(message, s.Texte);
            Assert.DoesNotContain("agent :", s.Texte);
        }

        /// <summary>Pose dans un dossier le paquet et, si demande, l'agent, avec leurs empreintes.</summary>
        private string PaquetHorsLigne(string dossier, bool avecAgent)
        {
            Directory.CreateDirectory(dossier);
            // Each file is copied with its .sha256 beside it; the returned package path is what
            // /package receives.
            foreach (string f in avecAgent ? new[] { "octopus-core-4.3.2.zip", "octopus-agent.ps1" } : new[] { "octopus-core-4.3.2.zip" })
            {
                File.Copy(Path.Combine(Outils.Registre, f), Path.Combine(dossier, f));
                File.Copy(Path.Combine(Outils.Registre, f + ".sha256"), Path.Combine(dossier, f + ".sha256"));
            }
            return Path.Combine(dossier, "octopus-core-4.3.2.zip");
        }

        [Fact]
        public void InstallationHorsLigne()
        {
            string paquet = PaquetHorsLigne(Path.Combine(_temp, "paquet"), true);

            // Without /registry or /controlplane the install runs offline, skips the client check
            // and hands the agent the package path.
            Sortie s = Outils.Installeur(null, "/silent", "/package", paquet, "/path", Site, "/adminpassword", MotDePasseAdmin);

            Assert.True(s.Code == 0, s.Texte);
            Assert.Contains("le client n'est pas verifie", s.Texte);
            Assert.Contains("agent : install", s.Texte);
            Assert.Contains("  Package = " + paquet, s.Texte);
        }

        [Fact]
        public void HorsLigneUnPaquetAltereOuSansAgentEstRefuse()
        {
            string altere = PaquetHorsLigne(Path.Combine(_temp, "altere"), true);
            // Replaces the recorded hash with one that does not match the package, so the check
            // fails.
            File.WriteAllText(altere + ".sha256", new string('0', 64) + "  octopus-core-4.3.2.zip\n");
            // This folder holds the package without the agent script, which the offline install
            // refuses.
            string seul = PaquetHorsLigne(Path.Combine(_temp, "seul"), false);

            Sortie a = Outils.Installeur(null, "/silent", "/package", altere, "/path", Site, "/adminpassword", MotDePasseAdmin);
            Sortie b = Outils.Installeur(null, "/silent", "/package", seul, "/path", Site, "/adminpassword", MotDePasseAdmin);

            Assert.Equal(1, a.Code);
            Assert.Contains("octopus-core-4.3.2.zip est altere", a.Texte);
            Assert.Equal(1, b.Code);
            Assert.Contains("« octopus-agent.ps1 » doit accompagner le paquet", b.Texte);
            Assert.DoesNotContain("agent :", a.Texte + b.Texte);
        }

        [Fact]
        public void LePaquetPoseACoteDeLInstalleurEstPrisSansPackage()
        {
            string dossier = Path.Combine(_temp, "cle-usb");
            PaquetHorsLigne(dossier, true);
            // Copies the whole setup build output next to the package, so the program finds the
            // package beside its own executable with no /package switch.
            foreach (string f in Directory.GetFiles(Path.GetDirectoryName(Outils.SetupExe)))
                File.Copy(f, Path.Combine(dossier, Path.GetFileName(f)));

            Sortie s = Outils.Lancer(Path.Combine(dossier, "OctopusSetup.exe"), null, "/silent", "/path", Site, "/adminpassword", MotDePasseAdmin);

            Assert.True(s.Code == 0, s.Texte);
            Assert.Contains("Installation hors ligne.", s.Texte);
            Assert.Contains("  Package = " + Path.Combine(dossier, "octopus-core-4.3.2.zip"), s.Texte);
        }

        [Fact]
        public void LesMotsDePasseArriventParLEntreeStandard()
        {
            // The three lines give the database, database admin and site admin passwords in that
            // order; the leading BOM is not counted and "admé" is four characters, giving lengths
            // 5, 8 and 4.
            Sortie trois = EnLigne("\uFEFFbase1\nracine12\nadmé\n", "/noclientcheck", "/path", Site, "/createdb", "/passwords-stdin");
            // /dbpassword-stdin reads a single line, the database password.
            Sortie un = EnLigne("base1\n", "/noclientcheck", "/path", Site, "/dbpassword-stdin");
            // Built without EnLigne and therefore without /adminpassword, so the run stops with
            // code 1 before the agent.
            Sortie sans = Outils.Installeur(Encoding.UTF8.GetBytes("base1\n"), "/silent", "/registry", _serveur.Url, "/noclientcheck", "/path", Site, "/dbpassword-stdin");

            Assert.True(trois.Code == 0, trois.Texte);
            Assert.Contains("  DbPassword = (5 caracteres)", trois.Texte);
            Assert.Contains("  DbAdminPassword = (8 caracteres)", trois.Texte);
            Assert.Contains("  AdminPassword = (4 caracteres)", trois.Texte);
            Assert.True(un.Code == 0, un.Texte);
            Assert.Contains("  DbPassword = (5 caracteres)", un.Texte);
            Assert.Equal(1, sans.Code);
            Assert.Contains("ERREUR : L'administrateur a besoin d'un mot de passe", sans.Texte);
            Assert.DoesNotContain("agent :", sans.Texte);
        }
    }
}
