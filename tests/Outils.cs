/*
 * Shared helpers for the tests: they locate the repository and the built executables from the test
 * output folder, create and delete temp folders, run a program under mono with stdin bytes and
 * merged output, and start the local HTTP server once per test collection. The static constructor
 * puts the stubs folder and the dotnet tools first on PATH, both for child processes and for
 * windows opened in this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// Les tests partagent le dossier de donnees OCTOPUS de la machine : l'un apres l'autre.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Octopus.Tests
{
    /// <summary>
    /// Exit code, plus stdout and stderr interleaved in the order their lines arrived.
    /// </summary>
    public sealed class Sortie
    {
        public int Code;
        public string Texte;
    }

    internal static class Outils
    {
        /// <summary>Racine du depot : tests/bin/&lt;config&gt;/net48 est quatre niveaux plus bas.</summary>
        public static readonly string Racine = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// Taken from the configuration folder the tests run from, so the tests use the build of
        /// the same configuration.
        /// </summary>
        public static readonly string SetupExe = Construit("OctopusSetup", "OctopusSetup.exe");
        public static readonly string DesinstalleurExe = Construit("OctopusUninstall", "OctopusUninstall.exe");
        /// <summary>
        /// The machine-wide data folder that holds site.json and bin, deleted by every Nettoyer
        /// call.
        /// </summary>
        public static readonly string Octopus = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OCTOPUS");
        /// <summary>Le paquet et l'agent que sert stubs/registre.sh.</summary>
        public static readonly string Registre = Path.Combine(Racine, "stubs", "registre");

        static Outils()
        {
            // powershell.exe (stubs/) et pwsh (outil dotnet), pour les programmes lances ici comme
            // pour les fenetres ouvertes dans ce processus.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Racine, "stubs") + ":" +
                Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".dotnet", "tools") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        private static string Construit(string projet, string exe)
        {
            // BaseDirectory ends in bin/<config>/net48/; trimming the final separator lets Parent
            // reach <config>, such as "Debug" for .../bin/Debug/net48/.
            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            return Path.Combine(Racine, projet, "bin", configuration, "net48", exe);
        }

        public static string DossierTemporaire()
        {
            // Eight hex characters of a new GUID keep the name short and distinct from one call to
            // the next.
            string d = Path.Combine(Path.GetTempPath(), "octopus-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Retire ce qu'un test a laisse : ses dossiers et le dossier de donnees OCTOPUS.</summary>
        public static void Nettoyer(params string[] dossiers)
        {
            // Null or absent entries are skipped, and the OCTOPUS folder is removed even when no
            // folder is given.
            foreach (string d in dossiers)
                if (d != null && Directory.Exists(d)) Directory.Delete(d, true);
            if (Directory.Exists(Octopus)) Directory.Delete(Octopus, true);
        }

        /// <summary>Lance un programme construit sous mono, l'entree donnee sur stdin (octets), et attend sa fin.</summary>
        public static Sortie Lancer(string exe, byte[] entree, params string[] arguments)
        {
            ProcessStartInfo si = new ProcessStartInfo("mono");
            StringBuilder a = new StringBuilder("\"" + exe + "\"");
            // Each argument is wrapped in double quotes so values with spaces, such as "Hotel
            // d'Exemple", stay one argument.
            foreach (string x in arguments) a.Append(" \"").Append(x).Append('"');
            si.Arguments = a.ToString();
            si.UseShellExecute = false;
            si.RedirectStandardInput = true; si.RedirectStandardOutput = true; si.RedirectStandardError = true;
            si.StandardOutputEncoding = Encoding.UTF8; si.StandardErrorEncoding = Encoding.UTF8;
            // A UTF-8 locale keeps the child's non-ASCII output, such as "«", consistent with the
            // UTF-8 decoding set just above.
            si.EnvironmentVariables["LANG"] = "C.UTF-8";
            StringBuilder texte = new StringBuilder();
            using (Process p = new Process())
            {
                p.StartInfo = si;
                // Both streams append to one builder under a lock because the callbacks arrive on
                // other threads; null Data marks the end of a stream.
                p.OutputDataReceived += (o, e) => { if (e.Data != null) lock (texte) texte.AppendLine(e.Data); };
                p.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (texte) texte.AppendLine(e.Data); };
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // Raw bytes give the test exact control of the input, BOM included; closing stdin
                // then gives the program end-of-file.
                if (entree != null) p.StandardInput.BaseStream.Write(entree, 0, entree.Length);
                p.StandardInput.Close();
                // After two minutes the process is killed and the exception carries the output
                // gathered so far.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(exe + " n'a pas fini en deux minutes :\n" + texte); }
                // The parameterless WaitForExit also waits for the redirected streams to be fully
                // read, so texte is complete.
                p.WaitForExit();
                Sortie s;
                lock (texte) s = new Sortie { Code = p.ExitCode, Texte = texte.ToString() };
                // L'installeur garde son dossier de travail : le test le retire.
                Match travail = Regex.Match(s.Texte, "^Dossier de travail : (.+)$", RegexOptions.Multiline);
                if (travail.Success && Directory.Exists(travail.Groups[1].Value)) Directory.Delete(travail.Groups[1].Value, true);
                return s;
            }
        }

        public static Sortie Installeur(byte[] entree, params string[] arguments)
        {
            return Lancer(SetupExe, entree, arguments);
        }
    }

    /// <summary>Le registre et le Control Plane remplacants (stubs/registre.sh), lances une fois.</summary>
    public sealed class Serveur : IDisposable
    {
        public readonly string Url;
        private readonly Process _processus;

        public Serveur()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped so the
            // script can bind that port, and another process could take it in between.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int port = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            Url = "http://127.0.0.1:" + port;
            // Runs stubs/registre.sh under sh, with the port as its only argument.
            ProcessStartInfo si = new ProcessStartInfo("sh", "\"" + Path.Combine(Outils.Racine, "stubs", "registre.sh") + "\" " + port);
            si.UseShellExecute = false;
            si.RedirectStandardOutput = true; si.RedirectStandardError = true;
            _processus = Process.Start(si);
            // Output is read and discarded so the script never blocks on a full pipe.
            _processus.BeginOutputReadLine(); _processus.BeginErrorReadLine();
            // Polls /channels/stable.json every 100 ms; on the 101st failure, about ten seconds
            // in, the filter no longer matches and the WebException escapes, failing the fixture.
            for (int i = 0; ; i++)
            {
                try { using (WebClient c = new WebClient()) c.DownloadString(Url + "/channels/stable.json"); return; }
                catch (WebException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            // Kills only a process still running, then releases its handle.
            if (!_processus.HasExited) _processus.Kill();
            _processus.Dispose();
        }
    }
}
