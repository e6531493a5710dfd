using System;
using System.Diagnostics;
using System.IO;
using System.Text;

// Les tests partagent le dossier de donnees OCTOPUS de la machine : l'un apres l'autre.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Octopus.Tests
{
    public sealed class Sortie
    {
        public int Code;
        public string Texte;
    }

    internal static class Outils
    {
        /// <summary>Racine du depot : tests/bin/&lt;config&gt;/net48 est quatre niveaux plus bas.</summary>
        public static readonly string Racine = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public static readonly string SetupExe = Path.Combine(Racine, "002_OctopusSetup", "bin", Configuration(), "net48", "OctopusSetup.exe");

        private static string Configuration()
        {
            return new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
        }

        /// <summary>Lance un programme construit sous mono, l'entree donnee sur stdin (octets), et attend sa fin.</summary>
        public static Sortie Lancer(string exe, byte[] entree, params string[] arguments)
        {
            ProcessStartInfo si = new ProcessStartInfo("mono");
            StringBuilder a = new StringBuilder("\"" + exe + "\"");
            foreach (string x in arguments) a.Append(" \"").Append(x).Append('"');
            si.Arguments = a.ToString();
            si.UseShellExecute = false;
            si.RedirectStandardInput = true; si.RedirectStandardOutput = true; si.RedirectStandardError = true;
            si.StandardOutputEncoding = Encoding.UTF8; si.StandardErrorEncoding = Encoding.UTF8;
            si.EnvironmentVariables["PATH"] = Path.Combine(Racine, "stubs") + ":" + Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".dotnet", "tools") + ":" + Environment.GetEnvironmentVariable("PATH");
            si.EnvironmentVariables["LANG"] = "C.UTF-8";
            StringBuilder texte = new StringBuilder();
            using (Process p = new Process())
            {
                p.StartInfo = si;
                p.OutputDataReceived += (o, e) => { if (e.Data != null) lock (texte) texte.AppendLine(e.Data); };
                p.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (texte) texte.AppendLine(e.Data); };
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                if (entree != null) p.StandardInput.BaseStream.Write(entree, 0, entree.Length);
                p.StandardInput.Close();
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(exe + " n'a pas fini en deux minutes :\n" + texte); }
                p.WaitForExit();
                lock (texte) return new Sortie { Code = p.ExitCode, Texte = texte.ToString() };
            }
        }

        public static Sortie Installeur(byte[] entree, params string[] arguments)
        {
            return Lancer(SetupExe, entree, arguments);
        }
    }
}
