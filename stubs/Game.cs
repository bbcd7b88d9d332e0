// Stand-in for the game's own classes, in the global namespace as in the game: each holds its
// own state and does its own part (a card's CloseWindow takes it off the open windows, a pin's
// SetSelected sets isSelected, a menu's OpenMenu makes it the active one). The plug-in's
// patches land on these methods.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class Case { }

public class Evidence
{
    public enum DataKey { name, photo }
}

public class Interactable { }

public class ButtonController : MonoBehaviour
{
    public Button button;
    public List<Graphic> additionalHighlights = new();

    internal override void Attached() => button = GetComponent<Button>() ?? gameObject.AddComponent<Button>();

    public virtual void OnLeftClick() => button.onClick.Invoke();

    /// <summary>Opens this button's own menu, where it has one.</summary>
    public void OnRightClick() => GetComponent<ContextMenuController>()?.OpenMenu();

    public void UpdateAdditionalHighlight()
    {
        foreach (var g in additionalHighlights) g.color = new Color(1f, 1f, 1f, 1f);
    }

    /// <summary>Hands the button's links back to Unity's automatic navigation.</summary>
    public void RefreshAutomaticNavigation(bool up = true, bool down = true, bool left = true, bool right = true, bool includeInactive = false) =>
        button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
}

/// <summary>The photo of a pinned item: a click opens its card.</summary>
public class EvidenceButtonController : ButtonController
{
    public override void OnLeftClick()
    {
        var pin = GetComponentInParent<PinnedItemController>();
        InterfaceController.Instance.SpawnWindow(pin != null ? pin.titleText.text : name);
    }
}

/// <summary>The frame of a pinned item: a click starts a string from it.</summary>
public class PinnedPinButtonController : ButtonController
{
    public override void OnLeftClick() => CasePanelController.Instance.stringFrom = GetComponentInParent<PinnedItemController>();
}

public class ContextMenuController : MonoBehaviour
{
    public static ContextMenuController activeMenu;
    public GameObject spawnedMenu;

    public void OpenMenu()
    {
        if (activeMenu != null && activeMenu != this) activeMenu.ForceClose();
        spawnedMenu = new GameObject("ContextMenu");
        activeMenu = this;
    }

    public void ForceClose()
    {
        Object.Destroy(spawnedMenu);
        spawnedMenu = null;
        if (activeMenu == this) activeMenu = null;
    }
}

public class PinnedItemController : MonoBehaviour
{
    public bool isDragging, isSelected, permSelected;
    public ContextMenuController contextMenu;
    public EvidenceButtonController evidenceButton;
    public PinnedPinButtonController pinButton;
    public TextMeshProUGUI titleText;

    public RectTransform rect => (RectTransform)transform;

    /// <summary>A press on the pin; a drag starts only once it moves (ForceDrag).</summary>
    public void OnPointerDown(PointerEventData eventData) { }

    public void ForceDrag()
    {
        isDragging = true;
        InterfaceController.Instance.pinnedBeingDragged = this;
    }

    public void SetSelected(bool val, bool updateList) => isSelected = val;
}

public class CasePanelController : MonoBehaviour
{
    public static CasePanelController Instance;
    public RectTransform pinnedContainer;
    public Il2CppSystem.Collections.Generic.List<PinnedItemController> spawnedPins = new();
    public PinnedItemController stringFrom;

    public CasePanelController() { Instance = this; }

