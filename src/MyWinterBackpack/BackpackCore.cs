/*
 * Keeps a list of world objects the player has picked up, hiding them under a holder object that
 * survives scene loads, and shows them as an on-screen list. Update runs only in the GAME scene.
 * It prunes entries whose objects were destroyed, toggles the canvas, and routes key and scroll
 * input to the pick-up and drop methods. Picking up raycasts from the screen centre, accepts
 * objects whose names end in an allowed suffix, freezes their physics and deactivates them.
 * Dropping restores each object's name, parent and physics, then places it in front of the camera
 * or at the player. _items and _selectedIndex are shared by all these methods, and RefreshUI
 * rebuilds every row from them after each change.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;

namespace MyWinterBackpack
{
    /// <summary>
    /// Holds what is needed to put a picked-up object back: its original parent and name, plus the
    /// icon shown in its row.
    /// </summary>
    public class StoredItem
    {
        public GameObject Obj;
        public Transform OriginalParent;
        public string OriginalName;
        public Texture2D Icon;

        public StoredItem(GameObject obj, Transform parent, string name, Texture2D icon) {
            Obj = obj; OriginalParent = parent; OriginalName = name; Icon = icon;
        }
    }

    public class BackpackCore
    {
        private MelonLogger.Instance _logger;
        private bool _isGuiVisible;
        /// <summary>
        /// Index into _items of the highlighted row. The scroll clamp and DropSelected keep it
        /// within 0..Count-1, and it stays 0 when the list is empty.
        /// </summary>
        private int _selectedIndex = 0;
        private GameObject _bagHolder;
        private GameObject _uiCanvas;
        private GameObject _listContainer;
        private Font _fugazFont;
        /// <summary>
        /// Set only when OpenCanvas had to create an EventSystem itself, so CloseCanvas destroys
        /// only the one it made.
        /// </summary>
        private GameObject _tempEventSystem;

        private List<StoredItem> _items = new List<StoredItem>();
        /// <summary>
        /// Row objects of the list as currently shown; RefreshUI destroys and recreates them.
        /// </summary>
        private List<GameObject> _uiRows = new List<GameObject>();
        /// <summary>
        /// Name endings accepted by CanPickUp; an object whose trimmed name ends with none of these
        /// is ignored.
        /// </summary>
        private readonly string[] _validSuffixes = new string[] { "(VINXX)", "(itemx)", "(item1)", "(item2)", "(item3)", "(VINX0)" };

        public BackpackCore(MelonLogger.Instance logger) { _logger = logger; }

        private GameObject GetBagHolder()
        {
            // Created on first use and marked to survive scene loads, so objects stored under it
            // are not destroyed with the scene; it sits far below the level at y -9500.
            if (_bagHolder == null)
            {
                _bagHolder = new GameObject("Backpack_Holder");
                Object.DontDestroyOnLoad(_bagHolder);
                _bagHolder.transform.position = new Vector3(0, -9500, 0);
            }
            return _bagHolder;
        }

        public void Update()
        {
            if (Application.loadedLevelName != "GAME") return;

            // Walks backwards so RemoveAt does not shift entries still to be checked. Unity's
            // overloaded == treats destroyed objects as null, so items destroyed elsewhere are
            // pruned here.
            for (int i = _items.Count - 1; i >= 0; i--) { if (_items[i].Obj == null) _items.RemoveAt(i); }

            if (Input.GetKeyDown(ModConfig.KeyToggleGui))
            {
                _isGuiVisible = !_isGuiVisible;
                // The flag and the canvas are switched together so the visible state matches
                // whether a canvas exists.
                if (_isGuiVisible) OpenCanvas(); else CloseCanvas();
            }

            if (_isGuiVisible)
            {
                // Set on every frame while the list is open, not only on opening, so the cursor
                // stays free the whole time.
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;

                if (Input.GetKeyDown(ModConfig.KeyPickup)) { TryPickUp(); RefreshUI(); }

                float scroll = Input.GetAxis("Mouse ScrollWheel");
                if (scroll != 0f)
                {
                    int oldIndex = _selectedIndex;
                    // A positive scroll moves the selection toward index 0 and a negative one
                    // toward the end; for example, 0.1 at index 2 gives 1. Max(0, Count-1) keeps
                    // the clamp valid when the list is empty.
                    _selectedIndex -= (int)Mathf.Sign(scroll);
                    _selectedIndex = Mathf.Clamp(_selectedIndex, 0, Mathf.Max(0, _items.Count - 1));
                    if (oldIndex != _selectedIndex) RefreshUI();
                }

                if (Input.GetKeyDown(ModConfig.KeyDropSelected)) { DropSelected(); RefreshUI(); }
            }
            else
            {
                // With the list closed, the drop key releases the most recently stored item
                // instead of the selected one.
                if (Input.GetKeyDown(ModConfig.KeyDropSelected)) DropLast();
            }

            // Drop-all works whether or not the list is open and always leaves it closed.
            if (Input.GetKeyDown(ModConfig.KeyDropAll)) { DropAll(false); CloseCanvas(); _isGuiVisible = false; }
        }

        public void DrawGUI() {
            Debug.Log("yo sam I forgot what does this does but if I delete this the code brokes so I have left it xd");
            return;
        }

        private void OpenCanvas()
        {
            // Prevents a second canvas from being built while one exists.
            if (_uiCanvas != null) return;

            // Searches the loaded fonts once by name and caches the match, falling back to the
            // built-in Arial when none matches.
            if (_fugazFont == null) { foreach (var f in Resources.FindObjectsOfTypeAll<Font>()) if (f.name.Contains("FugazOne")) { _fugazFont = f; break; } if (_fugazFont == null) _fugazFont = Resources.GetBuiltinResource<Font>("Arial.ttf"); }

            // uGUI input needs an EventSystem, so one is created only when the scene has none.
            if (EventSystem.current == null)
            {
                _tempEventSystem = new GameObject("Backpack_EventSystem");
                _tempEventSystem.AddComponent<EventSystem>();
                _tempEventSystem.AddComponent<StandaloneInputModule>();
            }

            _uiCanvas = new GameObject("Backpack_Canvas");
            Canvas c = _uiCanvas.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws the list above screen-space canvases with a lower
            // order.
            c.sortingOrder = 15000;
            _uiCanvas.AddComponent<CanvasScaler>();
            _uiCanvas.AddComponent<GraphicRaycaster>();

            GameObject panel = new GameObject("Backpack_Panel");
            panel.transform.SetParent(_uiCanvas.transform, false);
            panel.AddComponent<Image>().color = new Color(0, 0, 0, 0.85f);

            RectTransform panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0, 0.5f);
            panelRect.anchorMax = new Vector2(0, 0.5f);
            panelRect.pivot = new Vector2(0, 0.5f);
            // The panel is vertically centred, sits 50 units in from the left edge and is 350 by
            // 600.
            panelRect.anchoredPosition = new Vector2(50, 0);
            panelRect.sizeDelta = new Vector2(350, 600);

            GameObject titleObj = new GameObject("Title");
            titleObj.transform.SetParent(panel.transform, false);
            Text title = titleObj.AddComponent<Text>();
            title.font = _fugazFont;

            title.text = "BACKPACK";
            title.fontSize = 32;
            title.color = Color.white;
            title.alignment = TextAnchor.MiddleCenter;
            RectTransform titleRect = titleObj.GetComponent<RectTransform>();
            titleRect.anchoredPosition = new Vector2(0, 260);
            titleRect.sizeDelta = new Vector2(300, 50);

            _listContainer = new GameObject("List");
            _listContainer.transform.SetParent(panel.transform, false);
            RectTransform listRect = _listContainer.AddComponent<RectTransform>();
            listRect.anchorMin = Vector2.zero;
            listRect.anchorMax = Vector2.one;
            // Stretches over the panel minus 20 horizontally and 100 vertically, shifted down 30
            // to leave room for the title.
            listRect.sizeDelta = new Vector2(-20, -100);
            listRect.anchoredPosition = new Vector2(0, -30);

            RefreshUI();
        }

        private void RefreshUI()
        {
            // Returns while there is no list container, as happens before the canvas has first
            // been opened.
            if (_listContainer == null) return;
            // Every refresh destroys all rows and rebuilds them from _items instead of updating
            // them in place.
            foreach (var r in _uiRows) Object.Destroy(r);
            _uiRows.Clear();

            float startY = 200f;
            float rowHeight = 55f;

            for (int i = 0; i < _items.Count; i++)
            {
                StoredItem item = _items[i];
                GameObject row = new GameObject("Row_" + i);
                row.transform.SetParent(_listContainer.transform, false);
                _uiRows.Add(row);

                RectTransform rrect = row.AddComponent<RectTransform>();
                rrect.sizeDelta = new Vector2(330, 50);
                // Rows stack downward from y 200 in steps of 55; for example, row 3 sits at 200 -
                // 165 = 35.
                rrect.anchoredPosition = new Vector2(0, startY - (i * rowHeight));

                // Only the selected row gets a background image, a translucent yellow highlight.
                if (i == _selectedIndex) row.AddComponent<Image>().color = new Color(1f, 0.9f, 0f, 0.2f);

                if (item.Icon != null)
                {
                    GameObject iconObj = new GameObject("Icon");
                    iconObj.transform.SetParent(row.transform, false);
                    iconObj.AddComponent<RawImage>().texture = item.Icon;
                    RectTransform irect = iconObj.GetComponent<RectTransform>();
                    irect.anchorMin = new Vector2(0, 0.5f); irect.anchorMax = new Vector2(0, 0.5f);
                    irect.anchoredPosition = new Vector2(30, 0); irect.sizeDelta = new Vector2(45, 45);
                }

                GameObject textObj = new GameObject("Name");
                textObj.transform.SetParent(row.transform, false);
                Text t = textObj.AddComponent<Text>();
                t.font = _fugazFont;

                // Shows the stored original name with Unity's "(Clone)" suffix removed.
                t.text = item.OriginalName.Replace("(Clone)", "");
                t.fontSize = 20;
                t.alignment = TextAnchor.MiddleRight;
                t.color = (i == _selectedIndex) ? Color.yellow : Color.white;
                t.horizontalOverflow = HorizontalWrapMode.Wrap;

                RectTransform trect = textObj.GetComponent<RectTransform>();
                trect.anchorMin = new Vector2(0, 0);
                trect.anchorMax = new Vector2(1, 1);
                // The text spans the row except for 65 units on the left, which leaves room for
                // the 45-wide icon centred at x 30.
                trect.offsetMin = new Vector2(65, 0);
                trect.offsetMax = new Vector2(-10, 0);
            }
        }

        private void CloseCanvas()
        {
            if (_uiCanvas != null) { Object.Destroy(_uiCanvas); _uiCanvas = null; }
            if (_tempEventSystem != null) { Object.Destroy(_tempEventSystem); _tempEventSystem = null; }
            // The rows were children of the destroyed canvas, so only the list needs clearing
            // here.
            _uiRows.Clear();
        }

        private void TryPickUp()
        {
            if (Camera.main == null) return;
            // Pick-up is refused once the configured capacity is reached.
            if (_items.Count >= ModConfig.MaxItems) return;

            // Casts from the screen centre out to the configured pickup distance, and only the
            // first thing hit is considered.
            Ray ray = Camera.main.ScreenPointToRay(new Vector3(Screen.width / 2, Screen.height / 2));
            if (Physics.Raycast(ray, out RaycastHit hit, ModConfig.PickupDistance))
            {
                if (CanPickUp(hit.transform.gameObject)) AddItem(hit.transform.gameObject);
            }
        }

        private bool CanPickUp(GameObject obj)
        {
            if (obj == null) return false;
            string name = obj.name.Trim();
            // Matching is by suffix only and is case-sensitive; any other ending fails.
            foreach (var s in _validSuffixes) { if (name.EndsWith(s)) return true; }
            return false;
        }

        private void AddItem(GameObject obj)
        {
            Texture2D icon = IconManager.GetIcon(obj);
            // Parent and name are captured before reparenting so that DropItem can restore them.
            StoredItem newItem = new StoredItem(obj, obj.transform.parent, obj.name, icon);

            Rigidbody rb = obj.GetComponent<Rigidbody>();
            // Physics is frozen so the hidden object neither falls nor collides while it sits
            // under the holder.
            if (rb != null) { rb.isKinematic = true; rb.detectCollisions = false; }

            obj.transform.parent = GetBagHolder().transform;
            obj.SetActive(false);
            _items.Add(newItem);
        }

        public void DropItem(StoredItem item, bool forceFeetDrop = false)
        {
            // Returns without action for a null entry or an already-destroyed object; the callers
            // still remove the entry afterwards.
            if (item == null || item.Obj == null) return;
            GameObject obj = item.Obj;

            obj.name = item.OriginalName;
            obj.SetActive(true);

            // A null original parent puts the object back at the scene root.
            if (item.OriginalParent == null) obj.transform.parent = null;
            else obj.transform.parent = item.OriginalParent;

            Transform camTransform = Camera.main.transform;
            Vector3 finalPos;

            // A feet drop places the object 0.3 above the object named PLAYER, or at the camera if
            // there is no such object. Emergency drop-all uses this path.
            if (forceFeetDrop)
            {
                GameObject pObj = GameObject.Find("PLAYER");
                finalPos = pObj != null ? pObj.transform.position + (Vector3.up * 0.3f) : camTransform.position;
            }
            else
            {
                // If something lies within 1 unit in front of the camera, the item goes only 0.2
                // units ahead of it; otherwise it goes 1 unit ahead.
                if (Physics.Raycast(camTransform.position, camTransform.forward, out RaycastHit hit, 1.0f))
                {
                    finalPos = camTransform.position + camTransform.forward * 0.2f;
                    
                }
                else
                {
                    finalPos = camTransform.position + camTransform.forward * 1.0f;
                }
            }

            obj.transform.position = finalPos;

            Rigidbody rb = obj.GetComponent<Rigidbody>();
            if (rb != null) {
                rb.isKinematic = false;
                rb.detectCollisions = true;
                rb.useGravity = true;
                // Normal drops get an impulse of 3 along the view direction, while feet drops
                // simply fall.
                if (!forceFeetDrop) rb.AddForce(camTransform.forward * 3f, ForceMode.Impulse);
            }
        }
        public void DropAll(bool emergency) {
            // Items are dropped in reverse order and the list is cleared once at the end.
            // _selectedIndex is not reset here; the scroll clamp and DropSelected's bounds check
            // handle a stale value.
            for (int i = _items.Count - 1; i >= 0; i--) DropItem(_items[i], emergency);
            _items.Clear();
        }

        public void DropSelected()
        {
            if (_items.Count > 0 && _selectedIndex < _items.Count)
            {
                DropItem(_items[_selectedIndex]);
                _items.RemoveAt(_selectedIndex);
                // When the last row was removed, the selection moves to the new last row; for
                // example, 3 items at index 2 become 2 items at index 1.
                if (_selectedIndex >= _items.Count) _selectedIndex = Mathf.Max(0, _items.Count - 1);
            }
        }

        /// <summary>
        /// Drops the newest entry, the one AddItem appended last.
        /// </summary>
        public void DropLast() { if (_items.Count > 0) { int i = _items.Count - 1; DropItem(_items[i]); _items.RemoveAt(i); } }
    }
}
