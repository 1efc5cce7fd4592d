/*
 * Two Harmony prefixes call MyWinterBackpackPlugin.Instance.EmergencyRelease just before the game
 * saves. One targets ES2Writer.Create(string, ES2Settings), found by name at runtime. The other
 * runs on every PlayMaker state entry and acts only for states named "Save all" or "Save" on
 * objects whose name contains "SAVEGAME".
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using BackpackMod;

[HarmonyPatch]
public static class Patch_ES2_Save
{
    static MethodBase TargetMethod()
    {
        Type writer = AccessTools.TypeByName("ES2Writer");
        if (writer == null) return null;
        return AccessTools.Method(writer, "Create", new Type[] { typeof(string), AccessTools.TypeByName("ES2Settings") });
    }

    public static void Prefix()
    {
        if (MyWinterBackpackPlugin.Instance != null)
            MyWinterBackpackPlugin.Instance.EmergencyRelease();
    }
}

[HarmonyPatch(typeof(HutongGames.PlayMaker.FsmState), "OnEnter")]
public static class Patch_FSM_Save
{
    public static void Prefix(HutongGames.PlayMaker.FsmState __instance)
    {
        // This prefix runs for every FSM state that is entered, so it filters by name before
        // calling into the plugin.
        if (__instance == null || __instance.Fsm == null) return;

        string stateName = __instance.Name;
        string goName = __instance.Fsm.GameObject.name;

        if (stateName == "Save all" || stateName == "Save")
        {
            if (goName.Contains("SAVEGAME"))
            {
                if (MyWinterBackpackPlugin.Instance != null)
                    MyWinterBackpackPlugin.Instance.EmergencyRelease();
            }
        }
    }
}
