// Stand-in for Unity's UI, its event system and TextMeshPro: selectable controls with their
// d-pad links, the event system's selection, and the few controls the plug-in and the game
// name. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class BaseInputModule : UIBehaviour
    {
        public virtual void Process() { }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public int pixelDragThreshold { get; set; } = 10;

        internal override void Attached() => current = this;

        /// <summary>
        /// Only the field changes here; Unity also sends the old and the new object their deselect
        /// and select events.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        private void Update() => GetComponent<BaseInputModule>()?.Process();
    }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) { }

        public InputButton button { get; set; }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        public bool IsInteractable() => interactable;

        public static Selectable[] allSelectablesArray =>
            GameObject.all.SelectMany(g => g.components).OfType<Selectable>().Where(s => s.isActiveAndEnabled).ToArray();

        // Only explicit links are followed: Unity's automatic search is the engine's, not rebuilt.
        private Selectable Link(Selectable s) => navigation.mode == Navigation.Mode.Explicit ? s : null;

        public Selectable FindSelectableOnUp() => Link(navigation.selectOnUp);
        public Selectable FindSelectableOnDown() => Link(navigation.selectOnDown);
        public Selectable FindSelectableOnLeft() => Link(navigation.selectOnLeft);
        public Selectable FindSelectableOnRight() => Link(navigation.selectOnRight);
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable { }

    public class Scrollbar : Selectable { }

    public class Dropdown : Selectable { }

    public class InputField : Selectable { }

    public class Slider : Selectable
    {
        /// <summary>
        /// Stored as given, with no range and no change event; Unity's Slider clamps to its min and
        /// max and fires onValueChanged.
        /// </summary>
        public float value { get; set; }

        public void SetValueWithoutNotify(float input) => value = input;
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        /// <summary>
        /// Empty here, since nothing scrolls; in Unity this sets the scroll velocity to zero.
        /// </summary>
        public void StopMovement() { }
    }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; }

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { }

    public class Outline : UIBehaviour
    {
        public Color effectColor { get; set; }

        public Vector2 effectDistance { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public bool isFocused { get; private set; }

        public void ActivateInputField() => isFocused = true;

        public void DeactivateInputField(bool clearSelection = false) => isFocused = false;
    }

    public class TMP_Dropdown : UnityEngine.UI.Selectable
    {
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }

            public string text { get; set; }
        }

        private int current;

        public List<OptionData> options { get; set; } = new();

        // As the real one: the value is held within the options.
        public int value
        {
            get => current;
            set => current = System.Math.Clamp(value, 0, System.Math.Max(0, options.Count - 1));
        }
    }
}
