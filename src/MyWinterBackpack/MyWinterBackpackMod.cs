/*
 * Entry point called by MelonLoader. On initialization it loads the configuration, creates an
 * Icons folder beside the mod assembly if there is none, and creates the backpack and main-menu
 * handlers. Each frame and each GUI pass is routed by scene name: to the menu handler in MainMenu
 * and to BackpackCore in GAME. EmergencyRelease drops all stored items at the player's feet, at
 * most once every two seconds.
 */
using MelonLoader;
using UnityEngine;
using System.IO;
using System.Reflection;

namespace MyWinterBackpack
{
    public class MyWinterBackpackMod : MelonMod
    {
        /// <summary>
        /// Set in OnInitializeMelon so callers without a reference can reach this instance.
        /// </summary>
        public static MyWinterBackpackMod Instance;
        public BackpackCore Core;
        public MainMenuHandler MenuHandler;
        /// <summary>
        /// Time.time of the last emergency drop that ran. Starting at 0 means any call in the first
        /// two seconds of play is ignored.
        /// </summary>
        private float _lastEmergencyDropTime = 0f;

        public override void OnInitializeMelon()
        {
            Instance = this;
            ModConfig.Load();

            string modDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string iconDir = Path.Combine(modDir, "Icons");
            if (!Directory.Exists(iconDir)) Directory.CreateDirectory(iconDir);

            Core = new BackpackCore(LoggerInstance);
            MenuHandler = new MainMenuHandler(LoggerInstance);

            LoggerInstance.Msg("Backpack 1.5 initialized. Have fun and report any bugs :D");
        }

        public override void OnUpdate()
        {
            string sceneName = Application.loadedLevelName;

            if (sceneName == "MainMenu")
            {
                MenuHandler.Update();
            }
            else if (sceneName == "GAME")
            {
                if (Core != null) Core.Update();
            }
        }

        public override void OnGUI()
        {
            string sceneName = Application.loadedLevelName;

            if (sceneName == "MainMenu")
            {
                MenuHandler.DrawGUI();
            }
            else if (sceneName == "GAME")
            {
                if (Core != null) Core.DrawGUI();
            }
        }


        public void EmergencyRelease()
        {
            if (Time.time - _lastEmergencyDropTime < 2f)
            {
                return;
            }

            if (Core != null && Application.loadedLevelName == "GAME")
            {

                // The timestamp is updated only when a drop actually runs, so a call outside GAME
                // does not start the cooldown.
                _lastEmergencyDropTime = Time.time;
                LoggerInstance.Msg("!!! PRE-SAVE DETECTED !!! Restoring items to original parents...");
                // Passing true selects feet drops, which place items at the player instead of
                // throwing them.
                Core.DropAll(true);
            }
        }
    }
}
