/*
 * Returns an icon texture for a game object, keyed by its name with "(Clone)" removed. It looks
 * first in an in-memory cache, then for a PNG of that name in an Icons folder beside the mod
 * assembly. Failing both, CaptureIcon renders a copy of the object far below the scene with a
 * temporary camera and light, and the result is written to that PNG and cached. Any exception is
 * logged through ModConfig.Logger and yields null.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static class IconManager
{
    /// <summary>
    /// Only successful textures are stored here, so an object whose capture returns null is tried
    /// again on every call; entries are never removed.
    /// </summary>
    private static Dictionary<string, Texture2D> _cache = new Dictionary<string, Texture2D>();
    private static string _folder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Icons");

    public static Texture2D GetIcon(GameObject obj)
    {
        if (obj == null) return null;
        // For example "Axe(Clone)" becomes "Axe", so every spawned copy shares one cache entry and
        // one file name.
        string cleanName = obj.name.Replace("(Clone)", "").Trim();

        if (_cache.ContainsKey(cleanName)) return _cache[cleanName];

        string path = Path.Combine(_folder, cleanName + ".png");
        try
        {
            if (File.Exists(path))
            {
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the dimensions
                // of the PNG.
                Texture2D fileTex = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                byte[] data = File.ReadAllBytes(path);
                // If the file exists but cannot be decoded, control falls through to a fresh
                // capture, which overwrites that file.
                if (fileTex.LoadImage(data))
                {
                    _cache[cleanName] = fileTex;
                    return fileTex;
                }
            }

            Texture2D screenshotTex = CaptureIcon(obj);
            if (screenshotTex != null)
            {
                byte[] pngData = screenshotTex.EncodeToPNG();
                File.WriteAllBytes(path, pngData);
                _cache[cleanName] = screenshotTex;
                return screenshotTex;
            }
        }
        catch (Exception e)
        {
            if (ModConfig.Logger != null) ModConfig.Logger.LogError("IconManager error: " + e.Message);
        }

        return null;
    }

    private static Texture2D CaptureIcon(GameObject target)
    {
        // Works on a copy so the real object is not moved; its scripts are disabled so they cannot
        // react to the new position.
        GameObject clone = UnityEngine.Object.Instantiate(target);

        var behaviours = clone.GetComponentsInChildren<MonoBehaviour>();
        foreach (var b in behaviours) b.enabled = false;

        // The copy is placed at y = -9000 and lit and filmed there, away from the visible scene.
        Vector3 stagePos = new Vector3(0, -9000, 0);
        clone.transform.position = stagePos;

        // Activated in case the source object was inactive, which would leave the copy invisible
        // to the camera.
        clone.SetActive(true);

        GameObject camObj = new GameObject("IconCam");
        Camera cam = camObj.AddComponent<Camera>();
        cam.backgroundColor = new Color(0, 0, 0, 0);
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.fieldOfView = 30f;
        // With the camera about 1.04 units from the object, a far clip of 10 keeps most other
        // geometry out of the shot.
        cam.farClipPlane = 10f;
        cam.nearClipPlane = 0.1f;

        camObj.transform.position = stagePos + new Vector3(0.6f, 0.6f, 0.6f);
        camObj.transform.LookAt(stagePos);

        GameObject lightObj = new GameObject("IconLight");
        Light l = lightObj.AddComponent<Light>();
        l.type = LightType.Point;
        l.range = 10f;
        l.intensity = 2.0f;
        lightObj.transform.position = camObj.transform.position;

        RenderTexture rt = new RenderTexture(256, 256, 24, RenderTextureFormat.ARGB32);
        cam.targetTexture = rt;
        cam.Render();

        // ReadPixels copies from whichever RenderTexture is active, so rt must be made active
        // first and is reset afterwards.
        RenderTexture.active = rt;
        Texture2D result = new Texture2D(256, 256, TextureFormat.ARGB32, false);
        result.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
        result.Apply();

        RenderTexture.active = null;
        cam.targetTexture = null;

        // DestroyImmediate removes the camera, light and copy in this same call, so none of them
        // is drawn in a later frame.
        UnityEngine.Object.DestroyImmediate(rt);
        UnityEngine.Object.DestroyImmediate(camObj);
        UnityEngine.Object.DestroyImmediate(lightObj);
        UnityEngine.Object.DestroyImmediate(clone);

        return result;
    }
}
