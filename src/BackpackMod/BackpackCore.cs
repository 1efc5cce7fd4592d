/*
 * Keeps a list of picked-up scene objects hidden under a persistent off-screen holder, and shows
 * them in a uGUI overlay list. Update only runs in the GAME scene: it prunes destroyed entries,
 * toggles the canvas, and handles the pickup, scroll and drop keys. Pickup raycasts from the
 * screen centre and accepts an object whose trimmed name ends with a listed suffix. It records the
 * object's parent and name, freezes its Rigidbody, reparents it to the holder and deactivates it.
 * Dropping reverses these steps and places the object in front of the camera or at the player's
 * feet. RefreshUI rebuilds every row and only works after OpenCanvas has created the list
 * container.
 */
using UnityEngine;
using BepInEx.Logging;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BackpackMod
{
    /// <summary>
    /// Holds what a drop needs to restore an object: the object, its parent and name at pickup
    /// time, and an icon that may be null, in which case its row gets no icon image.
    /// </summary>
    public class StoredItem
    {
        public GameObject Obj;
        public Transform OriginalParent;
        public string OriginalName;
        public Texture2D Icon;

        public StoredItem(GameObject obj, Transform parent, string name, Texture2D icon)
        {
            Obj = obj;
            OriginalParent = parent;
            OriginalName = name;
            Icon = icon;
        }
    }

    public class BackpackCore
    {
        private ManualLogSource _logger;
        /// <summary>
        /// Flipped by the toggle key and forced to false by the drop-all key.
        /// </summary>
        private bool _isGuiVisible = false;
        /// <summary>
        /// Index into _items of the highlighted row; scrolling clamps it to 0..Count-1 and
        /// DropSelected re-clamps it after a removal.
        /// </summary>
        private int _selectedIndex = 0;

        private List<StoredItem> _items = new List<StoredItem>();
        /// <summary>
        /// Row objects built by the last RefreshUI; each refresh destroys them and builds new ones.
        /// </summary>
        private List<GameObject> _uiRows = new List<GameObject>();

        private GameObject _bagHolder;
        private GameObject _uiCanvas;
        private GameObject _listContainer;
        private Font _fugazFont;
        /// <summary>
        /// Set only when OpenCanvas had to create an EventSystem, so CloseCanvas destroys that one
        /// and leaves any EventSystem the scene already had.
        /// </summary>
        private GameObject _tempEventSystem;

        /// <summary>
        /// CanPickUp accepts an object only if its trimmed name ends with one of these strings,
        /// compared case-sensitively.
        /// </summary>
        private readonly string[] _validSuffixes = new string[]
        {
            "(VINXX)", "(itemx)", "(item1)", "(item2)", "(item3)", "(VINX0)"
        };

        public BackpackCore(ManualLogSource logger) { _logger = logger; }

        /// <summary>
        /// Created lazily and kept across scene loads so stored objects survive them; the Unity
        /// null check also recreates the holder if it was destroyed.
        /// </summary>
        private GameObject GetBagHolder()
        {
            if (_bagHolder == null) { _bagHolder = new GameObject("Backpack_Holder"); GameObject.DontDestroyOnLoad(_bagHolder); _bagHolder.transform.position = new Vector3(0, -9500, 0); }
            return _bagHolder;
        }

        public void Update()
        {
            if (Application.loadedLevelName != "GAME") return;

            // Iterates backwards so RemoveAt does not skip entries; the Unity == null check
            // catches stored objects that were destroyed elsewhere.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                if (_items[i].Obj == null) _items.RemoveAt(i);
            }

            if (Input.GetKeyDown(ModConfig.KeyToggleGui))
            {
                _isGuiVisible = !_isGuiVisible;
                if (_isGuiVisible)
                    OpenCanvas();
                else
                    CloseCanvas();
            }

            if (_isGuiVisible)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;

                if (Input.GetKeyDown(ModConfig.KeyPickup))
                {
                    // RefreshUI follows so a newly stored item appears at once.
                    TryPickUp();
                    RefreshUI();
                }

                float scroll = Input.GetAxis("Mouse ScrollWheel");
                if (scroll != 0)
                {
                    int prev = _selectedIndex;
                    // Scrolling up gives a positive value, Sign 1, so the index falls and the
                    // highlight moves up; with 3 items at index 0, scrolling up gives -1, which
                    // clamps to 0 and skips the refresh.
                    _selectedIndex -= (int)Mathf.Sign(scroll);
                    // Max(0, ...) keeps the upper bound at 0 when the list is empty.
                    _selectedIndex = Mathf.Clamp(_selectedIndex, 0, Mathf.Max(0, _items.Count - 1));
                    if (prev != _selectedIndex) RefreshUI();
                }

                if (Input.GetKeyDown(ModConfig.KeyDropSelected)) { DropSelected(); RefreshUI(); }
            }
            else
            {
                // With the canvas closed, the same key drops the most recently stored item.
                if (Input.GetKeyDown(ModConfig.KeyDropSelected)) DropLast();
            }

            // Checked whether or not the canvas is open; items are placed in front of the camera,
            // not at the feet.
            if (Input.GetKeyDown(ModConfig.KeyDropAll))
            {
                DropAll(false);
                CloseCanvas();
                _isGuiVisible = false;
            }
        }

        public void DrawGUI() { }

        private void OpenCanvas()
        {
            // Early return prevents building a second canvas while one exists.
            if (_uiCanvas != null) return;

            if (_fugazFont == null)
            {
                // Uses the first loaded font whose name contains FugazOne, otherwise the built-in
                // Arial.
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f.name.Contains("FugazOne")) { _fugazFont = f; break; }
                }
                if (_fugazFont == null) _fugazFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }

            // uGUI needs an EventSystem for pointer input, so one is created only when none
            // exists.
            if (EventSystem.current == null)
            {
                _tempEventSystem = new GameObject("Backpack_EventSystem");
                _tempEventSystem.AddComponent<EventSystem>();
                _tempEventSystem.AddComponent<StandaloneInputModule>();
            }

            _uiCanvas = new GameObject("Backpack_Canvas");
            Canvas canvas = _uiCanvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases with lower orders.
            canvas.sortingOrder = 15000;
            _uiCanvas.AddComponent<CanvasScaler>();
            _uiCanvas.AddComponent<GraphicRaycaster>(); 

            GameObject panel = new GameObject("Backpack_Panel");
            panel.transform.SetParent(_uiCanvas.transform, false);
            Image bg = panel.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.85f);

            // Anchored and pivoted at the left edge, vertically centred, so the 350x600 panel sits
            // 50 px in from the left side of the screen.
            RectTransform rect = panel.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0, 0.5f);
            rect.anchorMax = new Vector2(0, 0.5f);
            rect.pivot = new Vector2(0, 0.5f);
            rect.anchoredPosition = new Vector2(50, 0); 
            rect.sizeDelta = new Vector2(350, 600);     

            GameObject titleObj = new GameObject("Title");
            titleObj.transform.SetParent(panel.transform, false);
            Text title = titleObj.AddComponent<Text>();
            title.font = _fugazFont;
            title.text = "BACKPACK";
            title.fontSize = 32;
            title.color = Color.white;
            title.alignment = TextAnchor.MiddleCenter;
            RectTransform trect = titleObj.GetComponent<RectTransform>();
            trect.anchoredPosition = new Vector2(0, 260); 
            trect.sizeDelta = new Vector2(300, 50);

            _listContainer = new GameObject("List");
            _listContainer.transform.SetParent(panel.transform, false);
            RectTransform listRect = _listContainer.AddComponent<RectTransform>();
            listRect.anchorMin = Vector2.zero;
            listRect.anchorMax = Vector2.one;
            // Stretches over the panel, inset 10 px on each side and 100 px in height in total,
            // and moved down 30 px to clear the title.
            listRect.sizeDelta = new Vector2(-20, -100); 
            listRect.anchoredPosition = new Vector2(0, -30);

            RefreshUI();
        }

        private void RefreshUI()
        {
            // _listContainer is a child of the canvas, so once CloseCanvas destroys the canvas it
            // compares equal to null and no rows are built.
            if (_listContainer == null) return;

            foreach (var row in _uiRows) GameObject.Destroy(row);
            _uiRows.Clear();

            float startY = 200f; 
            float spacing = 55f; 

            for (int i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                GameObject row = new GameObject("Row_" + i);
                row.transform.SetParent(_listContainer.transform, false);
                _uiRows.Add(row);

                RectTransform rowRect = row.AddComponent<RectTransform>();
                rowRect.sizeDelta = new Vector2(330, 50); 
                // Rows are offset from the container centre at y = 200 - 55*i, so row 0 is at 200
                // and row 3 is at 35.
                rowRect.anchoredPosition = new Vector2(0, startY - (i * spacing));

                if (i == _selectedIndex)
                {
                    Image bg = row.AddComponent<Image>();
                    bg.color = new Color(1f, 0.9f, 0f, 0.2f); 
                }

                if (item.Icon != null)
                {
                    GameObject iconObj = new GameObject("Icon");
                    iconObj.transform.SetParent(row.transform, false);
                    RawImage icon = iconObj.AddComponent<RawImage>();
                    icon.texture = item.Icon;

                    RectTransform iconRect = iconObj.GetComponent<RectTransform>();
                    iconRect.anchorMin = new Vector2(0, 0.5f);
                    iconRect.anchorMax = new Vector2(0, 0.5f);
                    iconRect.anchoredPosition = new Vector2(30, 0); 
                    iconRect.sizeDelta = new Vector2(45, 45); 
                }

                GameObject textObj = new GameObject("Name");
                textObj.transform.SetParent(row.transform, false);
                Text text = textObj.AddComponent<Text>();
                text.font = _fugazFont;
                // The shown name drops Unity's "(Clone)" marker; the stored name itself is
                // unchanged.
                text.text = item.OriginalName.Replace("(Clone)", "");
                text.fontSize = 20;
                text.alignment = TextAnchor.MiddleRight;
                text.color = (i == _selectedIndex) ? Color.yellow : Color.white;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;

                RectTransform textRect = textObj.GetComponent<RectTransform>();
                textRect.anchorMin = new Vector2(0, 0);
                textRect.anchorMax = new Vector2(1, 1);
                // The text fills the row except 65 px on the left, which is kept for the icon, and
                // 10 px on the right.
                textRect.offsetMin = new Vector2(65, 0);
                textRect.offsetMax = new Vector2(-10, 0);
            }
        }

        private void CloseCanvas()
        {
            if (_uiCanvas != null) { GameObject.Destroy(_uiCanvas); _uiCanvas = null; }
            if (_tempEventSystem != null) { GameObject.Destroy(_tempEventSystem); _tempEventSystem = null; }
            // The rows were destroyed along with the canvas; clearing the list drops the stale
            // references.
            _uiRows.Clear();
        }

        private void TryPickUp()
        {
            // Does nothing without a main camera or when the bag already holds MaxItems.
            if (Camera.main == null || _items.Count >= ModConfig.MaxItems) return;
            RaycastHit hit;
            // The ray goes through the screen centre, and only the first hit within PickupDistance
            // is tested.
            if (Physics.Raycast(Camera.main.ScreenPointToRay(new Vector3(Screen.width / 2, Screen.height / 2)), out hit, ModConfig.PickupDistance))
                if (CanPickUp(hit.transform.gameObject)) AddItem(hit.transform.gameObject);
        }

        private bool CanPickUp(GameObject obj)
        {
            if (obj == null) return false;
            string name = obj.name.Trim();
            foreach (var suffix in _validSuffixes)
            {
                if (name.EndsWith(suffix)) return true;
            }
            return false;
        }

        private void AddItem(GameObject obj)
        {
            Texture2D icon = IconManager.GetIcon(obj);
            // Parent and name are captured before the object is reparented below.
            StoredItem s = new StoredItem(obj, obj.transform.parent, obj.name, icon);
            Rigidbody rb = obj.GetComponent<Rigidbody>();
            // A kinematic body with collisions off stays still and out of physics while it is
            // stored.
            if (rb != null) { rb.isKinematic = true; rb.detectCollisions = false; }
            obj.transform.parent = GetBagHolder().transform;
            obj.SetActive(false);
            _items.Add(s);
        }

        /// <summary>
        /// Reverses AddItem but leaves the entry in _items; each caller removes it afterwards.
        /// </summary>
        public void DropItem(StoredItem item, bool forceFeetDrop = false)
        {
            if (item == null || item.Obj == null) return;
            GameObject go = item.Obj;
            go.name = item.OriginalName;
            go.SetActive(true);
            // If the original parent has been destroyed, it compares equal to null and the object
            // goes to the scene root.
            go.transform.parent = item.OriginalParent != null ? item.OriginalParent : null;
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            Vector3 spawnPos;
            if (forceFeetDrop)
            {
                GameObject player = GameObject.Find("PLAYER");
                // A feet drop places the object 0.3 m above the object named PLAYER, falling back
                // to the camera position and then to the origin.
                if (player) spawnPos = player.transform.position + (Vector3.up * 0.3f);
                else if (cam) spawnPos = cam.position;
                else spawnPos = Vector3.zero;
            }
            else
            {
                RaycastHit hit;
                // If anything lies within 1 m ahead, the object spawns only 0.2 m ahead of the
                // camera; otherwise it spawns 1 m ahead.
                if (cam != null && Physics.Raycast(cam.position, cam.forward, out hit, 1.0f))
                    spawnPos = cam.position + (cam.forward * 0.2f);
                else if (cam != null)
                    spawnPos = cam.position + (cam.forward * 1.0f);
                else
                    spawnPos = Vector3.zero;
            }
            go.transform.position = spawnPos;
            Rigidbody rb = go.GetComponent<Rigidbody>();
            // Only normal drops with a camera get a 3-unit impulse along the camera's view
            // direction.
            if (rb != null) { rb.isKinematic = false; rb.detectCollisions = true; rb.useGravity = true; if (!forceFeetDrop && cam != null) rb.AddForce(cam.forward * 3.0f, ForceMode.Impulse); }
        }

        public void DropAll(bool emergency) { for (int i = _items.Count - 1; i >= 0; i--) DropItem(_items[i], emergency); _items.Clear(); }
        /// <summary>
        /// Re-clamps the index after a removal: with 3 items and index 2, the drop leaves 2 items
        /// and the index becomes 1.
        /// </summary>
        public void DropSelected() { if (_items.Count > 0 && _selectedIndex < _items.Count) { DropItem(_items[_selectedIndex], false); _items.RemoveAt(_selectedIndex); if (_selectedIndex >= _items.Count) _selectedIndex = System.Math.Max(0, _items.Count - 1); } }
        public void DropLast() { if (_items.Count > 0) { int l = _items.Count - 1; DropItem(_items[l], false); _items.RemoveAt(l); } }
    }
}
