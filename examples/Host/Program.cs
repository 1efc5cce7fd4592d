// The start: does BepInEx's part (a manager object kept across scenes gets the plugin) and the game's
// (the MainMenu and GAME scenes, frames, input and saves), one typed command a line, one frame each.
using System;
using System.Globalization;
using System.Linq;
using BackpackMod;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class Host
{
    /// <summary>
    /// Marked with DontDestroyOnLoad, so it outlives each scene load, which destroys every other
    /// root GameObject.
    /// </summary>
    public readonly GameObject Manager = new GameObject("BepInEx_Manager");

    public Host()
    {
        Object.DontDestroyOnLoad(Manager);
        // AddComponent calls the plugin's Awake at once; its Start waits for the first frame that
        // Run triggers.
        Manager.AddComponent<MyWinterBackpackPlugin>();
        // Builds the menu and runs one 5-second frame, so the plugin's Start runs with the menu
        // already in place.
        Run("scene MainMenu");
    }

    public static void Main()
    {
        Host host = new Host();
        string line;
        while ((line = Console.ReadLine()) != null) host.Run(line);
    }

    public void Run(string line)
    {
        // Splits off the command word only, so for "mouse enter beer case(itemx)" the rest is
        // "enter beer case(itemx)" and keeps its spaces.
        string[] words = line.Trim().Split(' ', 2);
        string rest = words.Length > 1 ? words[1] : "";
        if (words[0] == "") return;
        // A failed or unknown command runs no frame, while "wait" runs a single frame of the given
        // length, for example "wait 1.5" advances Time.time by 1.5.
        if (words[0] != "wait" && !Act(words[0], rest)) return;
        // A frame takes 0.02 s; loading a scene takes the game some seconds.
        Application.RunFrame(words[0] == "wait" ? float.Parse(rest, CultureInfo.InvariantCulture) : words[0] == "scene" ? 5f : 0.02f);
    }

    private static bool Act(string command, string rest)
    {
        // For commands that take an argument before a name, pair[0] is that argument and target is
        // the object's name, which may itself contain spaces.
        string[] pair = rest.Split(' ', 2);
        string target = pair.Length > 1 ? pair[1] : "";
        switch (command)
        {
            // Any other scene name falls through the switch and is reported as unknown.
            case "scene" when rest == "MainMenu" || rest == "GAME":
                Application.LoadLevel(rest);
                if (rest == "MainMenu") BuildMainMenu();
                else BuildGame();
                return true;
            // Enum.TryParse matches the KeyCode name as written, so "key E" works and "key e" is
            // reported as unknown.
            case "key" when Enum.TryParse(rest, out KeyCode key):
                Input.keysDown.Add(key);
                return true;
            case "scroll":
                Input.scrollWheel = float.Parse(rest, CultureInfo.InvariantCulture);
                return true;
            case "look":
                return With<Transform>(rest, t => Camera.main.transform.LookAt(t.position));
            case "mouse" when pair[0] == "enter" || pair[0] == "exit" || pair[0] == "down":
                // Builds the Unity message name from the argument, so "enter" becomes
                // "OnMouseEnter" and "down" becomes "OnMouseDown".
                return With<Transform>(target, t => t.gameObject.SendMessage("OnMouse" + char.ToUpper(pair[0][0]) + pair[0].Substring(1)));
            case "click":
                return With<Button>(rest, b =>
                {
                    // The button becomes the selected object before its listeners run, as a real
                    // click would leave it.
                    if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(b.gameObject);
                    b.onClick.Invoke();
                });
            case "slide":
                return With<Slider>(target, s => s.value = float.Parse(pair[0], CultureInfo.InvariantCulture));
            case "save":
                GameObject saveGame = GameObject.Find("SAVEGAME");
                // Runs the OnEnter of the "Save" state on the SAVEGAME object's FSM, which
                // BuildGame creates only in the GAME scene.
                if (saveGame != null) saveGame.GetComponent<PlayMakerFSM>().Fsm.States.First(s => s.Name == "Save").OnEnter();
                ES2Writer.Create("defaultFile.txt", new ES2Settings());
                return true;
            case "show":
                // Walks every root that is still live, including inactive ones, and prints its
                // whole hierarchy.
                foreach (GameObject root in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null)) Show(root.transform, "");
                return true;
        }
        Console.WriteLine("unknown command: " + (command + " " + rest).Trim());
        return false;
    }

    private static bool With<T>(string name, Action<T> act) where T : Component
    {
        GameObject found = GameObject.Find(name);
        T part = found == null ? null : found.GetComponent<T>();
        if (part == null)
        {
            Console.WriteLine("no " + typeof(T).Name + " named: " + name);
            return false;
        }
        act(part);
        return true;
    }

    private static void Show(Transform t, string indent)
    {
        GameObject go = t.gameObject;
        TextMesh mesh = go.GetComponent<TextMesh>();
        Text text = go.GetComponent<Text>();
        // A TextMesh's text takes precedence over a UI Text when an object has both.
        string shown = mesh != null ? mesh.text : text != null ? text.text : null;
        // Prints a line such as "axe (1.20, 0.20, 1.20)" and adds the scale, "inactive", the
        // quoted text and "yellow" only where they apply.
        Console.WriteLine(indent + go.name + " " + t.position
            + (t.localScale.x != 1f ? " scale " + t.localScale.x.ToString(CultureInfo.InvariantCulture) : "")
            + (go.activeSelf ? "" : " inactive")
            + (shown == null ? "" : " \"" + shown + "\"")
            + (text != null && text.color.Equals(Color.yellow) ? " yellow" : ""));
        for (int i = 0; i < t.childCount; i++) Show(t.GetChild(i), indent + "  ");
    }

    private static void BuildMainMenu()
    {
        // Clips and fonts are not GameObjects, so LoadLevel leaves them alive; this check stops a
        // second menu load from creating them twice.
        if (Resources.FindObjectsOfTypeAll<AudioClip>().Length == 0)
        {
            new AudioClip { name = "bolt_screw" };
            new AudioClip { name = "buy" };
            new Font("FugazOne-Regular");
        }
        GameObject credits = Make("ButtonCredits", Make("Menu", null, Vector3.zero).transform, new Vector3(0.341f, 0.237f, 0f));
        credits.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.079f, 0.1f);
        credits.AddComponent<PlayMakerFSM>();
        GameObject gfx = Make("GFX", credits.transform, Vector3.zero);
        gfx.AddComponent<TextMesh>().text = "CREDITS";
        Make("GFXShadow", gfx.transform, new Vector3(0.005f, -0.005f, 0.001f)).AddComponent<TextMesh>().text = "CREDITS";
    }

    private static void BuildGame()
    {
        Make("PLAYER", null, Vector3.zero);
        GameObject camera = Make("Main Camera", null, new Vector3(0f, 1.6f, 0f));
        // Camera.main returns only a camera whose object is tagged "MainCamera", and the look
        // command depends on it.
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        // Each item gets a 0.4 m box collider, so a ray from the camera at height 1.6 can hit it
        // once the camera looks toward it.
        Item("beer case(itemx)", new Vector3(0f, 0.2f, 2f));
        Item("sausages(item1)", new Vector3(0.8f, 0.2f, 2f));
        Item("battery(item2)", new Vector3(-0.8f, 0.2f, 2f));
        Item("axe", new Vector3(1.2f, 0.2f, 1.2f));
        Item("radio(itemx)", new Vector3(0f, 0.2f, 8f));
        GameObject saveGame = Make("SAVEGAME", null, Vector3.zero);
        Fsm fsm = new Fsm { GameObject = saveGame };
        // The save command looks up the state named "Save", so that name must stay as it is.
        fsm.States = new[] { new FsmState(fsm) { Name = "Save all" }, new FsmState(fsm) { Name = "Save" } };
        saveGame.AddComponent<PlayMakerFSM>().Fsm = fsm;
    }

    private static void Item(string name, Vector3 position)
    {
        GameObject item = Make(name, null, position);
        item.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
        item.AddComponent<Rigidbody>();
    }

    private static GameObject Make(string name, Transform parent, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        // The object is parented without keeping its world position, so the position passed in is
        // relative to the parent.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }
}
