using System;
using System.IO;
using KSPAssets.KSPedia;
using KSPAssets.Loaders;
using UnityEngine;
using UnityEngine.UI;

namespace KSPAssets.Example
{
    /// <summary>
    /// The start: does the engine's part for the scripts, on the engine stand-in, and no more.
    /// Usage: dotnet run --project example -- &lt;game folder&gt; [screen name]
    /// </summary>
    static class Program
    {
        const int MaxFrames = 10000;

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- <game folder> [screen name]");
                return 2;
            }

            // The player's data folder sits inside the game folder, one level deeper on macOS.
            string game = Path.GetFullPath(args[0]);
            Application.dataPath = Path.Combine(game, Application.platform == RuntimePlatform.OSXPlayer ? "Game.app/Contents" : "Game_Data");

            var host = new GameObject("Game");
            host.AddComponent<AssetLoader>();
            host.AddComponent<CodeAssetLoader>();
            var help = host.AddComponent<KSPediaController>();
            AssetLoader.Instance.LoadDefinitions();
            if (!RunFrames())
            {
                return 1;
            }

            if (args.Length > 1)
            {
                if (!help.ShowScreen(args[1]))
                {
                    Console.Error.WriteLine("No help screen named '" + args[1] + "'");
                    return 1;
                }

                if (!RunFrames())
                {
                    return 1;
                }

                foreach (var text in host.GetComponentsInChildren<Text>(true))
                {
                    Console.WriteLine(KSPediaDatabase.Screen.GetComponentURL(host.transform, text.transform) + ": " + text.text);
                }
            }

            return 0;
        }

        /// <summary>
        /// Runs frames until no Start or coroutine is left.
        /// </summary>
        static bool RunFrames()
        {
            for (int frame = 0; frame < MaxFrames; frame++)
            {
                if (!EngineLoop.RunFrame())
                {
                    return true;
                }
            }

            Console.Error.WriteLine("The scripts still run after " + MaxFrames + " frames");
            return false;
        }
    }
}
