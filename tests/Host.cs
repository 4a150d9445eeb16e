using System;
using System.IO;
using BrilaNex;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The engine and the plug-in keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrilaNex.Tests
{
    /// <summary>
    /// Plays the host as the example does: a new game, the plug-in loaded as BepInEx loads it (its config
    /// under BepInEx/config in the working folder), and the log it writes kept for the test to read.
    /// </summary>
    internal static class Host
    {
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "brilanex-tests-" + Environment.ProcessId);
        internal static StringWriter Log = new StringWriter();

        internal static string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "BrilaNex.cfg");

        /// <summary>Loads the plug-in afresh; <paramref name="config"/>, when given, is the .cfg written before.</summary>
        internal static Plugin Load(string config = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            Directory.SetCurrentDirectory(Folder);
            File.Delete(ConfigPath);
            if (config != null) File.WriteAllText(ConfigPath, config);
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            ShopManager.ItemsForSale.Clear();
            Log = new StringWriter();
            Console.SetOut(Log);
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin plugin = manager.AddComponent<Plugin>();
            RunManager.StartGame();
            return plugin;
        }

        /// <summary>The plug-in loaded and a level started.</summary>
        internal static void Level(string config = null)
        {
            Load(config);
            RunManager.StartLevel();
        }

        internal static GameObject Buy(string name) => ShopManager.Buy(name);

        internal static void Wait(float seconds) => EngineLoop.Run(seconds);

        /// <summary>What was logged since the last call.</summary>
        internal static string Take()
        {
            string text = Log.ToString();
            Log.GetStringBuilder().Clear();
            return text;
        }

        internal static T Private<T>(object target, string field) => (T)AccessTools.Field(target.GetType(), field).GetValue(target);

        internal static void SetPrivate(object target, string field, object value) => AccessTools.Field(target.GetType(), field).SetValue(target, value);
    }
}
