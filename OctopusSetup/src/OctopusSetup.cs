/*
 * Deploys a site on Windows. Reglages carries every setting, and Installeur.Executer drives one
 * run in a fixed order. It creates a unique temporary work folder and checks the client against
 * the Control Plane unless the install is offline or the check is turned off. It then either takes
 * a local package with the agent script beside it, or reads the channel manifest from the registry
 * and downloads both, comparing SHA-256 digests wherever an expected one exists. LancerAgent
 * places two embedded helper programs, builds a PowerShell script that passes the settings to the
 * agent, and feeds secrets as hex lines on standard input. The agent's exit code becomes
 * Executer's result, while _dire and _avancement carry text and percentages back to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Octopus.Setup
{
    /// <summary>
    /// Mutable settings for one run, read by Installeur at several points; VerifierLeClient can
    /// overwrite Canal, so any code reading Canal later sees the client's declared channel.
    /// </summary>
    internal sealed class Reglages
    {
        /// <summary>
        /// When set, LancerAgent adds DbAdminUser and DbAdminPassword to the agent arguments;
        /// otherwise the admin database password is still written to stdin but never handed to the
        /// agent.
        /// </summary>
        public bool   CreerBase;
        public bool   SansServeurWeb;
        public bool   Silencieux;

        public string Registre = "https://registry.vendor.example";
        public string ControlPlane = "https://api.vendor.example";
        public bool   VerifierClient = true;
        /// <summary>
        /// Forms the manifest address &lt;Registre&gt;/channels/&lt;Canal&gt;.json, so "stable"
        /// reads channels/stable.json.
        /// </summary>
        public string Canal = "stable";

        public string Chemin = @"C:\octopus\site";
        public string ClientId = "";
        public string SiteId = "";
        public string UrlApplication = "";
        /// <summary>
        /// Always written to stdin as a hex line, but it reaches the agent, together with
        /// ControlPlane, only when non-empty.
        /// </summary>
        public string Jeton = "";

        public string DbHote = "127.0.0.1";
        public string DbBase = "octopus";
        public string DbUtilisateur = "root";
        public string DbMotDePasse = "";
        public string DbAdminUtilisateur = "root";
        public string DbAdminMotDePasse = "";

        /// <summary>
        /// Passed as OrgName only when both this and AdminEmail are non-empty.
        /// </summary>
        public string Organisation = "";
        public string AdminPrenom = "Admin";
        public string AdminNom = "Octopus";
        /// <summary>
        /// An empty value drops all four site-admin arguments, including the admin password.
        /// </summary>
        public string AdminEmail = "admin@vendor.example";
        public string AdminMotDePasse = "";

        // Paquet local : installation hors ligne.
        public string PaquetLocal = "";
        public string Journal = "";
    }

    // Enchaîne les étapes du déploiement : récupère l'agent et le paquet, vérifie leurs empreintes, puis lance l'agent.
    internal sealed class Installeur
    {
        /// <summary>
        /// Shared with the caller and changed in place by VerifierLeClient.
        /// </summary>
        private readonly Reglages _r;
        /// <summary>
        /// Receives every log line, including each line of the agent's own output and error
        /// streams.
        /// </summary>
        private readonly Action<string> _dire;
        /// <summary>
        /// Receives whole-number percentages from each download in turn, then a final 100 from
        /// Executer.
        /// </summary>
        private readonly Action<int>    _avancement;

        public Installeur(Reglages r, Action<string> dire, Action<int> avancement)
        {
            _r = r;
            _dire = dire;
            _avancement = avancement;
        }

        public int Executer()
        {
            // Set before the first web request, so every HTTP call in this run uses these
            // protocols.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;

            // Eight hex characters from a new GUID give each run its own folder, for example
            // "octopus-setup-" plus eight characters, so files from an earlier run are not reused.
            string travail = Path.Combine(Path.GetTempPath(),
                "octopus-setup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(travail);
            _dire("Dossier de travail : " + travail);
            _dire("");

            // Must run before the manifest address is built below, because it can replace _r.Canal
            // with the client's declared channel.
            VerifierLeClient();

            // Both branches end with the agent script at this exact path: the offline branch
            // copies it here, and the online branch downloads it into the same folder under the
            // same name.
            string agent = Path.Combine(travail, "octopus-agent.ps1");
            string paquet;

            if (!string.IsNullOrEmpty(_r.PaquetLocal))
            {
                _dire("Installation hors ligne.");
                // A relative PaquetLocal is resolved against the current directory, so
                // GetDirectoryName below locates the agent next to the package.
                paquet = Path.GetFullPath(_r.PaquetLocal);
                if (!File.Exists(paquet))
                {
                    throw new FileNotFoundException("Paquet introuvable : " + paquet);
                }
                VerifierSiEmpreinteFournie(paquet);

                string agentLocal = Path.Combine(Path.GetDirectoryName(paquet), "octopus-agent.ps1");
                if (!File.Exists(agentLocal))
                {
                    throw new FileNotFoundException(
                        "« octopus-agent.ps1 » doit accompagner le paquet hors ligne : " + agentLocal);
                }
                VerifierSiEmpreinteFournie(agentLocal);
                // Overwrite is allowed, although the work folder is new on each run.
                File.Copy(agentLocal, agent, true);
                _dire("");
            }
            else
            {
                string source = _r.Registre.TrimEnd('/');
                string pointeur = source + "/channels/" + _r.Canal + ".json";

                _dire("Canal " + _r.Canal);
                _dire("Lecture du manifeste : " + pointeur);

                var manifeste   = LireManifeste(pointeur);
                string version  = Convert.ToString(manifeste["core"], System.Globalization.CultureInfo.InvariantCulture);
                // When the manifest has no "package", the name is derived from the version: core
                // "2.4.1" gives "octopus-core-2.4.1.zip".
                string nomServeur = manifeste.ContainsKey("package")
                    ? Convert.ToString(manifeste["package"], System.Globalization.CultureInfo.InvariantCulture)
                    : "octopus-core-" + version + ".zip";
                // A null here makes RecupererEtVerifier fetch the package's .sha256 sidecar from
                // the registry instead.
                string empreinte = manifeste.ContainsKey("sha256")
                    ? Convert.ToString(manifeste["sha256"], System.Globalization.CultureInfo.InvariantCulture)
                    : null;

                _dire("Version " + version);

                _dire("");
                // The agent has no expected digest in the manifest, so its sidecar is always
                // downloaded; its path is not kept because it matches the agent variable.
                RecupererEtVerifier("octopus-agent.ps1", travail, null);

                paquet = RecupererEtVerifier(nomServeur, travail, empreinte);
                _dire("");
            }
            // Download progress can stop short of 100, for example when ContentLength is unknown,
            // so completion is reported explicitly.
            _avancement(100);

            _dire("Passage a l'agent de deploiement.");
            _dire(new string('-', 62));
            _dire("");

            // The agent's exit code passes through unchanged; Executer has no other return path,
            // and failures surface as exceptions.
            return LancerAgent(agent, paquet);
        }

        /// <summary>
        /// Autorise l'installation quand le client est déclaré et actif dans CYRAVO.
        /// Un identifiant inconnu, un client inactif ou un Control Plane injoignable arrêtent
        /// l'installation, sauf hors ligne ou si la vérification est désactivée.
        /// </summary>
        private void VerifierLeClient()
        {
            if (!string.IsNullOrEmpty(_r.PaquetLocal))
            {
                _dire("Installation hors ligne : le client n'est pas verifie aupres du Control Plane.");
                _dire("");
                return;
            }

            if (!_r.VerifierClient)
            {
                _dire("Verification du client desactivee, sur demande explicite.");
                _dire("");
                return;
            }

            // A missing identifier is refused before any network call, but only when the check is
            // active and the install is online.
            if (string.IsNullOrEmpty(_r.ClientId))
            {
                throw new InvalidOperationException(
                    "Aucun identifiant client. Declarez le client sur " +
                    _r.ControlPlane.TrimEnd('/') + "/admin, puis reportez son identifiant ici.");
            }

            // The identifier is URL-escaped, so characters like "/" or spaces cannot change the
            // request path.
            string url = _r.ControlPlane.TrimEnd('/') + "/v1/clients/" + Uri.EscapeDataString(_r.ClientId);
            _dire("Verification du client " + _r.ClientId);

            string donnees;
            try
            {
                using (WebClient http = NouveauClient())
                {
                    donnees = http.DownloadString(url);
                }
            }
            catch (WebException exc)
            {
                var reponse = exc.Response as HttpWebResponse;
                // Only a 404 means "not declared"; every other WebException, including other HTTP
                // statuses and timeouts, is reported as an unreachable Control Plane.
                if (reponse != null && reponse.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new InvalidOperationException(
                        "Le client « " + _r.ClientId + " » n'est pas declare dans CYRAVO." +
                        Environment.NewLine + "  Declarez-le sur " +
                        _r.ControlPlane.TrimEnd('/') + "/admin, puis relancez.");
                }
                throw new InvalidOperationException(
                    "Le Control Plane est injoignable (" + exc.Message + ")." + Environment.NewLine +
                    "  Verifiez la liaison, ou installez hors ligne avec un paquet local.");
            }

            var enregistrement = (System.Collections.Generic.Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(donnees);
            // A record without "status" yields an empty string and is refused below, because only
            // the exact, case-sensitive value "active" passes.
            string statut = enregistrement.ContainsKey("status")
                ? Convert.ToString(enregistrement["status"], System.Globalization.CultureInfo.InvariantCulture) : "";
            if (statut != "active")
            {
                throw new InvalidOperationException(
                    "Le client « " + _r.ClientId + " » est " + statut + " : l'installation est refusee.");
            }

            string nom = enregistrement.ContainsKey("name")
                ? Convert.ToString(enregistrement["name"], System.Globalization.CultureInfo.InvariantCulture)
                : _r.ClientId;
            _dire("  autorise  " + nom);

            // Le canal déclaré pour le client prime sur celui proposé par défaut.
            if (enregistrement.ContainsKey("channel"))
            {
                string canalDeclare = Convert.ToString(enregistrement["channel"], System.Globalization.CultureInfo.InvariantCulture);
                // An empty declared channel or one equal to the current channel leaves Canal
                // unchanged.
                if (!string.IsNullOrEmpty(canalDeclare) && canalDeclare != _r.Canal)
                {
                    _dire("  canal     " + canalDeclare + " (declare pour ce client, remplace « " + _r.Canal + " »)");
                    _r.Canal = canalDeclare;
                }
            }
            _dire("");
        }

        /// <summary>
        /// Lit le manifeste d'un canal.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, object> LireManifeste(string url)
        {
            using (WebClient http = NouveauClient())
            {
                string donnees;
                try
                {
                    donnees = http.DownloadString(url);
                }
                catch (WebException exc)
                {
                    var reponse = exc.Response as HttpWebResponse;
                    if (reponse != null && reponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new InvalidOperationException(
                            "Le canal « " + _r.Canal + " » n'est pas publie sur ce registre." + Environment.NewLine +
                            "  Publiez-le, ou changez le canal de ce client dans le Control Plane.");
                    }
                    // Errors other than 404 propagate as the original WebException.
                    throw;
                }

                var manifeste = (System.Collections.Generic.Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(donnees);
                // The presence of "core" is the only manifest field Executer relies on
                // unconditionally; "package" and "sha256" both have fallbacks.
                if (manifeste == null || !manifeste.ContainsKey("core"))
                {
                    throw new InvalidDataException("Le manifeste du canal ne declare pas de version : " + url);
                }
                return manifeste;
            }
        }

        private string RecupererEtVerifier(string nom, string travail, string empreinteAttendue)
        {
            string fichier = Path.Combine(travail, nom);
            string source = _r.Registre.TrimEnd('/');

            _dire("Telechargement de " + nom);
            Telecharger(source + "/" + nom, fichier);

            // The sidecar lives next to the download, for example "octopus-agent.ps1.sha256" in
            // the work folder.
            string empreinte = fichier + ".sha256";
            if (string.IsNullOrEmpty(empreinteAttendue))
            {
                Telecharger(source + "/" + nom + ".sha256", empreinte);
                // Only the first whitespace-separated field is used, so "abc…  octopus-agent.ps1"
                // yields the digest alone.
                empreinteAttendue = PremierChamp(File.ReadAllText(empreinte));
            }
            else
            {
                // The manifest digest is written in the same "<hash>  <name>" layout as a
                // downloaded sidecar, so the work folder holds a sidecar in both cases.
                File.WriteAllText(empreinte,
                    empreinteAttendue.ToLowerInvariant() + "  " + nom + Environment.NewLine, new ASCIIEncoding());
            }

            string obtenue = Empreinte(fichier);
            // The comparison ignores case, so an uppercase digest in the manifest or a sidecar
            // still matches the lowercase one Empreinte returns.
            if (!string.Equals(obtenue, empreinteAttendue, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(nom + " est arrive altere." + Environment.NewLine +
                    "  attendu : " + empreinteAttendue + Environment.NewLine +
                    "  obtenu  : " + obtenue);
            }

            // Shows the first 16 of the 64 hex characters.
            _dire("  verifie  " + obtenue.Substring(0, 16) + "…");
            return fichier;
        }

        private void VerifierSiEmpreinteFournie(string fichier)
        {
            string sidecar = fichier + ".sha256";
            if (!File.Exists(sidecar))
            {
                _dire("  " + Path.GetFileName(fichier) + " : aucune empreinte fournie, non verifie.");
                return;
            }

            string attendue = PremierChamp(File.ReadAllText(sidecar));
            string obtenue = Empreinte(fichier);
            if (!string.Equals(obtenue, attendue, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(Path.GetFileName(fichier) + " est altere.");
            }
            _dire("  verifie  " + Path.GetFileName(fichier));
        }

        /// <summary>
        /// Streams the response to disk in 80 KB chunks and reports percentages as it goes; it
        /// throws on HTTP errors or after a 30-second timeout and uses no retry.
        /// </summary>
        private void Telecharger(string url, string destination)
        {
            var requete = (HttpWebRequest)WebRequest.Create(url);
            requete.UserAgent = "OctopusSetup/" + Programme.Version;
            requete.Timeout = 30000;

            using (var reponse = (HttpWebResponse)requete.GetResponse())
            using (Stream source = reponse.GetResponseStream())
            using (FileStream sortie = File.Create(destination))
            {
                // ContentLength is -1 when the server does not send it; then no percentage is
                // reported for this file.
                long total = reponse.ContentLength;
                long fait = 0;
                int dernierPourcent = -1;
                byte[] tampon = new byte[81920];
                int lu;
                while ((lu = source.Read(tampon, 0, tampon.Length)) > 0)
                {
                    sortie.Write(tampon, 0, lu);
                    fait += lu;
                    if (total > 0)
                    {
                        // Multiplying before dividing keeps integer precision: 81,920 of 200,000
                        // bytes gives 8,192,000 / 200,000 = 40. A callback fires only when the
                        // value changes, so small chunks do not repeat the same percentage.
                        int pourcent = (int)((fait * 100) / total);
                        if (pourcent != dernierPourcent)
                        {
                            dernierPourcent = pourcent;
                            _avancement(pourcent);
                        }
                    }
                }
            }
        }

        private static string Empreinte(string fichier)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream flux = File.OpenRead(fichier))
            {
                // BitConverter gives "AB-CD-…"; removing dashes and lowering case produces the
                // 64-character form compared above.
                return BitConverter.ToString(sha.ComputeHash(flux)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private static string PremierChamp(string contenu)
        {
            // Leading blank lines or spaces are trimmed first; a file holding only whitespace is
            // rejected rather than compared as empty.
            string[] champs = contenu.Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (champs.Length == 0)
            {
                throw new InvalidDataException("Fichier d'empreinte vide.");
            }
            return champs[0];
        }

        /// <summary>
        /// Client HTTP du déploiement.
        /// </summary>
        internal static WebClient NouveauClient()
        {
            var client = new WebClient();
            // The same User-Agent is set on the HttpWebRequest in Telecharger, so every request in
            // a run identifies the same way.
            client.Headers["User-Agent"] = "OctopusSetup/" + Programme.Version;
            client.Encoding = Encoding.UTF8;
            return client;
        }

        /// <summary>
        /// Version installée, d'après OCTOPUS\site.json dans les données communes. Null si le site
        /// n'est pas installé : il faut l'indicateur, puis artisan et public/index.php
        /// dans le chemin qu'il déclare.
        /// </summary>
        internal static string VersionInstallee()
        {
            // Any failure, including unreadable or malformed JSON, counts as "not installed"
            // instead of stopping the setup.
            try
            {
                string commun = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string indicateur = Path.Combine(commun, "OCTOPUS", "site.json");
                if (!File.Exists(indicateur))
                {
                    return null;
                }

                var etat = (System.Collections.Generic.Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                    File.ReadAllText(indicateur));
                if (etat == null || !etat.ContainsKey("core"))
                {
                    return null;
                }

                string chemin = etat.ContainsKey("path") ? Convert.ToString(etat["path"], System.Globalization.CultureInfo.InvariantCulture) : null;
                if (string.IsNullOrEmpty(chemin))
                {
                    return null;
                }

                // The indicator alone is not enough: the path it declares must still contain both
                // files, or the result is null and LancerAgent runs "install".
                bool structure = File.Exists(Path.Combine(chemin, "artisan")) &&
                                 File.Exists(Path.Combine(chemin, "public", "index.php"));
                if (!structure)
                {
                    return null;
                }

                return Convert.ToString(etat["core"], System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies an embedded resource into CommonApplicationData\OCTOPUS\bin, overwriting any
        /// earlier copy; every failure is logged and swallowed so the deployment continues.
        /// </summary>
        private void DeposerLeDesinstalleur()
        {
            try
            {
                string dossier = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OCTOPUS", "bin");
                Directory.CreateDirectory(dossier);

                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("octopus-uninstall.exe"))
                {
                    if (source == null)
                    {
                        return; // installeur compilé sans le désinstalleur
                    }
                    using (FileStream sortie = File.Create(Path.Combine(dossier, "OctopusUninstall.exe")))
                    {
                        source.CopyTo(sortie);
                    }
                }
                _dire("[ OK ] Desinstalleur depose dans " + dossier);
            }
            catch (Exception e)
            {
                _dire("[ !! ] Desinstalleur non depose : " + e.Message);
            }
        }

        /// <summary>
        /// Same pattern as the uninstaller, except that a missing resource is logged as a warning
        /// instead of passing silently.
        /// </summary>
        private void DeposerLeServicesManager()
        {
            try
            {
                string dossier = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OCTOPUS", "bin");
                Directory.CreateDirectory(dossier);

                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("octopus-services.exe"))
                {
                    if (source == null)
                    {
                        _dire("[ !! ] Services Manager absent de cet installeur.");
                        return;
                    }
                    using (FileStream sortie = File.Create(Path.Combine(dossier, "OctopusServices.exe")))
                    {
                        source.CopyTo(sortie);
                    }
                }
                _dire("[ OK ] Services Manager depose dans " + dossier);
            }
            catch (Exception e)
            {
                _dire("[ !! ] Services Manager non depose : " + e.Message);
            }
        }

        // Les mots de passe et le jeton sont sérialisés en hexadécimal ASCII sur l'entrée standard,
        // jamais en argument ni en clair : la ligne de commande est visible de tous les processus.
        private int LancerAgent(string agent, string paquet)
        {
            // Both helpers are placed before the agent starts, and their failures never change the
            // exit code.
            DeposerLeDesinstalleur();

            DeposerLeServicesManager();

            var ps = new StringBuilder();
            // Stop makes any PowerShell error end the script instead of continuing with missing
            // values.
            ps.Append("$ErrorActionPreference='Stop';");
            ps.Append("[Console]::OutputEncoding=[Text.Encoding]::UTF8;");

            // Removes every non-hex character, including a trailing carriage return, decodes each
            // pair into a byte, reads the bytes as UTF-8 and returns a read-only SecureString; an
            // empty line gives an empty SecureString.
            ps.Append("function OctopusEnProtege($x){if($x -eq $null){$x=''};$x=$x -replace '[^0-9a-fA-F]','';");
            ps.Append("$b=New-Object byte[] ($x.Length/2);");
            ps.Append("for($i=0;$i -lt $b.Length;$i++){$b[$i]=[Convert]::ToByte($x.Substring($i*2,2),16)};");
            ps.Append("$s=New-Object Security.SecureString;");
            ps.Append("foreach($c in [Text.Encoding]::UTF8.GetString($b).ToCharArray()){$s.AppendChar($c)};");
            ps.Append("$s.MakeReadOnly();$s};");

            // Same decoding, but returns plain text, because the token is passed as an ordinary
            // string.
            ps.Append("function OctopusEnClair($x){");
            ps.Append("if($x -eq $null){return ''};");
            ps.Append("$x=$x -replace '[^0-9a-fA-F]','';");
            ps.Append("if($x.Length -eq 0){return ''};");
            ps.Append("$b=New-Object byte[] ($x.Length/2);");
            ps.Append("for($i=0;$i -lt $b.Length;$i++){$b[$i]=[Convert]::ToByte($x.Substring($i*2,2),16)};");
            ps.Append("[Text.Encoding]::UTF8.GetString($b)};");

            // The four ReadLine calls must stay in the same order as the four WriteLine calls in
            // the process block, or the values would land in the wrong arguments.
            ps.Append("$mBase=OctopusEnProtege([Console]::In.ReadLine());");
            ps.Append("$mAdminBase=OctopusEnProtege([Console]::In.ReadLine());");
            ps.Append("$mAdminSite=OctopusEnProtege([Console]::In.ReadLine());");
            ps.Append("$jeton=OctopusEnClair([Console]::In.ReadLine());");

            // Builds a hashtable that "@a" later splats, so each key becomes a named parameter of
            // the agent.
            ps.Append("$a=@{");
            ps.Append("Package=").Append(Litteral(paquet)).Append(';');
            ps.Append("Path=").Append(Litteral(_r.Chemin)).Append(';');
            ps.Append("DbHost=").Append(Litteral(_r.DbHote)).Append(';');
            ps.Append("DbName=").Append(Litteral(_r.DbBase)).Append(';');
            // No trailing semicolon here, because each optional entry below adds its own leading
            // one.
            ps.Append("DbUser=").Append(Litteral(_r.DbUtilisateur));
            if (!string.IsNullOrEmpty(_r.ClientId))      ps.Append(";ClientId=").Append(Litteral(_r.ClientId));
            if (!string.IsNullOrEmpty(_r.SiteId))        ps.Append(";SiteId=").Append(Litteral(_r.SiteId));
            if (!string.IsNullOrEmpty(_r.UrlApplication)) ps.Append(";AppUrl=").Append(Litteral(_r.UrlApplication));
            // Passing $true sets the agent's switch parameter.
            if (_r.SansServeurWeb)                       ps.Append(";NoWebServer=$true");
            ps.Append("};");
            if (!string.IsNullOrEmpty(_r.Jeton))
            {
                ps.Append("$a['Token']=$jeton;");
                ps.Append("$a['ControlPlane']=").Append(Litteral(_r.ControlPlane.TrimEnd('/'))).Append(';');
            }
            // DbPassword is always passed, as an empty SecureString when no password was given.
            ps.Append("$a['DbPassword']=$mBase;");
            if (_r.CreerBase)
            {
                ps.Append("$a['DbAdminUser']=").Append(Litteral(_r.DbAdminUtilisateur)).Append(';');
                ps.Append("$a['DbAdminPassword']=$mAdminBase;");
            }
            if (!string.IsNullOrEmpty(_r.AdminEmail))
            {
                ps.Append("$a['AdminEmail']=").Append(Litteral(_r.AdminEmail)).Append(';');
                ps.Append("$a['AdminFirstName']=").Append(Litteral(_r.AdminPrenom)).Append(';');
                ps.Append("$a['AdminLastName']=").Append(Litteral(_r.AdminNom)).Append(';');
                ps.Append("$a['AdminPassword']=$mAdminSite;");
                if (!string.IsNullOrEmpty(_r.Organisation))
                {
                    ps.Append("$a['OrgName']=").Append(Litteral(_r.Organisation)).Append(';');
                }
            }
            // Checked at launch time, so a site found by VersionInstallee runs "update" and
            // anything else runs "install".
            string commande = (VersionInstallee() != null) ? "update" : "install";
            // The call operator runs the quoted script path, then "exit $LASTEXITCODE" forwards
            // the agent's code as PowerShell's own.
            ps.Append("& ").Append(Litteral(agent)).Append(' ').Append(commande).Append(" @a;");
            ps.Append("exit $LASTEXITCODE");

            // -EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode is
            // used to encode the script.
            var pi = new ProcessStartInfo("powershell.exe");
            // Script encodé : un guillemet dans une valeur saisie ne peut pas couper la ligne de commande.
            pi.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " +
                Convert.ToBase64String(Encoding.Unicode.GetBytes(ps.ToString()));
            pi.UseShellExecute = false;
            pi.CreateNoWindow = true;
            pi.RedirectStandardInput = true;
            pi.RedirectStandardOutput = true;
            pi.RedirectStandardError = true;
            pi.StandardOutputEncoding = Encoding.UTF8;
            pi.StandardErrorEncoding = Encoding.UTF8;

            using (var processus = new Process())
            {
                processus.StartInfo = pi;
                // A null Data marks the end of the stream and is skipped.
                processus.OutputDataReceived += (s, e) => { if (e.Data != null) _dire(e.Data); };
                processus.ErrorDataReceived  += (s, e) => { if (e.Data != null) _dire(e.Data); };
                processus.Start();
                // Output is read asynchronously before stdin is written, so the child cannot stall
                // on a full output pipe while the parent is still writing.
                processus.BeginOutputReadLine();
                processus.BeginErrorReadLine();

                // Quatre lignes d'hexadécimal ASCII : base, base admin, site admin, jeton
                using (var flux = new StreamWriter(processus.StandardInput.BaseStream, new ASCIIEncoding()))
                {
                    // Hex keeps every character, including non-ASCII ones, within the ASCII
                    // stream.
                    flux.WriteLine(Hexadecimal(_r.DbMotDePasse));
                    flux.WriteLine(Hexadecimal(_r.DbAdminMotDePasse));
                    flux.WriteLine(Hexadecimal(_r.AdminMotDePasse));
                    flux.WriteLine(Hexadecimal(_r.Jeton));
                    flux.Flush();
                }

                // Blocks until PowerShell exits; there is no timeout.
                processus.WaitForExit();
                return processus.ExitCode;
            }
        }

        private static string Hexadecimal(string valeur)
        {
            // Null becomes an empty line; "é" becomes UTF-8 bytes C3 A9 and the text "C3A9", which
            // the script decodes back.
            byte[] octets = Encoding.UTF8.GetBytes(valeur ?? string.Empty);
            return BitConverter.ToString(octets).Replace("-", string.Empty);
        }

        private static string Litteral(string valeur)
        {
            // PowerShell ferme aussi une chaîne entre apostrophes sur les apostrophes typographiques.
            return "'" + (valeur ?? string.Empty).Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B") + "'";
        }
    }
}
