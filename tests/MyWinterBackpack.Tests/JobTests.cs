// One test a job of the plugin, driven through the host as a player would drive the game.
using System;
using System.IO;
using System.Linq;
using BackpackMod;
using BigGustave;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// The stand-in world is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test builds a new Host over a shared static world, so Dispose must clear that world before
/// the next test builds its own.
/// </summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// Keys and their order match what the plugin writes, since tests compare the cfg file text
    /// exactly.
    /// </summary>
    private const string DefaultCfg = "MaxItems=12\nPickupDistance=3.0\nKeyPickup=E\nKeyDropAll=F6\nKeyDropSelected=F\nKeyToggleGui=Tab\n";
    private static readonly string Cfg = Path.Combine(AppContext.BaseDirectory, "MyWinterBackpack.cfg");
    private static readonly string Icons = Path.Combine(AppContext.BaseDirectory, "Icons");
    /// <summary>
    /// Collects everything written to the console, including plugin log lines and "[sound]" lines,
    /// so tests can search it.
    /// </summary>
    private readonly StringWriter _output = new StringWriter();
    private Host _host;

    public JobTests() { Console.SetOut(_output); }

    public void Dispose()
    {
        // Destroys every GameObject, including the plugin manager, so a following test starts with
        // no objects or patches left over.
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>()) Object.Destroy(go);
    }

    private void Start(string cfg)
    {
        // A null cfg removes the file so the plugin has to create one with its defaults.
        if (cfg == null) File.Delete(Cfg);
        else File.WriteAllText(Cfg, cfg);
        _host = new Host();
    }

    private void StartInGame(string cfg = DefaultCfg)
    {
        Start(cfg);
        // Enters the game scene and presses Tab, so each in-game test starts with the backpack
        // panel open.
        _host.Run("scene GAME");
        _host.Run("key Tab");
    }

    private void PickUp(string item)
    {
        _host.Run("look " + item);
        _host.Run("key E");
    }

    /// <summary>
    /// Returns the row Texts under "List" in hierarchy order; the tests assume one Text per row,
    /// holding the item name.
    /// </summary>
    private static Text[] RowNames() { return GameObject.Find("List").GetComponentsInChildren<Text>(); }

    /// <summary>
    /// Compares with a 0.001 tolerance because positions and velocities come from float products of
    /// the camera vectors.
    /// </summary>
    private static bool Near(Vector3 a, Vector3 b) { return (a - b).magnitude < 0.001f; }

    [Fact]
    public void Load_WritesDefaultsWhenCfgIsMissing_KeepsDefaultForBadValue_UnpatchesOnDestroy()
    {
        Start(DefaultCfg);
        // Destroying the first manager removes its patches, and deleting Icons makes the next
        // start prove it recreates the folder.
        Object.Destroy(_host.Manager);
        if (Directory.Exists(Icons)) Directory.Delete(Icons, true);

        Start(null);

        Assert.Equal(DefaultCfg, File.ReadAllText(Cfg));
        Assert.True(Directory.Exists(Icons));
        Assert.Contains("Backpack 1.5 initialized", _output.ToString());
        // The patches exist only while a manager lives; destroying it at the next step must remove
        // them under the same Harmony id.
        Assert.True(Harmony.HasAnyPatches("com.zenlarex.mywinterbackpack"));
        Object.Destroy(_host.Manager);
        Assert.False(Harmony.HasAnyPatches("com.zenlarex.mywinterbackpack"));

        // "abc" cannot be parsed, so PickupDistance keeps its default of 3.0 while the valid
        // MaxItems=5 is read.
        Start("MaxItems=5\nPickupDistance=abc\n");

        Assert.Equal(5, ModConfig.MaxItems);
        Assert.Equal(3.0f, ModConfig.PickupDistance);
    }

    [Fact]
    public void MenuButton_IsACreditsCloneWithoutFsm_HoverShrinksAndSounds_DownOpensSettings()
    {
        Start(DefaultCfg);
        GameObject button = GameObject.Find("ButtonBackpack");
        Transform gfx = button.transform.Find("GFX");

        Assert.Equal("BACKPACK PREFS", gfx.GetComponent<TextMesh>().text);
        Assert.Equal("BACKPACK PREFS", gfx.Find("GFXShadow").GetComponent<TextMesh>().text);
        // The menu button is a clone of ButtonCredits with its PlayMakerFSM removed, while the
        // original keeps its own.
        Assert.Null(button.GetComponent("PlayMakerFSM"));
        Assert.NotNull(GameObject.Find("ButtonCredits").GetComponent("PlayMakerFSM"));
        Assert.Equal(0.637f, button.GetComponent<BoxCollider>().size.x);

        _host.Run("mouse enter ButtonBackpack");
        // Hovering scales GFX to 0.9; the comparison uses 4 decimals because the scale is a float.
        Assert.Equal(0.9f, gfx.localScale.x, 4);
        Assert.Contains("[sound] bolt_screw", _output.ToString());
        _host.Run("mouse exit ButtonBackpack");
        Assert.Equal(1f, gfx.localScale.x);
        Assert.Null(GameObject.Find("Text_SETTINGS"));
        _host.Run("mouse down ButtonBackpack");
        Assert.Contains("[sound] buy", _output.ToString());
        Assert.NotNull(GameObject.Find("Text_SETTINGS"));
    }

    [Fact]
    public void Settings_SlidersAndRebindChangeTheValues_SaveAndCloseWritesTheCfg()
    {
        Start(DefaultCfg);
        _host.Run("mouse down ButtonBackpack");

        // Max Items is a whole-number slider, so 4.6 rounds to 5, while Pickup Dist keeps 4.5 as
        // given.
        _host.Run("slide 4.6 Slider_Max Items:");
        _host.Run("slide 4.5 Slider_Pickup Dist:");
        Assert.Equal("Max Items: 5", GameObject.Find("Lbl_Max Items:").GetComponent<Text>().text);
        Assert.Equal("Pickup Dist: 4.5", GameObject.Find("Lbl_Pickup Dist:").GetComponent<Text>().text);

        Text key = GameObject.Find("Btn_E").GetComponentInChildren<Text>();
        _host.Run("click Btn_E");
        Assert.Equal("...", key.text);
        // Clearing the output first ensures the "buy" sound checked below comes from the rebind
        // and not from the earlier mouse down.
        _output.GetStringBuilder().Clear();
        _host.Run("key G");
        Assert.Equal("G", key.text);
        Assert.Contains("[sound] buy", _output.ToString());

        _host.Run("click Btn_SAVE & CLOSE");
        Assert.Null(GameObject.Find("Text_SETTINGS"));
        // After the rebind, the saved file differs from the defaults only in MaxItems,
        // PickupDistance and KeyPickup.
        Assert.Equal("MaxItems=5\nPickupDistance=4.5\nKeyPickup=G\nKeyDropAll=F6\nKeyDropSelected=F\nKeyToggleGui=Tab\n", File.ReadAllText(Cfg));
    }

    [Fact]
    public void Panel_ListsStoredItems_WheelMovesTheYellowSelection_MenuKeyCloses()
    {
        StartInGame();
        Assert.Equal("BACKPACK", GameObject.Find("Title").GetComponent<Text>().text);

        PickUp("beer case(itemx)");
        PickUp("sausages(item1)");
        // Rows follow pickup order, and the first row starts out selected in yellow.
        Assert.Equal(new[] { "beer case(itemx)", "sausages(item1)" }, RowNames().Select(t => t.text));
        Assert.NotNull(GameObject.Find("Row_1").GetComponentInChildren<RawImage>().texture);
        Assert.Equal(Color.yellow, RowNames()[0].color);

        _host.Run("scroll -1");
        Assert.Equal(new[] { Color.white, Color.yellow }, RowNames().Select(t => t.color));
        // A second scroll at the last row leaves the selection there instead of wrapping back to
        // row 0.
        _host.Run("scroll -1");
        Assert.Equal(Color.yellow, RowNames()[1].color);

        _host.Run("key Tab");
        // GameObject.Find gives null once Tab has closed the panel.
        Assert.Null(GameObject.Find("Backpack_Panel"));
    }

    [Fact]
    public void PickUp_StoresOnlyPickableItemsInReach_UpToMaxItems()
    {
        StartInGame(DefaultCfg.Replace("MaxItems=12", "MaxItems=1"));
        GameObject beer = GameObject.Find("beer case(itemx)");

        // With MaxItems=1: "axe" lacks an item suffix, and "radio(itemx)" is out of reach from the
        // start position; the beer case fills the single slot, so the sausages are refused.
        PickUp("axe");
        PickUp("radio(itemx)");
        PickUp("beer case(itemx)");
        PickUp("sausages(item1)");

        Assert.False(beer.activeSelf);
        // A stored item is deactivated and parented under Backpack_Holder.
        Assert.Equal("Backpack_Holder", beer.transform.parent.gameObject.name);
        Assert.True(GameObject.Find("axe").activeSelf);
        Assert.Null(GameObject.Find("radio(itemx)").transform.parent);
        Assert.Null(GameObject.Find("sausages(item1)").transform.parent);
        Assert.Equal(new[] { "beer case(itemx)" }, RowNames().Select(t => t.text));
    }

    [Fact]
    public void Drop_SelectedWithPanelOpen_LastWithPanelClosed_AllWithDropAll()
    {
        StartInGame();
        GameObject beer = GameObject.Find("beer case(itemx)"), sausages = GameObject.Find("sausages(item1)");
        Transform camera = Camera.main.transform;
        PickUp("beer case(itemx)");
        PickUp("sausages(item1)");
        _host.Run("scroll -1");
        // With the panel open, F drops the selected row, here row 1, which holds the sausages.
        _host.Run("key F");

        Assert.True(sausages.activeSelf);
        Assert.Null(sausages.transform.parent);
        Assert.Equal("sausages(item1)", sausages.name);
        // The dropped item reappears 1 unit in front of the camera with a physics velocity of
        // forward × 3.
        Assert.True(Near(camera.position + camera.forward * 1f, sausages.transform.position));
        Rigidbody body = sausages.GetComponent<Rigidbody>();
        Assert.False(body.isKinematic);
        Assert.True(body.detectCollisions);
        Assert.True(Near(camera.forward * 3f, body.velocity));
        Assert.Equal(new[] { "beer case(itemx)" }, RowNames().Select(t => t.text));

        PickUp("sausages(item1)");
        _host.Run("key Tab");
        // With the panel closed, F drops the most recently stored item, the sausages, and the beer
        // stays stored.
        _host.Run("key F");
        Assert.True(sausages.activeSelf);
        Assert.False(beer.activeSelf);

        _host.Run("key Tab");
        _host.Run("key F6");
        Assert.True(beer.activeSelf);
        // F6 empties the backpack, and afterwards the panel cannot be found.
        Assert.Null(GameObject.Find("Backpack_Panel"));
    }

    [Fact]
    public void Icons_AreCapturedAndSavedWhenMissing_ReadFromTheIconsFolderWhenThere()
    {
        StartInGame();
        string captured = Path.Combine(Icons, "radio(itemx).png");
        // Deleting the radio's icon forces a capture, while the 3×2 PNG written for the battery
        // must be loaded as is.
        File.Delete(captured);
        File.WriteAllBytes(Path.Combine(Icons, "battery(item2).png"), PngBuilder.Create(3, 2, true).Save());

        PickUp("battery(item2)");
        // Moving the camera to (0, 1.6, 6) brings the radio within pickup reach.
        Camera.main.transform.position = new Vector3(0f, 1.6f, 6f);
        PickUp("radio(itemx)");

        RawImage[] icons = GameObject.Find("List").GetComponentsInChildren<RawImage>();
        Assert.Equal(3, icons[0].texture.width);
        // The captured icon is 256 wide in memory, and the file saved for it is 256 tall.
        Assert.Equal(256, icons[1].texture.width);
        Assert.Equal(256, Png.Open(File.ReadAllBytes(captured)).Height);
    }

    [Fact]
    public void SaveProtection_DropsStoredItemsAtPlayersFeet_OnlyInGame_NotAgainWithinTwoSeconds()
    {
        StartInGame();
        GameObject beer = GameObject.Find("beer case(itemx)");
        PickUp("beer case(itemx)");

        _host.Run("save");
        Assert.True(beer.activeSelf);
        Assert.True(Near(new Vector3(0f, 0.3f, 0f), beer.transform.position));
        // The host's save reaches both patched hooks, yet the drop and its log line happen exactly
        // once.
        Assert.Single(_output.ToString().Split("PRE-SAVE DETECTED").Skip(1));

        PickUp("beer case(itemx)");
        // A second save straight after the first is ignored, so the re-stored beer stays stored;
        // after 3 seconds, the next save drops it.
        ES2Writer.Create("defaultFile.txt", new ES2Settings());
        Assert.False(beer.activeSelf);
        _host.Run("wait 3");
        ES2Writer.Create("defaultFile.txt", new ES2Settings());
        Assert.True(beer.activeSelf);

        PickUp("beer case(itemx)");
        _host.Run("wait 3");
        _host.Run("scene MainMenu");
        // In the MainMenu scene a save leaves stored items where they are.
        _host.Run("save");
        Assert.False(beer.activeSelf);
    }
}
