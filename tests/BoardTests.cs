/*
 * Drives the board features through the World and Host harness. Each test builds a fresh board
 * with World.New, feeds pad buttons, mouse keys and cursor positions, advances frames or time, and
 * then checks windows, menus, selection, cursor state and card positions. Many tests depend on
 * exact frame counts after a press or a release, so the Host.Frame calls and their order are part
 * of what is being checked. Plugin settings are changed mid-test through the static Plugin
 * entries. Tap is the shared pad press-and-release sequence on a pin.
 */
using System.Linq;
using SoDControllerFix;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class BoardTests
{
    /// <summary>
    /// Shared left-button pointer event passed to OnPointerDown, so every pin press counts as a
    /// primary-button press.
    /// </summary>
    private static readonly PointerEventData Left = new(null) { button = PointerEventData.InputButton.Left };

    [Fact]
    public void Switching_input_on_the_board_brings_back_the_right_cursor()
    {
        World.New(board: true);
        World.Controls.SetMouseInputMode(false);
        // Pad mode must bring up the virtual cursor.
        Assert.True(VirtualCursorController.Instance.isActive);

        World.Controls.SetMouseInputMode(true);
        Assert.True(Cursor.visible);
        // Just after returning to mouse mode, a lock set from elsewhere is cleared on the next
        // frame. After 1.1 s the same lock is left in place, so the cursor is only guarded for a
        // window shorter than that.
        Cursor.lockState = CursorLockMode.Locked;
        Host.Frame();
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Host.Run(1.1f);
        Cursor.lockState = CursorLockMode.Locked;
        Host.Frame();
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void Y_closes_the_top_card_asks_a_pins_menu_and_closes_an_open_menu()
    {
        World.New(board: true);
        World.Controls.SetMouseInputMode(false);
        var first = World.Ui.SpawnWindow("first");
        World.Ui.SpawnWindow("second");
        // With two cards open, Y closes only the later one.
        World.Press("Y");
        Assert.Equal(new[] { first }, World.Ui.activeWindows);

        var pin = World.Pin(300, 300);
        World.Ui.currentMouseOverElement.Add(pin.evidenceButton);
        World.Pad.Set("Y", true);
        // Holding Y over the pin opens nothing on the first frame and opens the pin's context menu
        // on the second.
        Host.Frame();
        Assert.True(ContextMenuController.activeMenu == null);
        Host.Frame();
        Assert.Equal(pin.contextMenu, ContextMenuController.activeMenu);
        World.Pad.Set("Y", false);
        Host.Frame();

        // A fresh Y press closes the open menu. A menu opened directly is also gone a frame later,
        // and the first card is still the only window.
        World.Press("Y");
        Assert.True(ContextMenuController.activeMenu == null);
        pin.contextMenu.OpenMenu();
        Host.Frame();
        Assert.True(ContextMenuController.activeMenu == null);
        Assert.Single(World.Ui.activeWindows);
    }

    [Fact]
    public void Y_is_the_games_with_YClosesTopCard_off()
    {
        World.New(board: true);
        // With the option off, Y leaves the card open.
        Plugin.YClosesCard.Value = false;
        World.Controls.SetMouseInputMode(false);
        World.Ui.SpawnWindow("card");
        World.Press("Y");
        Assert.Single(World.Ui.activeWindows);
    }

    [Fact]
    public void A_right_click_on_a_pinned_photo_opens_the_pins_menu_once()
    {
        World.New(board: true);
        var pin = World.Pin(300, 300);
        pin.evidenceButton.OnRightClick();
        var menu = pin.contextMenu.spawnedMenu;
        Assert.Equal(pin.contextMenu, ContextMenuController.activeMenu);
        // A second right click keeps the menu instance already spawned rather than spawning
        // another.
        pin.evidenceButton.OnRightClick();
        Assert.Same(menu, pin.contextMenu.spawnedMenu);

        var other = World.UI<ButtonController>("Tab", 100, 100, 50, 50);
        var own = other.gameObject.AddComponent<ContextMenuController>();
        // A plain button carrying its own ContextMenuController opens its own menu, not a pin's.
        other.OnRightClick();
        Assert.Equal(own, ContextMenuController.activeMenu);
    }

    [Fact]
    public void A_pinned_photo_under_the_cursor_is_put_on_top()
    {
        World.New(board: true);
        var pin = World.Pin(300, 300);
        // The evidence button is added first and the pin button after it. After one frame the
        // evidence button must be last in the list.
        World.Ui.currentMouseOverElement.Add(pin.evidenceButton);
        World.Ui.currentMouseOverElement.Add(pin.pinButton);
        Host.Frame();
        Assert.Equal(pin.evidenceButton, World.Ui.currentMouseOverElement.Last());
    }

    /// <summary>
    /// A goes down a frame before OnPointerDown, so the pointer-down arrives while A is already
    /// held. It is then held for hold seconds, released, and one more frame runs.
    /// </summary>
    private static void Tap(PinnedItemController pin, float hold = 0f)
    {
        World.Pad.Set("A", true);
        Host.Frame();
        pin.OnPointerDown(Left);
        Host.Run(hold);
        World.Pad.Set("A", false);
        Host.Frame();
    }

    [Fact]
    public void A_pad_tap_on_a_card_opens_it_two_frames_after_the_release()
    {
        World.New(board: true);
        var pin = World.Pin(300, 300);
        Tap(pin);
        // Tap already ran the release frame. The card is still absent one frame later and appears
        // on the second, and half a second more adds no second copy.
        Host.Frame();
        Assert.Empty(World.Ui.activeWindows);
        Host.Frame();
        Assert.Single(World.Ui.activeWindows);
        Host.Run(0.5f);
        Assert.Single(World.Ui.activeWindows);
    }

    [Fact]
    public void A_drag_a_long_press_a_new_pin_or_a_mouse_click_opens_nothing_extra()
    {
        World.New(board: true);
        var pin = World.Pin(300, 300);
        World.Pad.Set("A", true);
        Host.Frame();
        pin.OnPointerDown(Left);
        // A drag between press and release must not open the card.
        pin.ForceDrag();
        World.Pad.Set("A", false);
        Host.Run(0.5f);
        pin.isDragging = false;
        // With HoldToSelect at 0, a 1.6 s hold opens nothing either, and a pin just created by
        // PinToCasePanel opens nothing on its first tap.
        Plugin.HoldToSelect.Value = 0f;
        Tap(pin, 1.6f);
        Host.Run(0.5f);
        var fresh = World.Board.PinToCasePanel(new Case(), new Evidence(), Evidence.DataKey.photo, false, new Vector2(600, 300), false);
        Tap(fresh);
        Host.Run(0.5f);
        Assert.Empty(World.Ui.activeWindows);

        // A real mouse press followed by the game's own clicks still opens exactly one card.
        UnityEngine.Input.SetKey(KeyCode.Mouse0, true);
        Host.Frame();
        pin.OnPointerDown(Left);
        UnityEngine.Input.SetKey(KeyCode.Mouse0, false);
        Host.Frame();
        pin.pinButton.OnLeftClick();
        pin.evidenceButton.OnLeftClick();
        Host.Run(0.5f);
        Assert.Single(World.Ui.activeWindows);
    }

    [Fact]
    public void A_pad_frame_tap_opens_the_card_at_once_and_once()
    {
        World.New(board: true);
        var pin = World.Pin(300, 300);
        Tap(pin);
        // After a pad tap, the pin button's click opens the card at once instead of starting a
        // string, and no second card follows.
        pin.pinButton.OnLeftClick();
        Assert.Single(World.Ui.activeWindows);
        Assert.Null(World.Board.stringFrom);
        Host.Run(0.5f);
        Assert.Single(World.Ui.activeWindows);
    }

    [Fact]
    public void A_pad_hold_toggles_the_selection_and_swallows_the_release_click()
    {
        World.New(board: true);
        var pin = World.Pin(300, 300);
        // A 0.8 s hold selects the pin, and the click that follows the release is swallowed, so no
        // card opens.
        Tap(pin, 0.8f);
        Assert.True(pin.isSelected);
        pin.evidenceButton.OnLeftClick();
        Host.Run(0.5f);
        Assert.Empty(World.Ui.activeWindows);

        // With HoldToSelect at 0 the same hold no longer toggles, so the pin stays selected from
        // before.
        Plugin.HoldToSelect.Value = 0f;
        Tap(pin, 0.8f);
        Host.Run(0.5f);
        Assert.True(pin.isSelected);
    }

    [Fact]
    public void A_held_and_moved_on_empty_board_box_selects_and_keeps_the_pins()
    {
        World.New(board: true);
        var inside = new[] { World.Pin(300, 300), World.Pin(400, 350) };
        var outside = World.Pin(1500, 800);
        var cursor = VirtualCursorController.Instance.mouse;
        // The box goes from (200,200) to (500,500). That covers the pins at (300,300) and
        // (400,350) but not the one at (1500,800).
        cursor.screenPosition = new Vector2(200, 200);
        World.Pad.Set("A", true);
        Host.Run(0.2f);
        cursor.screenPosition = new Vector2(500, 500);
        Host.Frame();
        Assert.True(GameObject.Find("cfx-box-select").activeInHierarchy);
        World.Pad.Set("A", false);
        Host.Frame();
        Assert.All(inside, p => Assert.True(p.isSelected && World.Ui.selectedPinned.Contains(p)));
        Assert.False(outside.isSelected);

        // A deselect by the game right after the box select is undone on the next frame.
        inside[0].SetSelected(false, true);
        Host.Frame();
        Assert.True(inside[0].isSelected);
        // An A press on empty board at (1000,100) ends that hold, and after it the same deselect
        // sticks.
        cursor.screenPosition = new Vector2(1000, 100);
        World.Press("A");
        inside[0].SetSelected(false, true);
        Host.Frame();
        Assert.False(inside[0].isSelected);
    }

    [Fact]
    public void An_open_card_past_an_edge_is_moved_on_screen_once_nothing_is_held()
    {
        World.New(board: true);
        var card = World.Ui.SpawnWindow("card");
        card.rect.position = new Vector3(1900, 1000);
        // While the left mouse button is held, and on the frame of its release, the card stays
        // past the edge.
        UnityEngine.Input.SetKey(KeyCode.Mouse0, true);
        Host.Run(0.5f);
        Assert.Equal(1900f, card.rect.position.x);
        UnityEngine.Input.SetKey(KeyCode.Mouse0, false);
        Host.Frame();
        Assert.Equal(1900f, card.rect.position.x);
        Host.Run(0.3f);
        // After 0.3 s more the card has moved in: x = 1920 - 19.2 - 200 = 1700.8 and y = 1080 ×
        // 0.89 - 150 = 811.2.
        Assert.Equal(1920 - 19.2f - 200, card.rect.position.x, 2);
        Assert.Equal(1080 * 0.89f - 150, card.rect.position.y, 2);
    }
}
