// Stand-in for UnityEngine.UI and UnityEngine.EventSystems: Unity cannot run here. The parts keep their
// values; a button is clicked and a slider dragged by the host, and nothing is drawn.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public Font font;
        public string text;
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public HorizontalWrapMode horizontalOverflow;
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public struct ColorBlock
    {
        public Color highlightedColor, pressedColor;
        public float colorMultiplier;
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic;
        public ColorBlock colors;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight }

        private float _value;
        public RectTransform fillRect, handleRect;
        public float minValue, maxValue = 1f;
        public Direction direction;
        public bool wholeNumbers;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        public float value
        {
            get { return _value; }
            // Unlike Unity's Slider, this setter never moves fillRect or handleRect; it only
            // clamps, rounds when wholeNumbers is set, and invokes onValueChanged on a real
            // change.
            set
            {
                float clamped = Math.Min(Math.Max(value, minValue), maxValue);
                if (wholeNumbers) clamped = (float)Math.Round(clamped);
                if (clamped == _value) return;
                _value = clamped;
                onValueChanged.Invoke(clamped);
            }
        }
    }

    public class CanvasScaler : MonoBehaviour
    {
    }

    public class GraphicRaycaster : MonoBehaviour
    {
        public enum BlockingObjects { None }

        public BlockingObjects blockingObjects;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public bool sendNavigationEvents;
        public int pixelDragThreshold;

        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Unlike Unity, which sends deselect and select events to the old and new objects, this
        /// stub only stores the object.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        private void Awake() { current = this; }
    }

    public class StandaloneInputModule : MonoBehaviour
    {
    }
}
