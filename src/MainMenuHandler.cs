/*
 * Adds a "BACKPACK PREFS" button to the main menu by cloning the credits button, and on click
 * builds a uGUI overlay for editing ModConfig values and key bindings. Update must run every
 * frame: it creates the button once the menu is present, keeps the cursor free while the overlay
 * exists, and polls for a key during a rebind. MenuButtonHover on the cloned button handles hover
 * feedback and calls OpenCanvas; SAVE & CLOSE calls ModConfig.Save and then CloseCanvas, which
 * restores the cursor state saved on open. A rebind starts in StartRebind and ends in FinishRebind
 * with the next key Update sees.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using System;
using BepInEx.Logging;

public class MainMenuHandler
{
    private GameObject _canvasObj;
    private GameObject _backpackButton;
    /// <summary>
    /// Set only when OpenCanvas had to create an EventSystem, so CloseCanvas destroys only the one
    /// this class made.
    /// </summary>
    private GameObject _tempEventSystem;

    private bool _isRebinding = false;
    private Text _activeRebindText = null;
    private string _currentRebindKeyName = "";

    /// <summary>
    /// Cursor state captured in OpenCanvas and put back in CloseCanvas.
    /// </summary>
    private CursorLockMode _prevLockMode;
    private bool _prevCursorVisible;

    /// <summary>
    /// Static so MenuButtonHover can play them without a reference to the handler instance.
    /// </summary>
    public static AudioClip HoverSound;
    public static AudioClip ClickSound;

    private ManualLogSource _logger;

    public MainMenuHandler(ManualLogSource logger)
    {
        _logger = logger;
    }

    public void DrawGUI() { }

    public void Update()
    {
        // The null check makes this run once per button; if the button object is destroyed,
        // Unity's == null turns true and it is rebuilt on the next main-menu frame.
        if (_backpackButton == null && Application.loadedLevelName == "MainMenu")
        {
            GameObject creditsBtn = GameObject.Find("ButtonCredits");
            if (creditsBtn != null)
            {
                if (HoverSound == null)
                {
                    // Looks up the two clips by name once, searching all loaded AudioClip objects
                    // rather than only those in the scene.
                    var allClips = Resources.FindObjectsOfTypeAll<AudioClip>();
                    foreach (var clip in allClips)
                    {
                        if (clip.name == "bolt_screw") HoverSound = clip;
                        if (clip.name == "buy") ClickSound = clip;
                    }
                }
                CreateBackpackButton(creditsBtn);
            }
        }

        if (_canvasObj != null)
        {
            // Reasserted every frame while the overlay exists, so any other change to the cursor
            // in between is overridden.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        if (_isRebinding)
        {
            if (Input.anyKeyDown)
            {
                // Scans every KeyCode in enum order; the first one pressed this frame wins and the
                // return stops the scan.
                foreach (KeyCode kcode in Enum.GetValues(typeof(KeyCode)))
                {
                    if (Input.GetKeyDown(kcode))
                    {
                        FinishRebind(kcode);
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clones the credits button so the new one keeps its look, then reshapes it for its own role.
    /// </summary>
    private void CreateBackpackButton(GameObject source)
    {
        GameObject newBtn = UnityEngine.Object.Instantiate(source);
        newBtn.transform.parent = source.transform.parent;
        newBtn.transform.localScale = source.transform.localScale;
        newBtn.transform.localRotation = source.transform.localRotation;
        newBtn.name = "ButtonBackpack";

        // Hard-coded local position relative to the credits button's parent.
        newBtn.transform.localPosition = new Vector3(0.341f, 0.137f, 0f);

        // Fetched by type name, so no compile-time reference to PlayMaker is needed; removing it
        // keeps the copy from running the credits button's own logic.
        var fsm = newBtn.GetComponent("PlayMakerFSM");
        if (fsm != null) UnityEngine.Object.Destroy(fsm);

        Transform gfxRoot = newBtn.transform.Find("GFX");
        if (gfxRoot != null)
        {
            TextMesh tm = gfxRoot.GetComponent<TextMesh>();
            if (tm != null) tm.text = "BACKPACK PREFS";
            Transform gfxShadow = gfxRoot.Find("GFXShadow");
            if (gfxShadow)
            {
                TextMesh tmShadow = gfxShadow.GetComponent<TextMesh>();
                if (tmShadow != null) tmShadow.text = "BACKPACK PREFS";
            }
        }

        BoxCollider collider = newBtn.GetComponent<BoxCollider>();
        if (collider != null)
        {
            // The collider is resized to fit the new label, since the mouse callbacks in
            // MenuButtonHover depend on it.
            collider.center = new Vector3(-0.338f, 0.0005f, 0f);
            collider.size = new Vector3(0.637f, 0.079f, 0.1f);
            collider.isTrigger = true;
        }

        MenuButtonHover script = newBtn.AddComponent<MenuButtonHover>();
        script.Handler = this;

        _backpackButton = newBtn;
    }

    public void OpenCanvas()
    {
        // Guards against building a second overlay while one is open.
        if (_canvasObj != null) return;

        _prevLockMode = Cursor.lockState;
        _prevCursorVisible = Cursor.visible;

        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;

        // uGUI buttons and sliders receive no input without an EventSystem; the temporary one
        // survives scene loads until CloseCanvas destroys it.
        if (EventSystem.current == null)
        {
            _tempEventSystem = new GameObject("Mod_EventSystem");
            UnityEngine.Object.DontDestroyOnLoad(_tempEventSystem);
            EventSystem es = _tempEventSystem.AddComponent<EventSystem>();
            es.sendNavigationEvents = true;
            es.pixelDragThreshold = 5;
            _tempEventSystem.AddComponent<StandaloneInputModule>();
        }

        _canvasObj = new GameObject("BackpackSettingsCanvas");
        UnityEngine.Object.DontDestroyOnLoad(_canvasObj);
        Canvas c = _canvasObj.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay above overlay canvases with lower orders.
        c.sortingOrder = 20000;
        _canvasObj.AddComponent<CanvasScaler>();

        GraphicRaycaster raycaster = _canvasObj.AddComponent<GraphicRaycaster>();
        // No 2D or 3D objects are allowed to block clicks on the overlay.
        raycaster.blockingObjects = GraphicRaycaster.BlockingObjects.None;

        GameObject panel = new GameObject("Panel");
        panel.transform.SetParent(_canvasObj.transform, false);
        Image bg = panel.AddComponent<Image>();
        bg.color = new Color(0.1f, 0.1f, 0.1f, 0.98f);
        // The panel keeps its default centre anchors, so child positions below are offsets from
        // its centre, from +220 for the title down to -210 for the button.
        panel.GetComponent<RectTransform>().sizeDelta = new Vector2(400, 520);

        Font arial = Resources.GetBuiltinResource<Font>("Arial.ttf");

        CreateText(panel, "SETTINGS", 0, 220, 28, arial, FontStyle.Bold);

        // The cast to int drops nothing because CreateLabelAndSlider turns on whole numbers for
        // labels without "Dist".
        CreateLabelAndSlider(panel, "Max Items:", ModConfig.MaxItems, 1, 30, 150, arial, (val) => { ModConfig.MaxItems = (int)val; });
        CreateLabelAndSlider(panel, "Pickup Dist:", ModConfig.PickupDistance, 1.0f, 10.0f, 90, arial, (val) => { ModConfig.PickupDistance = val; });

        // Rebind rows are spaced 50 units apart, from y = 30 down to y = -120.
        CreateRebindRow(panel, "Pickup Key:", "KeyPickup", ModConfig.KeyPickup, 30, arial);
        CreateRebindRow(panel, "Drop Key:", "KeyDropSelected", ModConfig.KeyDropSelected, -20, arial);
        CreateRebindRow(panel, "Drop All:", "KeyDropAll", ModConfig.KeyDropAll, -70, arial);
        CreateRebindRow(panel, "Menu Key:", "KeyToggleGui", ModConfig.KeyToggleGui, -120, arial);

        // Save runs before CloseCanvas so the file holds the values edited in this session.
        CreateButton(panel, "SAVE & CLOSE", 0, -210, 180, 50, arial, () => { ModConfig.Save(); CloseCanvas(); });
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame, but the fields are cleared at once so Update
    /// stops forcing the cursor immediately.
    /// </summary>
    public void CloseCanvas()
    {
        if (_canvasObj != null)
        {
            UnityEngine.Object.Destroy(_canvasObj);
            _canvasObj = null;
        }

        if (_tempEventSystem != null)
        {
            UnityEngine.Object.Destroy(_tempEventSystem);
            _tempEventSystem = null;
        }

        try
        {
            Cursor.visible = _prevCursorVisible;
            Cursor.lockState = _prevLockMode;
        }
        catch { }

        // Clears a pending rebind so a key pressed after closing is not taken as a new binding.
        _isRebinding = false;
    }

    /// <summary>
    /// Creates a 300x40 white, centred label positioned relative to the parent's centre.
    /// </summary>
    private void CreateText(GameObject parent, string content, float x, float y, int size, Font font, FontStyle style = FontStyle.Normal)
    {
        GameObject textObj = new GameObject("Text_" + content);
        textObj.transform.SetParent(parent.transform, false);
        Text t = textObj.AddComponent<Text>();
        t.font = font;
        t.text = content;
        t.fontSize = size;
        t.alignment = TextAnchor.MiddleCenter;
        t.fontStyle = style;
        t.color = Color.white;
        RectTransform rt = textObj.GetComponent<RectTransform>();
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(300, 40);
    }

    /// <summary>
    /// Builds a Slider hierarchy by hand: a background Image on the slider, a Fill Area with Fill,
    /// and a HandleArea with Handle, both areas stretched and inset by 10 units of width. The label
    /// sits 15 units above y and the slider 10 below. Labels containing "Dist" get fractional
    /// values shown with one decimal; others are whole numbers.
    /// </summary>
    private void CreateLabelAndSlider(GameObject parent, string label, float value, float min, float max, float y, Font font, UnityAction<float> onValChange)
    {
        GameObject lblObj = new GameObject("Lbl_" + label);
        lblObj.transform.SetParent(parent.transform, false);
        Text txt = lblObj.AddComponent<Text>();
        txt.font = font;
        txt.fontSize = 18;
        txt.alignment = TextAnchor.MiddleCenter;
        txt.color = Color.white;
        RectTransform lblRt = lblObj.GetComponent<RectTransform>();
        lblRt.anchoredPosition = new Vector2(0, y + 15);
        lblRt.sizeDelta = new Vector2(300, 30);

        GameObject sliderObj = new GameObject("Slider_" + label);
        sliderObj.transform.SetParent(parent.transform, false);
        RectTransform slRt = sliderObj.AddComponent<RectTransform>();
        slRt.anchoredPosition = new Vector2(0, y - 10);
        slRt.sizeDelta = new Vector2(280, 25);

        Image bgImg = sliderObj.AddComponent<Image>();
        bgImg.color = new Color(0.2f, 0.2f, 0.2f);

        GameObject fillArea = new GameObject("Fill Area");
        fillArea.transform.SetParent(sliderObj.transform, false);
        RectTransform fillAreaRt = fillArea.AddComponent<RectTransform>();
        fillAreaRt.anchorMin = Vector2.zero; fillAreaRt.anchorMax = Vector2.one;
        fillAreaRt.sizeDelta = new Vector2(-10, 0);

        GameObject fill = new GameObject("Fill");
        fill.transform.SetParent(fillArea.transform, false);
        Image fillImg = fill.AddComponent<Image>();
        fillImg.color = Color.yellow;
        RectTransform fillRt = fill.GetComponent<RectTransform>();
        fillRt.anchorMin = Vector2.zero; fillRt.anchorMax = Vector2.one;
        fillRt.sizeDelta = Vector2.zero;

        GameObject handleArea = new GameObject("HandleArea");
        handleArea.transform.SetParent(sliderObj.transform, false);
        RectTransform handleAreaRt = handleArea.AddComponent<RectTransform>();
        handleAreaRt.anchorMin = Vector2.zero; handleAreaRt.anchorMax = Vector2.one;
        handleAreaRt.sizeDelta = new Vector2(-10, 0);

        GameObject handle = new GameObject("Handle");
        handle.transform.SetParent(handleArea.transform, false);
        Image handleImg = handle.AddComponent<Image>();
        handleImg.color = Color.white;
        RectTransform hRt = handle.GetComponent<RectTransform>();
        hRt.sizeDelta = new Vector2(20, 0);

        Slider sl = sliderObj.AddComponent<Slider>();
        sl.targetGraphic = handleImg;
        sl.fillRect = fillRt;
        sl.handleRect = hRt;
        // Range is set before value because Slider clamps to its current range; with the default 0
        // to 1 range, MaxItems 12 would be clamped to 1.
        sl.minValue = min;
        sl.maxValue = max;
        sl.wholeNumbers = !label.Contains("Dist");
        sl.value = value;
        sl.direction = Slider.Direction.LeftToRight;

        // For example "Pickup Dist: 3.0" or "Max Items: 12".
        txt.text = label + " " + (label.Contains("Dist") ? value.ToString("F1") : value.ToString("0"));

        // Added after the initial value is assigned, so setting up the slider does not write back
        // to ModConfig.
        sl.onValueChanged.AddListener((v) =>
        {
            onValChange(v);
            txt.text = label + " " + (label.Contains("Dist") ? v.ToString("F1") : v.ToString("0"));
        });
    }

    /// <summary>
    /// Label on the left at x = -90 and a button on the right at x = 90 showing the current key;
    /// the click closure captures configKeyName, which FinishRebind matches.
    /// </summary>
    private void CreateRebindRow(GameObject parent, string label, string configKeyName, KeyCode currentKey, float y, Font font)
    {
        CreateText(parent, label, -90, y, 16, font);
        CreateButton(parent, currentKey.ToString(), 90, y, 140, 35, font, () => StartRebind(configKeyName));
    }

    /// <summary>
    /// A grey button that lightens on hover, turns yellow when pressed, and has a child Text
    /// stretched across it.
    /// </summary>
    private void CreateButton(GameObject parent, string label, float x, float y, float w, float h, Font font, UnityAction onClick)
    {
        GameObject btnObj = new GameObject("Btn_" + label);
        btnObj.transform.SetParent(parent.transform, false);
        Image img = btnObj.AddComponent<Image>();
        img.color = new Color(0.35f, 0.35f, 0.35f);
        Button b = btnObj.AddComponent<Button>();
        ColorBlock cb = b.colors;
        cb.highlightedColor = new Color(0.5f, 0.5f, 0.5f);
        cb.pressedColor = Color.yellow;
        cb.colorMultiplier = 1.0f;
        b.colors = cb;
        b.onClick.AddListener(onClick);

        RectTransform rt = btnObj.GetComponent<RectTransform>();
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);

        GameObject txtObj = new GameObject("Text");
        txtObj.transform.SetParent(btnObj.transform, false);
        Text t = txtObj.AddComponent<Text>();
        t.font = font;
        t.text = label;
        t.fontSize = 14;
        t.alignment = TextAnchor.MiddleCenter;
        t.color = Color.white;
        RectTransform tRt = txtObj.GetComponent<RectTransform>();
        tRt.anchorMin = Vector2.zero; tRt.anchorMax = Vector2.one;
        tRt.sizeDelta = Vector2.zero;
    }

    /// <summary>
    /// A second click while a rebind is pending is ignored. The text to mark is found through the
    /// EventSystem's selected object, which is the button just clicked, since uGUI selects a
    /// Selectable when it is pressed.
    /// </summary>
    private void StartRebind(string keyName)
    {
        if (_isRebinding) return;
        _currentRebindKeyName = keyName;
        _isRebinding = true;

        if (EventSystem.current != null)
        {
            GameObject go = EventSystem.current.currentSelectedGameObject;
            if (go != null)
            {
                _activeRebindText = go.GetComponentInChildren<Text>();
                if (_activeRebindText != null)
                {
                    _activeRebindText.text = "...";
                    _activeRebindText.color = Color.yellow;
                }
            }
        }
    }

    /// <summary>
    /// Names not in the switch change no setting. New keys live only in ModConfig's static fields
    /// until ModConfig.Save runs.
    /// </summary>
    private void FinishRebind(KeyCode newKey)
    {
        if (!_isRebinding) return;
        switch (_currentRebindKeyName)
        {
            case "KeyPickup": ModConfig.KeyPickup = newKey; break;
            case "KeyDropSelected": ModConfig.KeyDropSelected = newKey; break;
            case "KeyDropAll": ModConfig.KeyDropAll = newKey; break;
            case "KeyToggleGui": ModConfig.KeyToggleGui = newKey; break;
        }
        if (_activeRebindText != null)
        {
            _activeRebindText.text = newKey.ToString();
            _activeRebindText.color = Color.white;
        }

        _isRebinding = false;
        _activeRebindText = null;
        _currentRebindKeyName = "";

        // Plays the clip at the world origin.
        if (ClickSound != null)
            AudioSource.PlayClipAtPoint(ClickSound, Vector3.zero);
    }
}

/// <summary>
/// Sits on the cloned 3D menu button; Unity sends the OnMouse callbacks through the button's
/// collider.
/// </summary>
public class MenuButtonHover : MonoBehaviour
{
    public MainMenuHandler Handler;
    private AudioSource audioSource;
    private Transform gfxTransform;
    private Vector3 originalScale;

    void Start()
    {
        // The scale of the GFX child is stored so hover can shrink it and exit can restore it
        // exactly.
        gfxTransform = transform.Find("GFX");
        if (gfxTransform != null)
            originalScale = gfxTransform.localScale;
        else
            originalScale = transform.localScale;

        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        // A spatial blend of 0 plays the sounds fully 2D, at the same volume wherever the button
        // is.
        audioSource.spatialBlend = 0.0f;
    }

    void OnMouseEnter()
    {
        // Shrinks the graphics to 90% while the pointer is over the button.
        if (gfxTransform != null)
            gfxTransform.localScale = originalScale * 0.9f;

        if (MainMenuHandler.HoverSound != null)
            audioSource.PlayOneShot(MainMenuHandler.HoverSound);
    }

    void OnMouseExit()
    {
        if (gfxTransform != null)
            gfxTransform.localScale = originalScale;
    }

    void OnMouseDown()
    {
        if (MainMenuHandler.ClickSound != null)
            audioSource.PlayOneShot(MainMenuHandler.ClickSound);

        if (Handler != null) Handler.OpenCanvas();
    }
}
