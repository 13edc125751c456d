using System;
using System.Collections;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

namespace RalnoLin
{
    /// <summary>
    /// Recherche d'une version plus récente au démarrage. Le petit fichier de version (1re ligne : la version,
    /// 2e ligne : la page de téléchargement) est lu à l'adresse que donne la variable d'environnement
    /// RALNOLIN_UPDATE_URL ; sans adresse ou sans réponse, rien ne se passe. Ne bloque jamais le démarrage.
    /// </summary>
    public static class UpdateCheck
    {
        public static string NewVersion = "";
        public static string PageUrl = "";

        public static IEnumerator Run(string version)
        {
            string url = Environment.GetEnvironmentVariable("RALNOLIN_UPDATE_URL");
            if (string.IsNullOrEmpty(url)) yield break;
            Task<string> get;
            try { get = new HttpClient { Timeout = TimeSpan.FromSeconds(8) }.GetStringAsync(url); }
            catch (Exception e) { Debug.LogWarning("Vérification de version impossible : " + e.Message); yield break; }
            while (!get.IsCompleted) yield return null;
            if (get.Status != TaskStatus.RanToCompletion) { Debug.LogWarning("Vérification de version : pas de réponse."); yield break; }
            string[] lines = get.Result.Split('\n');
            string v = lines[0].Trim();
            if (Version.TryParse(v, out Version remote) && Version.TryParse(version, out Version mine) && remote > mine)
            {
                NewVersion = v;
                PageUrl = lines.Length > 1 ? lines[1].Trim() : url;
            }
        }
    }
}
