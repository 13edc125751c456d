// Stand-in for the Unity engine's player: loads the game assembly, calls its [RuntimeInitializeOnLoadMethod]
// methods, then runs the stand-in's player loop until Application.Quit. Commands come from standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RalnoLin.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The game reads its flags through Environment.GetCommandLineArgs().
            Assembly game = Assembly.Load("RalnoLin");
            Type[] types;
            try { types = game.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

            var inits = new List<(RuntimeInitializeLoadType when, MethodInfo method)>();
            const BindingFlags any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Type t in types)
                foreach (MethodInfo m in t.GetMethods(any))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) inits.Add((a.loadType, m));
                }

            // Non-BeforeSceneLoad types all run last here; Unity runs SubsystemRegistration and
            // AfterAssembliesLoaded before scene load.
            PlayerHost.StartInput(Console.In);
            // Before-scene-load methods first, then the after-scene-load ones (Unity's default).
            foreach (var init in inits.OrderBy(i => i.when == RuntimeInitializeLoadType.BeforeSceneLoad ? 0 : 1))
            {
                try { init.method.Invoke(null, null); }
                catch (Exception e) { PlayerHost.LogException(e); }
            }
            PlayerHost.Run();
            Console.Out.Flush();
            // Ends threads the game may have left running (network listeners and the like).
            Environment.Exit(0);
            return 0;
        }
    }
}
