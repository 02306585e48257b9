// Stand-in for Unity's UI: UnityEngine.UI widgets, UnityEngine.EventSystems, and Canvas, CanvasGroup, Animator,
// AudioSource. Widgets hold their values; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        [field: SerializeField]
        public float scaleFactor { get; set; } = 1;

        public Rect pixelRect
        {
            get { return new Rect(0, 0, Screen.width, Screen.height); }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [field: SerializeField]
        public float alpha { get; set; } = 1;

        [field: SerializeField]
        public bool interactable { get; set; } = true;

        [field: SerializeField]
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

        /// <summary>
        /// This stub only records the value for GetBool, while Unity also drives state transitions
        /// with it.
        /// </summary>
        public void SetBool(string name, bool value)
        {
            m_bools[name] = value;
        }

        public bool GetBool(string name)
        {
            return m_bools.TryGetValue(name, out bool value) && value;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public int PlayCount { get; private set; }

        /// <summary>
        /// This stub only counts calls, while Unity starts audio playback.
        /// </summary>
        public void Play()
        {
            PlayCount++;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem)
        {
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        [SerializeField]
        private Color m_color = Color.white;

        public Color color
        {
            get { return m_color; }
            set { m_color = value; }
        }

        public float crossFadeAlpha { get; private set; } = 1;

        public RectTransform rectTransform
        {
            get { return (RectTransform)transform; }
        }

        public virtual Texture mainTexture
        {
            get { return null; }
        }

        /// <summary>
        /// This stub sets the alpha at once and ignores duration and ignoreTimeScale, while Unity
        /// fades it over the duration.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            crossFadeAlpha = alpha;
        }

        /// <summary>
        /// An empty body in this stub, while Unity marks the layout, vertices and material for
        /// rebuild.
        /// </summary>
        public void SetAllDirty()
        {
        }
    }

    public class Text : Graphic
    {
        [SerializeField]
        private string m_text = "";

        public string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }
    }

    public class Image : Graphic
    {
        [field: SerializeField]
        public Sprite sprite { get; set; }
    }

    public class RawImage : Graphic
    {
        [field: SerializeField]
        public Texture texture { get; set; }

        public override Texture mainTexture
        {
            get { return texture; }
        }

        public void SetNativeSize()
        {
            if (texture != null)
            {
                rectTransform.sizeDelta = new Vector2(texture.width, texture.height);
            }
        }
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, disabledColor;
    }

    public class Selectable : MonoBehaviour
    {
        [field: SerializeField]
        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f)
        };

        [field: SerializeField]
        public bool interactable { get; set; } = true;

        public Image image
        {
            get { return GetComponent<Image>(); }
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent
        {
            private event Action m_calls;

            public void AddListener(Action call)
            {
                m_calls += call;
            }

            public void Invoke()
            {
                m_calls?.Invoke();
            }
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        /// <summary>
        /// eventData is ignored in this stub, while Unity's Button also returns early unless the
        /// click came from the left button.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && interactable)
            {
                onClick.Invoke();
            }
        }
    }

    public class Toggle : Selectable
    {
        [field: SerializeField]
        public bool isOn { get; set; }
    }

    public class Slider : Selectable
    {
        [field: SerializeField]
        public float value { get; set; }
    }

    public class InputField : Selectable
    {
        public enum InputType
        {
            Standard,
            AutoCorrect,
            Password
        }

        [SerializeField]
        private string m_text = "";

        public string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }

        [field: SerializeField]
        public InputType inputType { get; set; }
    }

    public class ScrollRect : MonoBehaviour
    {
        public Vector2 normalizedPosition { get; set; }

        /// <summary>
        /// This stub only stores the value, while Unity derives the position from the content and
        /// viewport bounds and moves the content.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get { return normalizedPosition.y; }
            set { normalizedPosition = new Vector2(normalizedPosition.x, value); }
        }
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
    }

    public class GridLayoutGroup : MonoBehaviour
    {
        [field: SerializeField]
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);

        [field: SerializeField]
        public Vector2 spacing { get; set; }

        [field: SerializeField]
        public RectOffset padding { get; set; } = new RectOffset();

        [field: SerializeField]
        public int constraintCount { get; set; } = 2;
    }
}
