using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace RalnoLin.Tests
{
    // Chaque exécution des tests a ses propres dossiers de données (lus une fois par le moteur).
    static class TestEnv
    {
        /// <summary>
        /// A new GUID per process, so no two test runs share data folders.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ralnolin-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// A module initializer runs before any test in the assembly, so the variables are set
        /// before the engine reads them.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("RALNOLIN_DATA", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("RALNOLIN_CACHE", Path.Combine(Root, "cache"));
            Environment.SetEnvironmentVariable("RALNOLIN_APP", Path.Combine(Root, "app", "RalnoLin_Data"));
            // Un jeu démarré dans le processus des tests prend la langue du système : le français du code.
            Environment.SetEnvironmentVariable("LC_ALL", "fr_FR.UTF-8");
        }

        public static string NewDir()
        {
            string d = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