    public PinnedItemController PinToCasePanel(Case newCase, Evidence evidence, Il2CppSystem.Collections.Generic.List<Evidence.DataKey> keys,
        bool forceAutoPin, Vector2 position, bool forceOpen)
    {
        // A pin: its frame, its photo on top of it, its title and its menu.
        var go = new GameObject("PinnedItem");
        go.transform.SetParent(pinnedContainer, false);
        var pin = go.AddComponent<PinnedItemController>();
        pin.rect.sizeDelta = new Vector2(120, 160);
        pin.rect.position = position;
        pin.contextMenu = go.AddComponent<ContextMenuController>();
        pin.pinButton = Part<PinnedPinButtonController>(go, "Frame", new Vector2(120, 160));
        pin.evidenceButton = Part<EvidenceButtonController>(go, "Photo", new Vector2(100, 100));
        pin.titleText = Part<TextMeshProUGUI>(go, "Title", new Vector2(100, 20));
        pin.titleText.text = "Evidence " + spawnedPins.Count;
        spawnedPins.Add(pin);
        return pin;
    }

    public PinnedItemController PinToCasePanel(Case newCase, Evidence evidence, Evidence.DataKey key,
        bool forceAutoPin, Vector2 position, bool forceOpen) =>
        PinToCasePanel(newCase, evidence, new Il2CppSystem.Collections.Generic.List<Evidence.DataKey> { key }, forceAutoPin, position, forceOpen);

    private static T Part<T>(GameObject pin, string name, Vector2 size) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(pin.transform, false);
        ((RectTransform)go.transform).sizeDelta = size;
        return go.AddComponent<T>();
    }
}

public class InfoWindow : MonoBehaviour
{
    public bool forceDisableClose;

    public RectTransform rect => (RectTransform)transform;

    public void CloseWindow(bool playSound)
    {
        InterfaceController.Instance.activeWindows.Remove(this);
        Object.Destroy(gameObject);
    }
}

public class InterfaceController : MonoBehaviour
{
    public static InterfaceController Instance;
    public bool desktopMode, showDesktopMap;
    public Il2CppSystem.Collections.Generic.List<MonoBehaviour> currentMouseOverElement = new();
    public PinnedItemController pinnedBeingDragged;
    public Il2CppSystem.Collections.Generic.List<PinnedItemController> selectedPinned = new();
    public Il2CppSystem.Collections.Generic.List<InfoWindow> activeWindows = new();
    public InfoWindow detectiveNotebook;

    public InterfaceController() { Instance = this; }

    /// <summary>Opens a card of 400 x 300 in the middle of the screen.</summary>
    public InfoWindow SpawnWindow(string title)
    {
        var go = new GameObject(title);
        go.transform.SetParent(transform, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(400, 300);
        go.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f);
        var w = go.AddComponent<InfoWindow>();
        activeWindows.Add(w);
        return w;
    }

    public void SetShowDesktopMap(bool val, bool playSound) => showDesktopMap = val;

    public void ToggleNotebook(string page, bool playSound) =>
        detectiveNotebook.gameObject.SetActive(!detectiveNotebook.gameObject.activeSelf);

    /// <summary>The cursor's look follows what is under it; nothing is drawn here.</summary>
    public void UpdateCursorSprite() { }
}

public class InputController : MonoBehaviour
{
    public static InputController Instance;
    public bool mouseInputMode = true, cursorVisible = true;

    public InputController() { Instance = this; }

    /// <summary>A pad hides the mouse cursor; going back to the mouse leaves it as it is.</summary>
    public void SetMouseInputMode(bool val)
    {
        mouseInputMode = val;
        if (!val) SetCursorVisible(false);
    }

    public void SetCursorVisible(bool val) => Cursor.visible = cursorVisible = val;

    public void SetCursorLock(bool val) => Cursor.lockState = val ? CursorLockMode.Locked : CursorLockMode.None;
}

public class VirtualCursorController : MonoBehaviour
{
    public enum StartingMousePosition { Center, MouseCurrentPosition, OnLastInteractable }

    public class VirtualMouse
    {
        public Vector2 screenPosition;
    }

    public static VirtualCursorController Instance;
    public bool isActive;
    public VirtualMouse mouse = new();

    public VirtualCursorController() { Instance = this; }

