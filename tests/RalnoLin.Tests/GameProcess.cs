/*
 * Runs the built game (Player.dll under dotnet) as a child process. Its data, cache and app
 * folders sit under Root, and the locale is fixed. Standard output and error are gathered into one
 * buffer by asynchronous read events. Send writes command lines to standard input, and WaitFor and
 * Screen poll the buffer until text appears or time runs out. Screen relies on the game answering
 * a "screen" command with a block between "--- screen" and "--- end". Dispose kills the process
 * tree if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace RalnoLin.Tests
{
    /// <summary>
    /// Le jeu lancé comme un joueur le lance (le programme hôte), dans un processus à lui, avec ses propres
    /// dossiers de données ; on lui écrit des commandes sur l'entrée standard et on lit ce qu'il imprime.
    /// </summary>
    public sealed class GameProcess : IDisposable
    {
        public readonly string Root;
        readonly Process proc;
        readonly StringBuilder output = new StringBuilder();

        public GameProcess(string args = "", string root = null, string lang = "fr_FR.UTF-8", IDictionary<string, string> env = null)
        {
            // Root is either given by the caller, so several runs can share the same saved data,
            // or a fresh folder.
            Root = root ?? TestEnv.NewDir();
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Player.dll") + "\" " + args)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8
            };
            psi.Environment["RALNOLIN_DATA"] = Path.Combine(Root, "data");
            psi.Environment["RALNOLIN_CACHE"] = Path.Combine(Root, "cache");
            psi.Environment["RALNOLIN_APP"] = Path.Combine(Root, "app", "RalnoLin_Data");
            // LANG and LC_ALL get the same value. The tests parse numbers written with a decimal
            // comma under the default French locale.
            psi.Environment["LANG"] = lang;
            psi.Environment["LC_ALL"] = lang;
            // Extra variables are applied last and override the values above.
            if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
            proc = Process.Start(psi);
            // The handlers run on other threads, so the buffer is locked. Output and error lines
            // are interleaved in arrival order.
            proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
        }

        /// <summary>
        /// Returns a copy of the buffer taken under the lock.
        /// </summary>
        public string Output { get { lock (output) return output.ToString(); } }

        public void Send(params string[] lines)
        {
            foreach (string l in lines) proc.StandardInput.WriteLine(l);
            proc.StandardInput.Flush();
        }

        /// <summary>Attend que la sortie contienne text (au plus seconds secondes).</summary>
        public bool WaitFor(string text, double seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (Output.Contains(text)) return true;
                // Once the process has exited, a short sleep lets the last lines arrive through
                // the handlers before the final check.
                if (proc.HasExited) { Thread.Sleep(200); return Output.Contains(text); }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>Le dernier écran demandé par la commande screen, après la marque donnée.</summary>
        public string Screen(double seconds = 20)
        {
            // Only text written after this point is searched, so an earlier screen block can't be
            // returned.
            int from = Output.Length;
            Send("screen");
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                string o = Output;
                int a = o.IndexOf("--- screen", from, StringComparison.Ordinal);
                int b = a < 0 ? -1 : o.IndexOf("--- end", a, StringComparison.Ordinal);
                // The result runs from the "--- screen" marker up to, not including, "--- end". An
                // empty string means no complete block appeared in time.
                if (b > 0) return o.Substring(a, b - a);
                Thread.Sleep(100);
            }
            return "";
        }

        public bool WaitExit(double seconds = 60) { return proc.WaitForExit((int)(seconds * 1000)); }

        public void Dispose()
        {
            // Kill(true) also ends child processes. Errors are ignored, for example when the
            // process exits between the check and the kill.
            try { if (!proc.HasExited) proc.Kill(true); } catch (Exception) { }
            proc.Dispose();
        }
    }
}
