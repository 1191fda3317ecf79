// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems),
// TextMeshPro (TMPro) and UnityEngine.SceneManagement. Nothing is drawn; state is kept and
// events are raised as Unity raises them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase Copy();
        internal abstract void Remap(Func<object, object> map);

        protected static D Rebind<D>(D d, Func<object, object> map) where D : Delegate
        {
            object target = map(d.Target);
            return target == d.Target ? d : (D)Delegate.CreateDelegate(typeof(D), target, d.Method);
        }
    }

    public class UnityEvent : UnityEventBase
    {
        List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (UnityAction c in calls.ToList()) c(); }
        internal override UnityEventBase Copy() { var e = (UnityEvent)MemberwiseClone(); e.calls = calls.ToList(); return e; }
        internal override void Remap(Func<object, object> map) => calls = calls.Select(c => Rebind(c, map)).ToList();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg) { foreach (UnityAction<T0> c in calls.ToList()) c(arg); }
        internal override UnityEventBase Copy() { var e = (UnityEvent<T0>)MemberwiseClone(); e.calls = calls.ToList(); return e; }
        internal override void Remap(Func<object, object> map) => calls = calls.Select(c => Rebind(c, map)).ToList();
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        GameObject selected;

        public GameObject currentSelectedGameObject => selected != null ? selected : null;
        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

        void OnEnable() => current = this;
        void OnDisable() { if (current == this) current = null; }
    }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
        public int clickCount = 1;
        /// <summary>
        /// The event system argument is ignored here.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) { }
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
}

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        /// <summary>
        /// Does nothing here, while Unity updates the layout of all canvases.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }
}

namespace UnityEngine.UI
{
    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing here, so no sizes or positions are computed, unlike Unity, which rebuilds
        /// the layout at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
    }

    public class Font : Object { }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public int fontSize = 14;
        public Font font;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Navigation navigation;

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // Unity reacts only to the left pointer button; this stub has no button on
            // PointerEventData, so any click raises onClick.
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        bool on;

        public bool isOn
        {
            get => on;
            set { if (on == value) return; on = value; onValueChanged.Invoke(value); }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // As in Button, the pointer button is not checked here.
            if (isActiveAndEnabled && interactable) isOn = !isOn;
        }
    }

    /// <summary>What InputField and TMP_InputField share: text that raises onValueChanged when it changes.</summary>
    public abstract class InputCore : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        string value = "";

        protected virtual void ShowText(string text) { }

        public string text
        {
            get => value;
            set
            {
                string v = value ?? "";
                if (this.value == v) return;
                this.value = v;
                ShowText(v);
                onValueChanged.Invoke(v);
            }
        }
    }

    public class InputField : InputCore
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public ContentType contentType;
        public Text textComponent;

        /// <summary>
        /// Does nothing here, while Unity focuses the field for typing.
        /// </summary>
        public void ActivateInputField() { }
        public void ForceLabelUpdate() { }

        /// <summary>What the field shows: a password shows one '*' a character.</summary>
        public string shownText => contentType == ContentType.Password ? new string('*', text.Length) : text;
    }

    /// <summary>What Dropdown and TMP_Dropdown share: options, a value that raises onValueChanged, a caption.</summary>
    public abstract class DropdownCore : Selectable
    {
        public class OptionData
        {
            public string text;
            public Sprite image;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }
        public class DropdownEvent : UnityEvent<int> { }
        public List<OptionData> options = new List<OptionData>();
        public DropdownEvent onValueChanged = new DropdownEvent();
        int current;

        protected abstract void ShowCaption(string text);

        public int value
        {
            get => current;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int v, bool notify)
        {
            if (v == current || options.Count == 0) return;
            current = Mathf.Clamp(v, 0, options.Count - 1);
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(current);
        }

        public void RefreshShownValue() => ShowCaption(options.Count > 0 ? options[Mathf.Clamp(current, 0, options.Count - 1)].text : "");
        public void ClearOptions() { options.Clear(); current = 0; RefreshShownValue(); }
        public void AddOptions(List<string> list) { options.AddRange(list.Select(t => new OptionData(t))); RefreshShownValue(); }
    }

    public class Dropdown : DropdownCore
    {
        public Text captionText;
        protected override void ShowCaption(string text) { if (captionText != null) captionText.text = text; }
    }

    public class LayoutElement : UIBehaviour
    {
        public float minHeight = -1, preferredHeight = -1, flexibleHeight = -1;
    }

    public class RectMask2D : UIBehaviour { }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true;
        public float scrollSensitivity = 1f;
        public MovementType movementType = MovementType.Elastic;
        /// <summary>
        /// A plain field here: setting it moves nothing, while in Unity it scrolls the content.
        /// </summary>
        public float verticalNormalizedPosition;
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36f;
        public TMP_FontAsset font;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool richText = true;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;

        /// <summary>From the line count: each line is 1.2 font sizes tall.</summary>
        public float preferredHeight => string.IsNullOrEmpty(text) ? 0f : (text.Count(c => c == '\n') + 1) * fontSize * 1.2f;
        /// <summary>
        /// Does nothing here; no glyphs are laid out, so preferredHeight stays the line-count
        /// estimate with no word wrapping, where TextMeshPro measures the laid-out text.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : InputCore
    {
        public TMP_Text textComponent;
        public int selectionAnchorPosition, selectionFocusPosition;

        protected override void ShowText(string text) { if (textComponent != null) textComponent.text = text; }
    }

    public class TMP_Dropdown : DropdownCore
    {
        public TMP_Text captionText;
        protected override void ShowCaption(string text) { if (captionText != null) captionText.text = text; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Scenes are built in code by the host, which registers each under an index and a name.</summary>
    public static class SceneManager
    {
        static readonly List<(int index, string name, Action build)> scenes = new List<(int, string, Action)>();

        public static void Register(int buildIndex, string name, Action build)
        {
            scenes.RemoveAll(s => s.index == buildIndex);
            scenes.Add((buildIndex, name, build));
        }

        public static void LoadScene(int sceneBuildIndex) => Engine.RequestScene(sceneBuildIndex);
        public static void LoadScene(string sceneName) => Engine.RequestScene(sceneName);

        internal static void Build(object scene)
        {
            var entry = scenes.FirstOrDefault(s => scene is int i ? s.index == i : s.name == (string)scene);
            if (entry.build == null) { Debug.LogError($"Scene '{scene}' couldn't be loaded because it has not been added to the build settings"); return; }
            Engine.BuildScene(entry.build);
        }
    }
}
