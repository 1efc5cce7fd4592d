/*
 * Entry point for the mod. Awake sets the static Instance, gives ModConfig the logger, makes sure
 * an Icons folder exists next to the plugin assembly, loads the config, creates the core and menu
 * handler, and applies all Harmony patches in the assembly. Update and OnGUI route each frame by
 * scene name, sending MainMenu to MenuHandler and GAME to Core. EmergencyRelease lets other code
 * reach the core through Instance and drop every item at the player's feet.
 */
using UnityEngine;
using BepInEx;
using HarmonyLib;
using System.IO;
using System.Reflection;
using System;

namespace BackpackMod
{
    [BepInPlugin("com.zenlarex.mywinterbackpack", "MyWinterBackpack", "1.5.0")]
    public class MyWinterBackpackPlugin : BaseUnityPlugin
    {
        public static MyWinterBackpackPlugin Instance;
        public BackpackCore Core;
        public MainMenuHandler MenuHandler;
        private float _lastEmergencyDropTime = 0f;
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            // Assigned before ModConfig.Load runs.
            ModConfig.Logger = this.Logger;

            // Setup the icons folder
            try
            {
                string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string iconDir = Path.Combine(pluginFolder, "Icons");
                if (!Directory.Exists(iconDir)) Directory.CreateDirectory(iconDir);
            }
            catch (Exception ex)
            {
                // A folder failure only logs a warning, and startup continues.
                Logger.LogWarning("Could not create Icons folder: " + ex.Message);
            }

            ModConfig.Load();

            Core = new BackpackCore(Logger);
            MenuHandler = new MainMenuHandler(Logger);

            // Apply Harmony patches safely
            try
            {
                _harmony = new Harmony("com.zenlarex.mywinterbackpack");
                _harmony.PatchAll(Assembly.GetExecutingAssembly());
            }
            catch (Exception ex)
            {
                // A patching failure is logged, and the core and menu handler still run without
                // patches.
                Logger.LogError("Harmony patching failed: " + ex.Message);
            }

            Logger.LogInfo("Backpack 1.5 initialized. Have fun and report any bugs :D");
        }

        private void Update()
        {
            string currentScene = Application.loadedLevelName;

            if (currentScene == "MainMenu")
            {
                if (MenuHandler != null) MenuHandler.Update();
            }
            else if (currentScene == "GAME")
            {
                if (Core != null) Core.Update();
            }
        }

        private void OnGUI()
        {
            string currentScene = Application.loadedLevelName;

            if (currentScene == "MainMenu")
            {
                if (MenuHandler != null) MenuHandler.DrawGUI();
            }
            else if (currentScene == "GAME")
            {
                if (Core != null) Core.DrawGUI();
            }
        }

        private void OnDestroy()
        {
            try
            {
                // Removes only the patches registered under this Harmony id.
                if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to unpatch Harmony patches: " + ex.Message);
            }
        }

        public void EmergencyRelease()
        {
            // Calls within 2 s of the last drop are ignored: a drop at 10.0 s blocks calls until
            // 12.0 s, and the timestamp is only updated when a drop actually happens in GAME.
            if (Time.time - _lastEmergencyDropTime < 2.0f) return;
            if (Core != null && Application.loadedLevelName == "GAME")
            {
                _lastEmergencyDropTime = Time.time;
                Logger.LogInfo("!!! PRE-SAVE DETECTED !!! Restoring items to original parents...");
                // true selects the feet drop, with no impulse.
                Core.DropAll(true);
            }
        }
    }
}
