/*
 * Builds and runs the single-page installer form for a site: each field is created in one
 * top-to-bottom pass by Construire, with a running y cursor that the layout helpers advance, and
 * many fields are pre-filled from the shared Reglages object. Leaving the client identifier field
 * starts a background lookup against the Control Plane, whose answer Appliquer uses on the UI
 * thread to fill the organisation, site and channel, unless the operator has typed them. Clicking
 * the button runs Demarrer, which copies the form back into the same Reglages, checks it, and
 * hands it to Installeur on a worker thread. The worker reports through Dire, Avancer and
 * Terminer, which each hop back to the UI thread before touching controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Octopus.Setup
{
    // ---- Fenêtre ------------------------------------------------------------
    //
    // Une page, pas un assistant : l'opérateur voit d'un coup tout ce qu'on lui
    // demande, et vérifie avant de cliquer. La police de Windows (Segoe UI) sert partout.

    internal sealed class Fenetre : Form
    {
        /// <summary>
        /// Palette shared by the controls built below; Surface versus Fond also tells an enabled
        /// admin database field from a disabled one in BasculerCreationBase.
        /// </summary>
        private static readonly Color Fond = ColorTranslator.FromHtml("#0b0f14");
        private static readonly Color Surface = ColorTranslator.FromHtml("#121a23");
        private static readonly Color Texte = ColorTranslator.FromHtml("#e6edf3");
        private static readonly Color Attenue = ColorTranslator.FromHtml("#8fa0b3");
        private static readonly Color Exemple = ColorTranslator.FromHtml("#4a5a6b");
        private static readonly Color Accent = ColorTranslator.FromHtml("#03CAF9");
        private static readonly Color Alerte = ColorTranslator.FromHtml("#ff6b6b");

        /// <summary>
        /// Layout grid: two columns of 320 with a 24 gap make 320 + 24 + 320 = 664, the full
        /// content width, so single and paired rows line up on both edges.
        /// </summary>
        private const int Marge = 24;
        private const int Largeur = 664;
        private const int Colonne = 320;

        /// <summary>
        /// Settings object, read to pre-fill fields and overwritten by Demarrer before it is handed
        /// to Installeur; the same instance carries values between successive runs.
        /// </summary>
        private readonly Reglages _r;

        private TextBox _clientId, _siteId, _urlApp, _chemin, _registre;
        private TextBox _jeton;
        private TextBox _organisation;
        private TextBox _dbHote, _dbBase, _dbUser, _dbMdp;
        private TextBox _dbAdminUser, _dbAdminMdp;
        private TextBox _adminPrenom, _adminNom, _adminEmail, _adminMdp, _adminMdp2;
        private CheckBox _creerBase;
        private ComboBox _canal;
        private Button _installer;
        private TextBox _journal;
        private ProgressBar _barre;
        private Label _etat;

        // Une valeur n'est qu'une indication tant que l'opérateur ne l'a pas tapée : le CP fait foi.
        private bool _siteAutomatique;
        /// <summary>
        /// True only while the field holds a value written by Remplir and not edited since; any
        /// TextChanged on the field sets it back to false.
        /// </summary>
        private bool _organisationAutomatique;

        // Le texte grisé d'un champ de formulaire, c'est cette API-là — pas une classe WPF.
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr fenetre, int message, IntPtr wParam, string lParam);
        /// <summary>
        /// With wParam set to 1, the cue text also stays visible while the empty field has focus.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// Example hints collected by Poser while controls are built, then sent to each field in
        /// OnShown.
        /// </summary>
        private readonly Dictionary<TextBox, string> _indications = new Dictionary<TextBox, string>();
        /// <summary>
        /// Last identifier sent to the Control Plane, set before the reply arrives, so leaving the
        /// field again with the same value sends no new request, even after a failed lookup.
        /// </summary>
        private string _dernierClient = "";

        public Fenetre(Reglages r)
        {
            _r = r;
            // The whole interface exists once the constructor returns; nothing is created later.
            Construire();
        }

        private void Construire()
        {
            Text = "OCTOPUS — Installation d'un site";
            // Client width is 664 + 2 × 24 = 712; the fixed height of 978 exceeds the 520 minimum,
            // and AutoScroll lets a shorter window scroll.
            ClientSize = new Size(Largeur + Marge * 2, 978);
            // Ni zoomé ni agrandi : il reste des valeurs (registre, journal) à lire, pas assez de
            // place pour ça. On fait défiler — ce que Windows Forms fait tout seul.
            MinimumSize = new Size(Largeur + Marge * 2 + 16, 520);
            BackColor = Fond;
            ForeColor = Texte;
            Font = new Font("Segoe UI", 9f);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScroll = true;
            try
            {
                // A null stream means the resource is not embedded, and the form then keeps its
                // default icon.
                Stream flux = Assembly.GetExecutingAssembly().GetManifestResourceStream("octopus.ico");
                if (flux != null) Icon = new Icon(flux);
            }
            catch { /* sans icône, l'installeur marche quand même */ }

            // Running vertical cursor: Section, Un and Deux advance it by ref, and the other
            // blocks add their own height by hand.
            int y = 18;

            Label titre = new Label();
            titre.Text = "OCTOPUS";
            titre.Font = new Font("Segoe UI", 16f, FontStyle.Bold);
            titre.SetBounds(Marge, y, 220, 30);
            Controls.Add(titre);
            Label sous = new Label();
            sous.Text = "H Y P E R V I S O R";
            sous.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            sous.ForeColor = Accent;
            sous.SetBounds(Marge + 2, y + 28, 220, 15);
            Controls.Add(sous);
            Label version = new Label();
            version.Text = "Installeur " + Programme.Version;
            version.ForeColor = Attenue;
            version.TextAlign = ContentAlignment.TopRight;
            // Right-aligned at 24 + 664 − 240 = 448 and anchored right, so it follows the right
            // edge when the window widens.
            version.SetBounds(Marge + Largeur - 240, y + 4, 240, 18);
            version.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(version);
            y += 56;

            // A null result selects the fresh-install wording here and the "Installer" button
            // caption later; any other value selects the update wording and caption.
            string deployee = Installeur.VersionInstallee();
            Label lead = new Label();
            lead.Text = deployee == null
                ? "La version publiee est telechargee, son empreinte verifiee, puis installee."
                : "Site existant detecte : OCTOPUS " + deployee + ". Ce programme le mettra a jour — sauvegarde avant, retour arriere si besoin.";
            lead.ForeColor = deployee == null ? Attenue : Accent;
            lead.SetBounds(Marge, y, Largeur, 18);
            Controls.Add(lead);
            y += 30;

            Section("Le site", ref y);
            Deux(out _clientId, "Identifiant client", "OCT-CLI-0042", out _siteId, "Identifiant du site", "SITE-CASA-01", ref y);
            _organisation = Un("Nom de l'organisation", "Hotel ABC", ref y);
            // The lookup starts only when focus leaves the field, not on each keystroke.
            _clientId.Leave += delegate { InterrogerLeClient(); };
            // Une saisie de l'opérateur rend le champ sien : Remplir ne l'écrase plus.
            _organisation.TextChanged += delegate { _organisationAutomatique = false; };
            // Setting Text from code also raises TextChanged, which is why Remplir sets its flag
            // only after writing the text.
            _siteId.TextChanged += delegate { _siteAutomatique = false; };

            // Un préfixe https:// pré-rempli ; le clic remet le curseur à la fin pour ne pas avoir à
            // sélectionner.
            _urlApp = Un("Adresse de l'application", "https://octopus.client.example", ref y);
            _urlApp.Text = "https://";
            _urlApp.Enter += delegate
            {
                // Queued rather than run inline, so the caret move comes after the focus handling
                // that follows Enter, instead of being replaced by it.
                BeginInvoke(new MethodInvoker(delegate
                {
                    _urlApp.SelectionStart = _urlApp.Text.Length;
                    _urlApp.SelectionLength = 0;
                }));
            };
            _chemin = Un("Dossier d'installation", null, ref y);
            // No example hint here: the field starts with the path from the settings.
            _chemin.Text = _r.Chemin;
            _jeton = Un("Jeton d'activation — acces distant, facultatif", "ABCDE-FGHJK-LMNPQ-RSTUV-WXYZ2", ref y);

            Section("La base de donnees", ref y);
            Deux(out _dbHote, "Hote", null, out _dbBase, "Base", null, ref y);
            _dbHote.Text = _r.DbHote;
            _dbBase.Text = _r.DbBase;
            Deux(out _dbUser, "Utilisateur", null, out _dbMdp, "Mot de passe", null, ref y);
            _dbUser.Text = _r.DbUtilisateur;
            _dbMdp.UseSystemPasswordChar = true;

            _creerBase = new CheckBox();
            _creerBase.Text = "Creer la base et ce compte s'ils n'existent pas";
            _creerBase.ForeColor = Texte;
            _creerBase.FlatStyle = FlatStyle.Flat;
            // Checked is set before the handler below is attached, so no CheckedChanged fires; the
            // call to BasculerCreationBase at the end of Construire brings the admin fields into
            // line.
            _creerBase.Checked = true;
            _creerBase.SetBounds(Marge, y - 2, Largeur, 22);
            _creerBase.CheckedChanged += delegate { BasculerCreationBase(); };
            Controls.Add(_creerBase);
            y += 26;

            Deux(out _dbAdminUser, "Compte MySQL habilite a creer", null, out _dbAdminMdp, "Son mot de passe", null, ref y);
            _dbAdminUser.Text = _r.DbAdminUtilisateur;
            _dbAdminMdp.UseSystemPasswordChar = true;
            Label note = new Label();
            note.Text = "Ce compte ne sert qu'a l'installation : il n'est ecrit nulle part.";
            note.ForeColor = Exemple;
            // Placed at y − 8 to sit just under the previous row, because Deux already moved y
            // down by the full 48.
            note.SetBounds(Marge, y - 8, Largeur, 16);
            Controls.Add(note);
            y += 14;

            // Le compte par lequel le client arrive : c'est avec lui que la promesse "ouvrez le
            // navigateur et connectez-vous" tient.
            Section("L'administrateur du site", ref y);
            Deux(out _adminPrenom, "Prenom", "Jean", out _adminNom, "Nom", "MARTIN", ref y);
            _adminEmail = Un("Adresse e-mail", "admin@hotel.example", ref y);
            Deux(out _adminMdp, "Mot de passe", null, out _adminMdp2, "Confirmation", null, ref y);
            _adminMdp.UseSystemPasswordChar = true;
            _adminMdp2.UseSystemPasswordChar = true;
            _adminPrenom.Text = _r.AdminPrenom;
            _adminNom.Text = _r.AdminNom;
            _adminEmail.Text = _r.AdminEmail;
            // Both fields get the same value, so a pre-filled password already passes the
            // confirmation check in Demarrer.
            _adminMdp.Text = _r.AdminMotDePasse;
            _adminMdp2.Text = _r.AdminMotDePasse;
            Label note2 = new Label();
            note2.Text = "Ce compte administre le site, et les organisations depuis /platform.";
            note2.ForeColor = Exemple;
            note2.SetBounds(Marge, y - 8, Largeur, 16);
            Controls.Add(note2);
            y += 14;
            Label avert = new Label();
            avert.Text = "Aucun mot de passe par defaut : choisissez ici celui qui ouvrira le site.";
            avert.ForeColor = Accent;
            avert.SetBounds(Marge, y - 6, Largeur, 16);
            Controls.Add(avert);
            y += 18;

            Section("Publication", ref y);
            Label lCanal = new Label();
            lCanal.Text = "Canal de mise a jour";
            lCanal.ForeColor = Attenue;
            lCanal.SetBounds(Marge, y, Colonne, 17);
            Controls.Add(lCanal);
            _canal = new ComboBox();
            _canal.DropDownStyle = ComboBoxStyle.DropDownList;
            _canal.FlatStyle = FlatStyle.Flat;
            _canal.BackColor = Surface;
            _canal.ForeColor = Texte;
            _canal.Items.AddRange(new object[] { "stable", "pilot", "LTS", "development" });
            // If the configured channel matches none of the four items, nothing is selected and
            // the next line falls back to the first item, "stable".
            _canal.SelectedItem = _r.Canal;
            if (_canal.SelectedIndex < 0) _canal.SelectedIndex = 0;
            _canal.SetBounds(Marge, y + 19, Colonne, 25);
            Controls.Add(_canal);

            Label lReg = new Label();
            lReg.Text = "Registre";
            lReg.ForeColor = Attenue;
            lReg.SetBounds(Marge + Colonne + 24, y, Colonne, 17);
            Controls.Add(lReg);
            // Built with Habiller instead of Poser, so this field gets no cue hint and its label
            // is placed by hand.
            _registre = new TextBox();
            Habiller(_registre);
            _registre.Text = _r.Registre;
            _registre.SetBounds(Marge + Colonne + 24, y + 19, Colonne, 25);
            _registre.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(_registre);
            y += 58;

            _installer = new Button();
            _installer.Text = deployee == null ? "Installer" : "Mettre a jour";
            _installer.FlatStyle = FlatStyle.Flat;
            _installer.FlatAppearance.BorderSize = 0;
            _installer.BackColor = Accent;
            _installer.ForeColor = ColorTranslator.FromHtml("#00212f");
            _installer.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);
            _installer.SetBounds(Marge, y, 148, 33);
            _installer.Click += delegate { Demarrer(); };
            Controls.Add(_installer);

            _etat = new Label();
            _etat.ForeColor = Attenue;
            // Status line shared by the client lookup and the installation, next to the button.
            _etat.SetBounds(Marge + 162, y + 9, Largeur - 162, 18);
            _etat.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(_etat);
            y += 42;

            _barre = new ProgressBar();
            // Default range of 0 to 100, the same range to which Avancer clamps its values.
            _barre.SetBounds(Marge, y, Largeur, 5);
            _barre.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(_barre);
            y += 15;

            _journal = new TextBox();
            _journal.Multiline = true;
            _journal.ReadOnly = true;
            _journal.ScrollBars = ScrollBars.Vertical;
            _journal.BackColor = ColorTranslator.FromHtml("#080c11");
            _journal.ForeColor = Attenue;
            _journal.BorderStyle = BorderStyle.FixedSingle;
            _journal.Font = new Font("Consolas", 8.25f);
            _journal.SetBounds(Marge, y, Largeur, 150);
            _journal.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(_journal);

            // Applies the initial checkbox state, which set no handler off when it was assigned.
            BasculerCreationBase();
        }

        // ---- Champs liés ------------------------------------------------

        private void BasculerCreationBase()
        {
            // Désactivé, plus grisé : un champ grisé qui accepte encore la frappe n'est pas mort.
            bool cree = _creerBase.Checked;
            // Disabled fields take no input; the background colour swap makes the state visible in
            // the dark theme.
            _dbAdminUser.Enabled = cree;
            _dbAdminMdp.Enabled = cree;
            _dbAdminUser.BackColor = cree ? Surface : Fond;
            _dbAdminMdp.BackColor = cree ? Surface : Fond;
        }

        private void InterrogerLeClient()
        {
            // Identifiers shorter than three characters after trimming are not looked up; for
            // example, "AB" is ignored, and so is the same value as the last lookup.
            string identifiant = Valeur(_clientId);
            if (identifiant.Length < 3 || identifiant == _dernierClient) return;
            _dernierClient = identifiant;
            // A trailing slash on the Control Plane address is removed to avoid a double slash,
            // and the identifier is escaped, so "A/B" is sent as "A%2FB" and stays one path
            // segment.
            string url = _r.ControlPlane.TrimEnd('/') + "/v1/clients/" + Uri.EscapeDataString(identifiant);
            _etat.Text = "Recherche du client " + identifiant + "…";
            _etat.ForeColor = Attenue;
            // A background thread keeps the form responsive during the request and does not keep
            // the process alive when the window closes.
            new System.Threading.Thread(delegate()
            {
                string corps = null, echec = null;
                try
                {
                    using (System.Net.WebClient transfert = Installeur.NouveauClient())
                        corps = transfert.DownloadString(url);
                }
                catch (System.Net.WebException ex)
                {
                    // A 404 means the Control Plane answered but does not know the client; any
                    // other web failure reports the WebExceptionStatus and invites manual entry.
                    HttpWebResponse reponse = ex.Response as HttpWebResponse;
                    echec = reponse != null && reponse.StatusCode == HttpStatusCode.NotFound
                        ? "Client « " + identifiant + " » inconnu d'OCTOPUS CENTRAL."
                        : "Control Plane injoignable (" + ex.Status + ") — saisissez le site a la main.";
                }
                catch (Exception) { echec = "Control Plane injoignable — saisissez le site a la main."; }
                // BeginInvoke throws if the window is already closed or has no handle, which the
                // catch below absorbs.
                try { BeginInvoke(new MethodInvoker(delegate { Appliquer(identifiant, corps, echec); })); }
                catch (Exception) { /* fenêtre fermée pendant l'interrogation */ }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on the UI thread with the result of InterrogerLeClient; at most one of corps and
        /// erreur is non-null.
        /// </summary>
        private void Appliquer(string identifiant, string corps, string erreur)
        {
            // Drops a stale reply: if the operator changed OCT-1 to OCT-2 before the OCT-1 answer
            // arrived, that answer is ignored.
            if (Valeur(_clientId) != identifiant) return; // l'opérateur a repris la main entre-temps
            if (erreur != null)
            {
                _etat.Text = erreur;
                _etat.ForeColor = Accent;
                return;
            }
            Dictionary<string, object> fiche;
            // A JSON array or scalar body fails the cast and lands in the same catch as malformed
            // JSON; a literal null body gives null and is ignored just below.
            try { fiche = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(corps); }
            catch (Exception) { _etat.Text = "Reponse du Control Plane illisible."; _etat.ForeColor = Accent; return; }
            if (fiche == null) return;
            // Missing keys come back as empty strings, so the checks below compare against "" and
            // not null.
            string nom = Champ(fiche, "name"), site = Champ(fiche, "site_id"), statut = Champ(fiche, "status");
            // Le CP fait foi sur ces deux valeurs. Remplacer ce que l'opérateur a tapé, non.
            Remplir(_organisation, nom, ref _organisationAutomatique);
            Remplir(_siteId, site, ref _siteAutomatique);
            string canal = Champ(fiche, "channel");
            // The channel is applied only when it equals one of the list items exactly, so "lts"
            // does not select "LTS".
            if (!string.IsNullOrEmpty(canal) && _canal.Items.Contains(canal)) _canal.SelectedItem = canal;
            // An empty status counts as acceptable; any other value than "active" is shown as a
            // warning, but the form itself does not block the installation.
            if (statut != "" && statut != "active")
            {
                _etat.Text = "Client « " + (nom != "" ? nom : identifiant) + " » : " + statut + " — l'installation sera refusee.";
                _etat.ForeColor = Accent;
                return;
            }
            _etat.Text = nom != "" ? "Client reconnu : " + nom : "Client reconnu.";
            _etat.ForeColor = Accent;
        }

        // JavaScriptSerializer remplit Dictionary<string, object> : Convert, et pas de cast qui
        // lèverait pour un chiffre.
        private static string Champ(Dictionary<string, object> source, string cle)
        {
            // A null JSON value becomes an empty string, and numbers are formatted with the
            // invariant culture, so 42 yields "42".
            return source.ContainsKey(cle) ? Convert.ToString(source[cle], System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        private static bool Remplir(TextBox champ, string valeur, ref bool automatique)
        {
            // An empty or missing value from the Control Plane never clears what the field already
            // holds.
            if (string.IsNullOrEmpty(valeur)) return false;
            // Overwrites only an empty field or one this method filled earlier and nobody has
            // edited since: typing in a field clears its flag. The flag is set after the text,
            // whose own change clears it.
            if (champ.Text.Trim().Length > 0 && !automatique) return false; // saisi : c'est le choix de l'opérateur
            champ.Text = valeur;
            automatique = true;
            return true;
        }

        // ---- Construction -----------------------------------------------

        private void Section(string nom, ref int y)
        {
            Label l = new Label();
            // Section titles are shown upper-case whatever casing the caller passes.
            l.Text = nom.ToUpperInvariant();
            l.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            l.ForeColor = Accent;
            l.SetBounds(Marge, y, Largeur, 15);
            Controls.Add(l);
            y += 20;
        }

        private TextBox Un(string etiquette, string exemple, ref int y)
        {
            TextBox t = Poser(etiquette, exemple, Marge, Largeur, y);
            t.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Row height of 48: a 17 label, a 2 gap, a 25 box and 4 of spacing.
            y += 48;
            return t;
        }

        private void Deux(out TextBox gauche, string etiquetteGauche, string exempleGauche, out TextBox droite, string etiquetteDroite, string exempleDroite, ref int y)
        {
            // Left column at x = 24; right column at 24 + 320 + 24 = 368. Only the right field
            // stretches when the window widens.
            gauche = Poser(etiquetteGauche, exempleGauche, Marge, Colonne, y);
            droite = Poser(etiquetteDroite, exempleDroite, Marge + Colonne + 24, Colonne, y);
            droite.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            y += 48;
        }

        private TextBox Poser(string etiquette, string exemple, int x, int largeur, int y)
        {
            Label l = new Label();
            l.Text = etiquette;
            l.ForeColor = Attenue;
            l.SetBounds(x, y, largeur, 17);
            Controls.Add(l);
            TextBox t = new TextBox();
            Habiller(t);
            // The box sits 19 below its label, that is, 17 for the label plus a 2 gap.
            t.SetBounds(x, y + 19, largeur, 25);
            // L'exemple s'affiche en indication, jamais dans la valeur du champ.
            if (!string.IsNullOrEmpty(exemple)) _indications[t] = exemple;
            Controls.Add(t);
            return t;
        }

        // Appliqué à l'affichage, quand le handle existe.
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Hints go only to fields created with a non-empty example; fields without one keep no
            // cue text.
            foreach (KeyValuePair<TextBox, string> indication in _indications)
                SendMessage(indication.Key.Handle, EM_SETCUEBANNER, new IntPtr(1), indication.Value);
        }

        private static void Habiller(TextBox t)
        {
            t.BackColor = Surface;
            t.ForeColor = Texte;
            t.BorderStyle = BorderStyle.FixedSingle;
        }

        /// <summary>
        /// Trimmed reading for ordinary fields; password fields are read through Text directly, so
        /// leading or trailing spaces in a password are kept.
        /// </summary>
        private static string Valeur(TextBox t) { return t.Text.Trim(); }

        // ---- Lancement --------------------------------------------------

        private void Manque(string quoi)
        {
            MessageBox.Show(this, quoi, "Renseignements manquants", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Copies every field into the shared settings, fills defaults, then checks the inputs in
        /// order; the first failing check shows a dialog and returns without starting anything.
        /// </summary>
        private void Demarrer()
        {
            // Les valeurs du formulaire remplacent celles reçues en ligne de commande.
            _r.ClientId = Valeur(_clientId);
            _r.SiteId = Valeur(_siteId);
            _r.UrlApplication = Valeur(_urlApp);
            _r.Jeton = Valeur(_jeton);
            // A URL left at the pre-filled prefix counts as no URL.
            if (_r.UrlApplication == "https://" || _r.UrlApplication == "http://") _r.UrlApplication = "";
            _r.Chemin = Valeur(_chemin);
            _r.DbHote = Valeur(_dbHote);
            _r.DbBase = Valeur(_dbBase);
            _r.DbUtilisateur = Valeur(_dbUser);
            _r.DbMotDePasse = _dbMdp.Text;
            // The list is DropDownList and got a selection at construction, so the operator cannot
            // clear it and SelectedItem holds one of the four strings.
            _r.Canal = (string)_canal.SelectedItem;
            _r.Registre = _registre.Text.Trim();
            _r.CreerBase = _creerBase.Checked;
            _r.DbAdminUtilisateur = Valeur(_dbAdminUser);
            _r.DbAdminMotDePasse = _dbAdminMdp.Text;
            _r.Organisation = Valeur(_organisation);
            _r.AdminPrenom = Valeur(_adminPrenom);
            _r.AdminNom = Valeur(_adminNom);
            _r.AdminEmail = Valeur(_adminEmail);
            _r.AdminMotDePasse = _adminMdp.Text;
            // Defaults are applied after the copy, so an emptied field falls back to these values
            // and not to the ones received at launch.
            if (_r.Chemin == "") _r.Chemin = @"C:\octopus\site";
            if (_r.DbHote == "") _r.DbHote = "127.0.0.1";
            if (_r.AdminPrenom == "") _r.AdminPrenom = "Administrateur";

            // Pas d'identifiant client, pas d'installation.
            if (_r.ClientId == "" && string.IsNullOrEmpty(_r.PaquetLocal))
            {
                Manque("L'identifiant client est necessaire : l'installation n'est autorisee que pour un client declare dans OCTOPUS CENTRAL.\r\n\r\nDeclarez-le sur " + _r.ControlPlane.TrimEnd('/') + "/admin, puis reportez son identifiant ici.");
                return;
            }
            if (_r.DbBase == "" || _r.DbUtilisateur == "")
            {
                Manque("La base et son utilisateur sont necessaires : l'agent s'y connecte avant de toucher au moindre fichier.");
                return;
            }
            if (_r.CreerBase && _r.DbAdminUtilisateur == "")
            {
                Manque("Pour creer la base, il faut un compte MySQL habilite a le faire — « root », le plus souvent. Sans lui, decochez la case et creez la base a la main avant de relancer.");
                return;
            }
            // Sans compte administrateur, la base s'installe mais le site reste fermé.
            if (_r.AdminEmail == "")
            {
                Manque("Sans compte administrateur, le site s'installe et reste ferme : la base est migree, mais personne ne peut ouvrir l'application pour y creer un compte.");
                return;
            }
            // Rejects an address with no '@' or one that starts with it: "@x" fails, while "a@"
            // passes this check.
            if (_r.AdminEmail.IndexOf('@') < 1)
            {
                Manque("« " + _r.AdminEmail + " » n'est pas une adresse e-mail. C'est avec elle que l'administrateur se connectera.");
                return;
            }
            if (_r.AdminMotDePasse.Length == 0)
            {
                Manque("L'administrateur a besoin d'un mot de passe : c'est le seul compte du site a l'issue de l'installation.");
                return;
            }
            if (_r.AdminMotDePasse != _adminMdp2.Text)
            {
                Manque("Les deux mots de passe de l'administrateur different. Mieux vaut le voir maintenant que devant un ecran de connexion.");
                return;
            }
            // An empty database password is allowed after confirmation; "No" is the default
            // button, so Enter cancels.
            if (_r.DbMotDePasse.Length == 0)
            {
                DialogResult r = MessageBox.Show(this,
                    "Aucun mot de passe pour « " + _r.DbUtilisateur + " ».\r\n\r\nUn compte de base sans mot de passe ouvre la base a toute la machine. Continuer quand meme ?",
                    "Mot de passe vide", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes) return;
            }

            // The button stays disabled until Terminer, so a second click cannot start a
            // concurrent installation.
            _installer.Enabled = false;
            _journal.Clear();
            _etat.Text = "Installation en cours…";
            _etat.ForeColor = Attenue;

            new System.Threading.Thread(delegate()
            {
                int code;
                try
                {
                    // Dire and Avancer are passed as callbacks; they may be called from this
                    // worker thread and marshal themselves to the UI.
                    code = new Installeur(_r, Dire, Avancer).Executer();
                }
                catch (Exception ex)
                {
                    // An exception escaping Installeur is written to the log and reported as exit
                    // code 1, so Terminer still runs and re-enables the form.
                    Dire("");
                    Dire("ERREUR : " + ex.Message);
                    code = 1;
                }
                Terminer(code);
            }) { IsBackground = true }.Start();
        }

        // ---- Retours du thread d'installation ---------------------------

        private void Dire(string ligne)
        {
            // Called from another thread, it re-posts itself to the UI thread with the same line
            // and returns; the append then happens on the second, UI-thread call.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Dire), ligne); return; }
            _journal.AppendText(ligne + Environment.NewLine);
        }

        private void Avancer(int pourcent)
        {
            if (InvokeRequired) { BeginInvoke(new Action<int>(Avancer), pourcent); return; }
            // Clamped to the bar's range: 120 shows as 100, and −5 shows as 0.
            _barre.Value = Math.Max(0, Math.Min(100, pourcent));
        }

        private void Terminer(int code)
        {
            if (InvokeRequired) { BeginInvoke(new Action<int>(Terminer), code); return; }
            // Runs whatever the outcome, once per started installation.
            _installer.Enabled = true;
            // Plus besoin du mot de passe une fois la base créée : pas un champ à garder en
            // mémoire de l'interface.
            _r.DbMotDePasse = "";
            // Passwords are cleared from the settings and from the form, so a new run means typing
            // the administrator password again, or the empty-password check in Demarrer stops it.
            _r.DbAdminMotDePasse = "";
            _r.AdminMotDePasse = "";
            _dbMdp.Clear();
            _dbAdminMdp.Clear();
            _adminMdp.Clear();
            _adminMdp2.Clear();
            // Zero is the only code reported as success; any other value, including the 1 set for
            // an exception, shows the failure message.
            if (code == 0)
            {
                _etat.Text = "Site installe.";
                _etat.ForeColor = Accent;
            }
            else
            {
                _etat.Text = "Echec — code " + code + ". Le detail est dans le journal.";
                _etat.ForeColor = Alerte;
            }
        }
    }
}
