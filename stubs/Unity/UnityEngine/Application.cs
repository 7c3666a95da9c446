// Stand-in for the Unity engine: the running player's facts and its quit.
using System;

namespace UnityEngine
{
    /// <summary>The player: batch mode from EngineLoop.CommandLine, a fixed version, Quit raising quitting.</summary>
    public static class Application
    {
        public static bool isPlaying => true;

        public static bool isBatchMode => Array.IndexOf(EngineLoop.CommandLine ?? Array.Empty<string>(), "-batchmode") >= 0;

        public static string version => "1.0";

        /// <summary>Raised by Quit, after the behaviours' OnApplicationQuit, so the start can stop its loop.</summary>
        public static event Action quitting;

        public static bool IsPlaying(Object obj)
        {
            return true;
        }

        /// <summary>Sends OnApplicationQuit to the live behaviours, then raises quitting; the loop's owner decides when to stop.</summary>
        public static void Quit()
        {
            Debug.Log("[Application] Quit requested.");
            foreach (Object obj in Lifecycle.objects.ToArray())
            {
                if (obj is MonoBehaviour behaviour && !behaviour.destroyed)
                {
                    Lifecycle.Send(behaviour, "OnApplicationQuit");
                }
            }

            quitting?.Invoke();
        }

        /// <summary>No browser here: the address is logged.</summary>
        public static void OpenURL(string url)
        {
            Debug.Log("[Application] OpenURL " + url);
        }
    }
}
