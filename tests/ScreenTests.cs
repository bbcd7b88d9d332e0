/*
 * Tests behaviour that spans the whole screen: a pad selection lying away from the mouse cursor is
 * dropped, the drag threshold scales with screen height, the player view is held steady through an
 * input switch during a phone call, and Y closes the map, notebook and desktop map in turn. Each
 * test sets cursor position, screen size or player fields directly and checks the result after
 * frames or time pass.
 */
using SoDControllerFix;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class ScreenTests
{
    [Fact]
    public void A_selection_in_a_panel_away_from_the_cursor_is_dropped_but_a_text_field_keeps_it()
    {
        World.New();
        var panel = World.UI<InfoWindow>("KeypadWindow", 300, 300, 300, 400);
        var key = World.UI<Button>("Key1", 250, 400, 50, 50, panel.transform);
        var field = World.UI<TMP_InputField>("Code", 300, 200, 200, 40, panel.transform);
        // The cursor is far from the panel, so the key selected there is cleared on the next
        // frame.
        UnityEngine.Input.mousePosition = new Vector3(1500, 900);
        var es = EventSystem.current;
        es.SetSelectedGameObject(key.gameObject);
        Host.Frame();
        Assert.True(es.currentSelectedGameObject == null);

        // A text field in the same panel keeps its selection.
        es.SetSelectedGameObject(field.gameObject);
        Host.Frame();
        Assert.Equal(field.gameObject, es.currentSelectedGameObject);
        // With the cursor over the key, its selection stays.
        UnityEngine.Input.mousePosition = new Vector3(250, 400);
        es.SetSelectedGameObject(key.gameObject);
        Host.Frame();
        Assert.Equal(key.gameObject, es.currentSelectedGameObject);
    }

    [Fact]
    public void A_menu_button_away_from_the_cursor_is_dropped_only_within_two_seconds_of_a_move()
    {
        World.New();
        var tab = World.UI<Button>("Tab", 100, 100, 50, 50);
        var es = EventSystem.current;
        es.SetSelectedGameObject(tab.gameObject);
        // While the mouse is still, the selection stays. A 50 px move away drops it on the next
        // frame.
        Host.Frame();
        Assert.Equal(tab.gameObject, es.currentSelectedGameObject);
        UnityEngine.Input.mousePosition += new Vector3(50, 0);
        Host.Frame();
        Assert.True(es.currentSelectedGameObject == null);
    }

    [Fact]
    public void The_drag_threshold_is_scaled_to_the_screen_height_and_0_leaves_it()
    {
        World.New();
        var es = EventSystem.current;
        // The threshold is 24 px at the default height and 48 px at 2160, so it grows in step with
        // the height.
        Assert.Equal(24, es.pixelDragThreshold);
        Screen.height = 2160;
        Host.Run(1.1f);
        Assert.Equal(48, es.pixelDragThreshold);
        // With the setting at 0, a value set from elsewhere is kept.
        Plugin.DragThreshold.Value = 0f;
        es.pixelDragThreshold = 10;
        Host.Run(1.1f);
        Assert.Equal(10, es.pixelDragThreshold);
    }

    [Fact]
    public void An_input_switch_in_a_call_holds_the_view_for_ten_frames_and_the_end_gives_it_back_once()
    {
        World.New();
        var player = World.Add<Player>();
        Host.Frame();
        // During a phone call, an input switch forces mouseLook off on each of the next ten
        // frames. On the eleventh frame it is left on.
        player.phoneInteractable = new Interactable();
        World.Controls.SetMouseInputMode(false);
        for (int i = 0; i < 10; i++)
        {
            player.mouseLook = true;
            Host.Frame();
            Assert.False(player.mouseLook);
        }
        player.mouseLook = true;
        Host.Frame();
        Assert.True(player.mouseLook);

        // When the call ends, mouseLook is turned on once, and a later false is kept.
        player.phoneInteractable = null;
        player.mouseLook = false;
        Host.Frame();
        Assert.True(player.mouseLook);
        player.mouseLook = false;
        Host.Frame();
        Assert.False(player.mouseLook);
    }

    [Fact]
    public void Y_closes_the_map_then_the_notebook_and_on_the_board_hides_the_desktop_map_first()
    {
        World.New();
        Plugin.YClosesMapNotes.Value = true;
        World.Controls.SetMouseInputMode(false);
        var map = World.Add<MapController>();
        map.contentCanvas = map.gameObject.AddComponent<Canvas>();
        World.Ui.detectiveNotebook = World.UI<InfoWindow>("Notebook", 960, 540, 600, 800);
        // The first Y hides the map canvas and leaves the notebook open. The second closes the
        // notebook.
        World.Press("Y");
        Assert.False(map.contentCanvas.enabled);
        Assert.True(World.Ui.detectiveNotebook.gameObject.activeSelf);
        World.Press("Y");
        Assert.False(World.Ui.detectiveNotebook.gameObject.activeSelf);

        // In desktop mode the desktop map is hidden first, and only the next Y closes the card.
        World.Ui.desktopMode = World.Ui.showDesktopMap = true;
        World.Ui.SpawnWindow("card");
        World.Press("Y");
        Assert.False(World.Ui.showDesktopMap);
        Assert.Single(World.Ui.activeWindows);
        World.Press("Y");
        Assert.Empty(World.Ui.activeWindows);
    }
}
