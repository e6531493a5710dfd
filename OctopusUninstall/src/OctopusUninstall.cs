/*
 * Shows a small Windows Forms window that reports what an OCTOPUS installation left on the machine
 * and then removes it by running the agent's PowerShell script with the "remove" command. At
 * startup, Programme.Lire reads the recorded site path from site.json and the database name from
 * the site's .env into an Etat, without changing anything; Main then passes that Etat to Fenetre.
 * Fenetre lets the user choose whether the site files and the database are also deleted, asks for
 * confirmation, and builds an encoded PowerShell command. The MySQL password reaches that command
 * through standard input as hexadecimal, and the script's output streams into the log box.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Octopus.Uninstall
{
    /// <summary>
    /// Désinstallation autonome d'OCTOPUS.
    ///
    /// On réutilise le désinstallateur de l'agent, « remove », qui retire le vhost, les tâches
    /// planifiées, les règles de pare-feu, le tunnel et, si on le demande, les fichiers du site et
    /// la base.
    /// </summary>
    internal sealed class Etat
    {
        /// <summary>
        /// Site folder taken from site.json's "path" key, or the fixed default folder when that key
        /// is missing or empty; it is never null after Lire.
        /// </summary>
        public string Chemin;
        public string Version;
        public string ClientId;
        /// <summary>
        /// Database name read from DB_DATABASE in the site's .env, or null when absent or empty;
        /// null disables the database checkbox and keeps the credential fields locked.
        /// </summary>
        public string Base;
        /// <summary>
        /// True only when both "artisan" and "public\index.php" exist under Chemin.
        /// </summary>
        public bool Present;
    }

    /// <summary>
    /// Main window: builds its controls once in the constructor, then drives the whole removal from
    /// the Desinstaller button's click handler.
    /// </summary>
    internal sealed class Fenetre : Form
    {
        #region Présentation

        private static readonly Color Fond = ColorTranslator.FromHtml("#0b0f14");
        private static readonly Color Surface = ColorTranslator.FromHtml("#121a23");
        private static readonly Color Texte = ColorTranslator.FromHtml("#e6edf3");
        private static readonly Color Attenue = ColorTranslator.FromHtml("#8fa0b3");
        private static readonly Color Exemple = ColorTranslator.FromHtml("#4a5a6b");
        private static readonly Color Accent = ColorTranslator.FromHtml("#03CAF9");
        private static readonly Color Alerte = ColorTranslator.FromHtml("#ff6b6b");

        private const int Marge = 24;
        private const int Largeur = 620;

        #endregion

        private readonly Etat _etat;
        private CheckBox _fichiers, _base;
        private TextBox _dbUser, _dbMdp;
        private TextBox _journal;
        private Button _retirer;
        private Label _resume;

        public Fenetre(Etat etat)
        {
            _etat = etat;
            Construire();
        }

        #region Fenêtre

        private void Construire()
        {
            Text = "OCTOPUS — Desinstallation";
            // Width is 620 + 2×24 + 24 = 692 pixels, leaving room beside the 620-pixel content
            // column; the height of 700 can shrink to 460 because AutoScroll is on.
            ClientSize = new Size(Largeur + Marge * 2 + 24, 700);
            MinimumSize = new Size(Largeur + Marge * 2 + 40, 460);
            BackColor = Fond; ForeColor = Texte;
            Font = new Font("Segoe UI", 9);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScroll = true;

            try
            {
                // A missing or unreadable icon resource only leaves the default icon; the empty
                // catch keeps it from stopping startup.
                Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("octopus.ico");
                if (s != null) Icon = new Icon(s);
            }
            catch { }

            // y is the running top coordinate: each block is placed at y and then y moves down by
            // the block's height plus a gap.
            int y = 18;
            Label titre = new Label();
            titre.Text = "OCTOPUS";
            titre.Font = new Font("Segoe UI", 16, FontStyle.Bold);
            titre.SetBounds(Marge, y, 260, 30);
            Controls.Add(titre);
            Label sous = new Label();
            sous.Text = "D E S I N S T A L L A T I O N";
            sous.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); sous.ForeColor = Accent;
            sous.SetBounds(Marge + 2, y + 28, 300, 15);
            Controls.Add(sous);
            y += 60;

            _resume = new Label();
            _resume.Text = Trouve();
            _resume.ForeColor = Attenue;
            _resume.SetBounds(Marge, y, Largeur, 78);
            Controls.Add(_resume);
            y += 86;

            Label alerte = new Label();
            alerte.Text = "CE QUI SERA RETIRE";
            alerte.Font = new Font("Segoe UI", 8, FontStyle.Bold); alerte.ForeColor = Accent;
            alerte.SetBounds(Marge, y, Largeur, 18);
            Controls.Add(alerte);
            y += 24;
            Label f1 = new Label();
            f1.Text = "Toujours : le vhost du serveur web, les taches planifiees, les regles de\r\npare-feu, le tunnel vers OCTOPUS Central, et l'entree dans la liste des\r\nprogrammes installes.";
            f1.ForeColor = Attenue;
            f1.SetBounds(Marge, y, Largeur, 52);
            Controls.Add(f1);
            y += 60;

            // The current path and database name are added to the labels so the user sees exactly
            // what each box would delete.
            _fichiers = Case("Effacer aussi les fichiers du site" + (_etat.Chemin == null ? "" : "  (" + _etat.Chemin + ")"), ref y);
            _base = Case("Supprimer aussi la base de donnees" + (_etat.Base == null ? "" : "  (" + _etat.Base + ")"), ref y);
            // When no database name was found, this box cannot be checked, so Lancer never sends
            // WithDatabase.
            _base.Enabled = _etat.Base != null;
            _base.CheckedChanged += delegate { BasculerBase(); };

            Label f2 = new Label();
            f2.Text = "Ces deux-la ne se retablissent pas. Une base supprimee emporte les mains courantes,\r\nles rondes et les incidents du site.";
            f2.ForeColor = Exemple;
            f2.SetBounds(Marge + 20, y, Largeur - 20, 34);
            Controls.Add(f2);
            y += 42;

            Label lu = new Label(); lu.Text = "Compte MySQL habilite a supprimer"; lu.ForeColor = Attenue;
            lu.SetBounds(Marge + 20, y, 260, 17); Controls.Add(lu);
            _dbUser = new TextBox(); Habiller(_dbUser); _dbUser.Text = "root";
            _dbUser.SetBounds(Marge + 20, y + 19, 260, 25); Controls.Add(_dbUser);
            Label lm = new Label(); lm.Text = "Son mot de passe"; lm.ForeColor = Attenue;
            lm.SetBounds(Marge + 20 + 280, y, 260, 17); Controls.Add(lm);
            _dbMdp = new TextBox(); Habiller(_dbMdp); _dbMdp.UseSystemPasswordChar = true;
            _dbMdp.SetBounds(Marge + 20 + 280, y + 19, 260, 25); Controls.Add(_dbMdp);
            y += 56;

            _retirer = new Button();
            _retirer.Text = "Desinstaller";
            _retirer.FlatStyle = FlatStyle.Flat; _retirer.FlatAppearance.BorderSize = 0;
            _retirer.BackColor = Alerte; _retirer.ForeColor = Color.White;
            _retirer.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);
            _retirer.SetBounds(Marge, y, 160, 33);
            _retirer.Click += delegate { Demarrer(); };
            Controls.Add(_retirer);
            y += 44;

            _journal = new TextBox();
            _journal.Multiline = true; _journal.ReadOnly = true;
            _journal.ScrollBars = ScrollBars.Vertical;
            _journal.BackColor = ColorTranslator.FromHtml("#080c11"); _journal.ForeColor = Attenue;
            _journal.BorderStyle = BorderStyle.FixedSingle;
            _journal.Font = new Font("Consolas", 8.25f);
            _journal.SetBounds(Marge, y, Largeur, 190);
            _journal.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(_journal);

            // Called once here so the credential fields start disabled, because both checkboxes
            // begin unchecked.
            BasculerBase();
        }

        /// <summary>
        /// Builds the summary text: a warning when no site was detected, otherwise one line for the
        /// path plus one line for each of version, client and database that was read.
        /// </summary>
        private string Trouve()
        {
            if (!_etat.Present)
                return "Aucun site OCTOPUS n'a ete trouve sur cette machine.\r\n\r\nIl reste peut-etre de la configuration posee par une installation precedente :\r\nvhost, taches, regles de pare-feu. La desinstallation les retirera quand meme.";
            StringBuilder s = new StringBuilder();
            s.AppendLine("Site trouve : " + _etat.Chemin);
            if (_etat.Version != null) s.AppendLine("Version     : OCTOPUS " + _etat.Version);
            if (_etat.ClientId != null) s.AppendLine("Client      : " + _etat.ClientId);
            if (_etat.Base != null) s.AppendLine("Base        : " + _etat.Base);
            return s.ToString();
        }

        /// <summary>
        /// Adds an unchecked checkbox one row tall at y and moves y down 26 pixels for the next
        /// control.
        /// </summary>
        private CheckBox Case(string etiquette, ref int y)
        {
            CheckBox c = new CheckBox();
            c.Text = etiquette;
            c.ForeColor = Texte; c.FlatStyle = FlatStyle.Flat;
            c.Checked = false;
            c.SetBounds(Marge, y, Largeur, 22);
            Controls.Add(c);
            y += 26;
            return c;
        }

        /// <summary>
        /// The MySQL credential fields are usable only while the database box is both checked and
        /// enabled, the same condition Lancer and Confirme use.
        /// </summary>
        private void BasculerBase()
        {
            bool ouvert = _base.Checked && _base.Enabled;
            _dbUser.Enabled = ouvert;
            _dbMdp.Enabled = ouvert;
        }

        private static void Habiller(TextBox t)
        {
            t.BackColor = Surface; t.ForeColor = Texte; t.BorderStyle = BorderStyle.FixedSingle;
        }

        #endregion

        #region Exécution

        /// <summary>
        /// Can be called from the process output threads: in that case the line is posted to the UI
        /// thread, where it is appended to the log box in arrival order.
        /// </summary>
        private void Dire(string ligne)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string>(Dire), ligne); return; }
            _journal.AppendText(ligne + "\r\n");
        }

        /// <summary>
        /// Returns true only if the user confirms. Without database deletion this is a plain
        /// OK/Cancel box whose text depends on the files checkbox; with it, a second dialog
        /// requires the database name to be typed.
        /// </summary>
        private bool Confirme()
        {
            if (!_base.Checked || !_base.Enabled)
                return MessageBox.Show(this, "Retirer OCTOPUS de cette machine ?\r\n\r\n" + (_fichiers.Checked ? "Les fichiers du site seront effaces. La base sera conservee." : "Les fichiers du site et sa base seront conserves."),
                    "OCTOPUS", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;

            // Effacer une base de données est la seule chose qu'on ne rattrape pas ; on le redit.
            Form d = new Form();
            d.Text = "Confirmer la suppression de la base";
            d.ClientSize = new Size(460, 190);
            d.BackColor = Fond; d.ForeColor = Texte; d.Font = new Font("Segoe UI", 9);
            d.FormBorderStyle = FormBorderStyle.FixedDialog; d.StartPosition = FormStartPosition.CenterParent;
            d.MinimizeBox = false; d.MaximizeBox = false;
            Label l = new Label();
            // _etat.Base cannot be null here, because the database box is enabled only when a name
            // was found.
            l.Text = "La base « " + _etat.Base + " » sera supprimee, avec les mains courantes, les rondes et les incidents qu'elle contient.\r\n\r\nEcrivez son nom pour confirmer :";
            l.ForeColor = Attenue; l.SetBounds(18, 16, 424, 74); d.Controls.Add(l);
            TextBox saisie = new TextBox(); Habiller(saisie);
            saisie.SetBounds(18, 96, 424, 25); d.Controls.Add(saisie);
            Button ok = new Button();
            ok.Text = "Supprimer";
            ok.FlatStyle = FlatStyle.Flat; ok.FlatAppearance.BorderSize = 0;
            ok.BackColor = Alerte; ok.ForeColor = Color.White;
            ok.Enabled = false;
            ok.SetBounds(282, 136, 160, 32); ok.DialogResult = DialogResult.OK;
            d.Controls.Add(ok);
            Button annuler = new Button();
            annuler.Text = "Annuler";
            annuler.FlatStyle = FlatStyle.Flat; annuler.ForeColor = Attenue;
            annuler.SetBounds(18, 136, 120, 32); annuler.DialogResult = DialogResult.Cancel;
            d.Controls.Add(annuler);
            // Supprimer becomes clickable only when the trimmed input exactly matches the database
            // name, case-sensitive; typing "Octopus" for a base named "octopus" keeps it disabled.
            saisie.TextChanged += delegate { ok.Enabled = saisie.Text.Trim() == _etat.Base; };
            d.AcceptButton = ok; d.CancelButton = annuler;
            // Disposing the dialog after ShowDialog releases its controls; only an OK result
            // confirms.
            using (d) return d.ShowDialog(this) == DialogResult.OK;
        }

        /// <summary>
        /// Click handler: checks that an admin account is given when the database will be deleted,
        /// asks for confirmation, then runs the agent synchronously on the UI thread.
        /// </summary>
        private void Demarrer()
        {
            if (_base.Checked && _base.Enabled && _dbUser.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Pour supprimer la base, il faut un compte MySQL habilite a le faire — « root », le plus souvent.",
                    "OCTOPUS", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!Confirme()) return;

            _retirer.Enabled = false;
            // Clearing here means the log shows only the current attempt.
            _journal.Clear();
            int code = Lancer();
            // After a success the button stays disabled so the removal cannot run twice; after a
            // failure it is enabled again so the user can retry.
            if (code == 0)
            {
                Dire(""); Dire("OCTOPUS a ete retire de cette machine.");
                MessageBox.Show(this, "OCTOPUS a ete retire de cette machine.", "OCTOPUS", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                Dire(""); Dire("La desinstallation s'est arretee (code " + code + ").");
                _retirer.Enabled = true;
            }
        }

        /// <summary>
        /// Lance le désinstallateur de l'agent dans PowerShell. Le mot de passe MySQL passe par
        /// l'entrée standard, en hexadécimal, et n'apparaît pas dans la ligne de commande.
        /// </summary>
        private int Lancer()
        {
            // Without the agent script nothing can be removed; 1 is returned so that Demarrer
            // reports a failure.
            string agent = Programme.Agent();
            if (agent == null) { Dire("L'agent est introuvable. Il devrait etre dans " + Programme.Bin() + "."); return 1; }

            StringBuilder c = new StringBuilder();
            // Stop turns any PowerShell error into a terminating one, so the script ends with a
            // non-zero exit code instead of continuing.
            c.Append("$ErrorActionPreference='Stop';"); 
            c.Append("[Console]::OutputEncoding=[Text.Encoding]::UTF8;");
            // Reverses Hexadecimal: strips non-hex characters, turns each pair of digits into a
            // byte, decodes the bytes as UTF-8 and puts each character into a read-only
            // SecureString. For example "C3A9" gives bytes C3 A9, which decode to "é".
            c.Append("function OctopusEnProtege($x){");
            c.Append("if($x -eq $null){$x=''};");
            c.Append("$x=$x -replace '[^0-9a-fA-F]','';");
            c.Append("$b=New-Object byte[] ($x.Length/2);");
            c.Append("for($i=0;$i -lt $b.Length;$i++){$b[$i]=[Convert]::ToByte($x.Substring($i*2,2),16)};");
            c.Append("$s=New-Object Security.SecureString;");
            c.Append("foreach($c in [Text.Encoding]::UTF8.GetString($b).ToCharArray()){$s.AppendChar($c)};");
            c.Append("$s.MakeReadOnly();$s};");
            // Exactly one line is read from stdin, matching the single line Lancer writes; an
            // empty line gives an empty SecureString.
            c.Append("$mdp=OctopusEnProtege([Console]::In.ReadLine());");
            // $a is a hashtable splatted into the agent call with @a, so each key becomes a named
            // parameter. Keys are added only for the options that were chosen.
            c.Append("$a=@{};");
            if (_etat.Chemin != null) c.Append("$a['Path']=").Append(Litteral(_etat.Chemin)).Append(';');
            if (_fichiers.Checked) c.Append("$a['WithFiles']=$true;");
            if (_base.Checked && _base.Enabled)
            {
                c.Append("$a['WithDatabase']=$true;");
                c.Append("$a['DbAdminUser']=").Append(Litteral(_dbUser.Text.Trim())).Append(';');
                // The password is passed only together with WithDatabase, even though it is always
                // read from stdin.
                c.Append("$a['DbAdminPassword']=$mdp;");
            }
            // exit $LASTEXITCODE hands the agent's own exit code back as powershell.exe's exit
            // code, which becomes Lancer's result.
            c.Append("& ").Append(Litteral(agent)).Append(" remove @a;exit $LASTEXITCODE");

            ProcessStartInfo si = new ProcessStartInfo("powershell.exe");
            // -EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode is
            // used. It also avoids quoting problems with paths and user names in the command line.
            si.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(c.ToString()));
            si.UseShellExecute = false; si.CreateNoWindow = true;
            si.RedirectStandardInput = true; si.RedirectStandardOutput = true; si.RedirectStandardError = true;
            // Matches the UTF-8 output encoding the script sets, so accented agent messages show
            // correctly in the log.
            si.StandardOutputEncoding = Encoding.UTF8; si.StandardErrorEncoding = Encoding.UTF8;

            using (Process p = new Process())
            {
                p.StartInfo = si;
                // Null Data marks the end of a stream and is skipped; every other line goes
                // through Dire.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) Dire(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) Dire(e.Data); };
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // Hex digits are plain ASCII. Disposing the writer closes stdin after the one
                // line, so ReadLine in the script does not wait for more input.
                using (StreamWriter w = new StreamWriter(p.StandardInput.BaseStream, new ASCIIEncoding()))
                {
                    w.WriteLine(Hexadecimal(_dbMdp.Text));
                    w.Flush();
                }
                // The form's messages keep flowing while the agent runs, so the window stays
                // alive and the lines queued by Dire show up before Demarrer writes its own. The
                // window cannot be closed until the agent has finished.
                FormClosingEventHandler garder = delegate (object o, FormClosingEventArgs e) { e.Cancel = true; };
                FormClosing += garder;
                while (!p.WaitForExit(100)) Application.DoEvents();
                // The parameterless wait also waits until the asynchronous output and error reads
                // have finished, which the timed wait does not guarantee; the DoEvents after it
                // then shows the last queued lines.
                p.WaitForExit();
                Application.DoEvents();
                FormClosing -= garder;
                return p.ExitCode;
            }
        }

        /// <summary>
        /// UTF-8 bytes of the password as uppercase hex with no separators; "ab" becomes "6162",
        /// and null or empty gives "".
        /// </summary>
        private static string Hexadecimal(string valeur)
        {
            byte[] o = Encoding.UTF8.GetBytes(valeur ?? String.Empty);
            return BitConverter.ToString(o).Replace("-", String.Empty);
        }

        /// <summary>
        /// Wraps text in single quotes for PowerShell and doubles every single-quote character,
        /// including the typographic variants PowerShell also treats as quotes: O'Brien becomes
        /// 'O''Brien'.
        /// </summary>
        private static string Litteral(string valeur)
        {
            return "'" + Regex.Replace(valeur ?? String.Empty, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        }

        #endregion
    }

    internal static class Programme
    {
        public const string Version = "4.3.2";

        /// <summary>Là où l'installeur a posé l'agent.</summary>
        public static string Bin()
        {
            // Shared folder under the common application data directory, used both to find the
            // agent and in the error message when it is missing.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OCTOPUS", "bin");
        }

        public static string Agent()
        {
            string a = Path.Combine(Bin(), "octopus-agent.ps1");
            // Returns null rather than a path when the script file does not exist, which Lancer
            // checks before building the command.
            return File.Exists(a) ? a : null;
        }

        #region Rien ne se modifie

        /// <summary>
        /// Only reads files: a missing, unreadable or malformed site.json or .env leaves the
        /// related fields null, because each block has its own empty catch.
        /// </summary>
        private static Etat Lire()
        {
            Etat e = new Etat();

            // Le site, tel que l'installeur l'a consigné. À défaut, le chemin de toujours.
            try
            {
                string fichier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OCTOPUS", "site.json");
                if (File.Exists(fichier))
                {
                    // DeserializeObject returns a dictionary for a JSON object; any other
                    // top-level shape gives null and is ignored.
                    var site = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(fichier)) as System.Collections.Generic.Dictionary<string, object>;
                    if (site != null)
                    {
                        if (site.ContainsKey("path")) e.Chemin = Convert.ToString(site["path"], System.Globalization.CultureInfo.InvariantCulture);
                        if (site.ContainsKey("core")) e.Version = Convert.ToString(site["core"], System.Globalization.CultureInfo.InvariantCulture);
                        if (site.ContainsKey("client_id")) e.ClientId = Convert.ToString(site["client_id"], System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            catch { }

            if (String.IsNullOrEmpty(e.Chemin)) e.Chemin = @"C:\octopus\site";
            // Presence is judged from the two files the site is expected to contain, not from
            // site.json, so a stale record without files counts as absent.
            e.Present = File.Exists(Path.Combine(e.Chemin, "artisan")) && File.Exists(Path.Combine(e.Chemin, "public", "index.php"));

            // La base, lue dans le .env, sans l'ouvrir.
            try
            {
                string env = Path.Combine(e.Chemin, ".env");
                if (File.Exists(env))
                {
                    foreach (string ligne in File.ReadAllLines(env))
                    {
                        string l = ligne.Trim();
                        // The ordinal prefix test is case-sensitive and takes the first matching
                        // line only; commented lines start with "#" and are skipped.
                        if (l.StartsWith("DB_DATABASE=", StringComparison.Ordinal))
                        {
                            // 12 is the length of "DB_DATABASE=". For DB_DATABASE="octopus" the
                            // rest is "\"octopus\"", and trimming the quotes gives octopus.
                            e.Base = l.Substring(12).Trim().Trim('"');
                            break;
                        }
                    }
                }
            }
            catch { }

            // An empty value such as DB_DATABASE= is treated as no database, so the checkbox stays
            // disabled.
            if (String.IsNullOrEmpty(e.Base)) e.Base = null;
            return e;
        }

        #endregion

        /// <summary>
        /// Windows Forms and its dialogs need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Etat etat = Lire();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Fenetre(etat));
            // Returns 0 however the removal ended; the agent's exit code is only shown in the
            // window.
            return 0;
        }
    }
}
