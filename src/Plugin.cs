/*
 * Entry point loaded by BepInEx. It binds the settings, applies every Harmony patch in the
 * assembly, then builds and registers through REPOLib each item whose config switch is on.
 * Register contains a failing builder so the remaining items still load.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace BrilaNex
{
    [BepInPlugin(Plugin.Guid, Plugin.Name, Plugin.Version)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "BrilaNex";
        public const string Name = "BrilaNex";
        public const string Version = "1.0.0";
        /// <summary>
        /// Set in Awake before anything else logs; null until then.
        /// </summary>
        internal static ManualLogSource Log { get; private set; } = null!;

        private void Awake()
        {
            Log = Logger;
            Settings.Bind(Config);
            // All patches are applied before any item is built.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            if (Settings.EnemyCompassEnabled.Value)
            {
                Register("Pocket Enemy Compass", CompassItemBuilder.BuildEnemy);
            }
            else
            {
                Log.LogInfo("Pocket Enemy Compass is switched off in the config.");
            }
            if (Settings.ExtractionCompassEnabled.Value)
            {
                Register("Pocket Extraction Compass", CompassItemBuilder.BuildExtraction);
            }
            else
            {
                Log.LogInfo("Pocket Extraction Compass is switched off in the config.");
            }
            if (Settings.MonocleEnabled.Value)
            {
                Register("All-Seeing Monocle", MonocleBuilder.Build);
            }
            else
            {
                Log.LogInfo("All-Seeing Monocle is switched off in the config.");
            }
            if (Settings.DecoyBearEnabled.Value)
            {
                Register("Decoy Bear", DecoyBearBuilder.Build);
            }
            else
            {
                Log.LogInfo("Decoy Bear is switched off in the config.");
            }

            Log.LogInfo($"{Name} {Version} loaded.");
        }

        /// <summary>
        /// A builder that throws or returns null is logged and skipped. Otherwise the prefab's
        /// ItemAttributes goes to REPOLib, and a null result is logged as a refusal.
        /// </summary>
        private static void Register(string displayName, System.Func<GameObject> build)
        {
            GameObject prefab = null;
            try
            {
                prefab = build();
            }
            catch (System.Exception e)
            {
                Log.LogError($"Building the {displayName} failed: {e}");
            }
            if (prefab == null)
            {
                Log.LogError($"{displayName} could not be built; it will not be available.");
                return;
            }
            var registered = Items.RegisterItem(prefab.GetComponent<ItemAttributes>());
            if (registered == null)
            {
                Log.LogError($"REPOLib refused to register the {displayName}.");
                return;
            }

            Log.LogInfo($"{displayName} registered.");
        }
    }
}