    public void TryActivateVirtualCursor(StartingMousePosition start, GameObject target)
    {
        isActive = true;
        if (start == StartingMousePosition.Center) mouse.screenPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
        else if (start == StartingMousePosition.MouseCurrentPosition) mouse.screenPosition = Input.mousePosition;
    }
}

public class SliderController : MonoBehaviour
{
    public Slider slider;
    public TextMeshProUGUI displayText;

    public void UpdateDisplayValue() { if (displayText != null) displayText.text = slider.value.ToString(); }
}

public class FloorZoomController : MonoBehaviour
{
    public SliderController floorSlider;
}

public class MapController : MonoBehaviour
{
    public static MapController Instance;
    public Canvas contentCanvas;
    public int currentFloor;

    public MapController() { Instance = this; }

    /// <summary>Called by the floor slider and the floor buttons.</summary>
    public void SetFloorLayer(int newFloor, bool forceLoad = false) => currentFloor = newFloor;

    public void CloseMap(bool playSound) => contentCanvas.enabled = false;
}

public class KeypadController : MonoBehaviour
{
    public bool isTelephone;
    public List<int> input = new();
    private readonly Queue<int> code = new();
    private float nextDigit;

    public void PressNumberButton(int newInt) => input.Add(newInt);

    /// <summary>Types a saved code, a digit every half second from the next frame on.</summary>
    public void OnInputCode(Il2CppSystem.Collections.Generic.List<int> code)
    {
        foreach (var d in code) this.code.Enqueue(d);
        nextDigit = Time.unscaledTime;
    }

    private void Update()
    {
        if (code.Count == 0 || Time.unscaledTime < nextDigit) return;
        nextDigit = Time.unscaledTime + 0.5f;
        PressNumberButton(code.Dequeue());
    }
}

public class ElevatorControlsController : MonoBehaviour
{
    public List<int> calls = new();

    public void PressNumberButton(int newInt) => calls.Add(newInt);
}

public class Player : MonoBehaviour
{
    public static Player Instance;
    public Interactable phoneInteractable;
    public bool mouseLook = true;

    public Player() { Instance = this; }

    public void EnablePlayerMouseLook(bool val, bool forceHideMouseOnDisable) => mouseLook = val;
}

public class MainMenuController : MonoBehaviour
{
    public enum Component { MainMenuButtons, GenerateCityMainMenu }

    public static MainMenuController Instance;
    public MenuComponent currentComponent;

    public MainMenuController() { Instance = this; }
}

/// <summary>One panel of the main menu.</summary>
public class MenuComponent : MonoBehaviour
{
    public MainMenuController.Component component;
    public ButtonController previouslySelected;

    public RectTransform rect => (RectTransform)transform;
}

public class PrototypeDebugPanel : MonoBehaviour
{
    public ButtonController streetsEditModeButton, tileEditModeButton, generateBuildingsButton;

    /// <summary>Puts the pad's selection back on the tile mode button, or clears it.</summary>
    public void ResetControllerSelection(bool deselectCurrent) =>
        EventSystem.current.SetSelectedGameObject(deselectCurrent || tileEditModeButton == null ? null : tileEditModeButton.gameObject);
}

public class CityEditorController : MonoBehaviour
{
    public enum CityEditorMode { tiles, streets }

    public enum CityEditorSubMode { none, placeBuilding }

    public CityEditorMode currentMode;
    public CityEditorSubMode currentSubMode;

    public void SwitchEditorSubMode(CityEditorSubMode newSubMode) => currentSubMode = newSubMode;
}

/// <summary>An option row: its arrows step the choice by one and stop at the ends.</summary>
public class DropdownController : MonoBehaviour
{
    public TMP_Dropdown dropdown;

    public void OnLeftArrow() => dropdown.value = System.Math.Max(0, dropdown.value - 1);

    public void OnRightArrow() => dropdown.value = System.Math.Min(dropdown.options.Count - 1, dropdown.value + 1);
}
