/*
 * Holds the mod's settings as static fields with defaults and stores them as key=value lines in
 * MyWinterBackpack.cfg beside the mod assembly. Load writes a file of defaults when none exists.
 * Otherwise it parses each line on its own, keeping the current value when a line fails and
 * ignoring unknown keys. Save rewrites the whole file from the current fields.
 */
using UnityEngine;
using BepInEx.Logging;
using System.Globalization;
using System.IO;
using System.Reflection;

public static class ModConfig
{
    public static int MaxItems = 12;
    public static float PickupDistance = 3.0f;
    public static KeyCode KeyPickup = KeyCode.E;
    public static KeyCode KeyDropAll = KeyCode.F6;
    public static KeyCode KeyDropSelected = KeyCode.F;
    public static KeyCode KeyToggleGui = KeyCode.Tab;

    public static ManualLogSource Logger;

    private static string GetConfigPath()
    {
        string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        return Path.Combine(dir, "MyWinterBackpack.cfg");
    }

    public static void Load()
    {
        string path = GetConfigPath();
        if (!File.Exists(path))
        {
            Save();
            return;
        }

        try
        {
            string[] lines = File.ReadAllLines(path);
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line)) continue;
                if (!line.Contains("=")) continue;

                // Splitting into at most two parts keeps any later '=' inside the value.
                var split = line.Split(new char[] { '=' }, 2);
                string key = split[0].Trim();
                string val = split.Length > 1 ? split[1].Trim() : "";

                // A bad value on one line is swallowed here so the remaining lines still load.
                try
                {
                    if (key == "MaxItems")
                        MaxItems = int.Parse(val);
                    else if (key == "PickupDistance")
                        PickupDistance = float.Parse(val, CultureInfo.InvariantCulture);
                    else if (key == "KeyPickup")
                        KeyPickup = (KeyCode)System.Enum.Parse(typeof(KeyCode), val);
                    else if (key == "KeyDropAll")
                        KeyDropAll = (KeyCode)System.Enum.Parse(typeof(KeyCode), val);
                    else if (key == "KeyDropSelected")
                        KeyDropSelected = (KeyCode)System.Enum.Parse(typeof(KeyCode), val);
                    else if (key == "KeyToggleGui")
                        KeyToggleGui = (KeyCode)System.Enum.Parse(typeof(KeyCode), val);
                }
                catch { }
            }
        }
        catch (System.Exception ex)
        {
            if (Logger != null) Logger.LogError("Error loading config: " + ex.Message);
        }
    }

    public static void Save()
    {
        try
        {
            // StreamWriter with only a path overwrites any existing file.
            using (StreamWriter sw = new StreamWriter(GetConfigPath()))
            {
                sw.WriteLine("MaxItems=" + MaxItems.ToString());
                // F1 keeps one decimal, so 2.57 is stored as 2.6; the comma swap turns a culture's
                // "2,6" into "2.6" so Load's invariant parse can read it.
                sw.WriteLine("PickupDistance=" + PickupDistance.ToString("F1").Replace(',', '.'));
                sw.WriteLine("KeyPickup=" + KeyPickup.ToString());
                sw.WriteLine("KeyDropAll=" + KeyDropAll.ToString());
                sw.WriteLine("KeyDropSelected=" + KeyDropSelected.ToString());
                sw.WriteLine("KeyToggleGui=" + KeyToggleGui.ToString());
            }
        }
        catch (System.Exception ex)
        {
            if (Logger != null) Logger.LogError("Error saving config: " + ex.Message);
        }
    }
}
