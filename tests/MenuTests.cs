/*
 * Tests menu navigation on built layouts. GenerateCity makes a main menu panel with four buttons
 * in a two-by-two grid, CityEditor makes an editor screen with a left column, and Row makes a
 * three-option dropdown row. The tests check the explicit neighbour links given to each button,
 * which control the pad selects or returns to, what B and other pad buttons do on these screens,
 * and whether option rows wrap at their ends. Each helper calls World.New first, so calling one
 * again starts from an empty world.
 */
using System.Linq;
using SoDControllerFix;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class MenuTests
{
    /// <summary>
    /// The grid has Size (800,700) and Seed (1100,700) on top, with Name (800,500) and Generate
    /// (1100,500) below. Larger y is higher up, and b[0] is the top-left button.
    /// </summary>
    private static ButtonController[] GenerateCity(out MenuComponent panel)
    {
        World.New();
        var menu = World.Add<MainMenuController>();
        panel = World.UI<MenuComponent>("GenerateCity", 960, 540, 1200, 800);
        // The panel becomes the menu's current component, so its buttons are the ones navigated.
        panel.component = MainMenuController.Component.GenerateCityMainMenu;
        menu.currentComponent = panel;
        var p = panel.transform;
        return new[]
        {
            World.UI<ButtonController>("Size", 800, 700, 200, 60, p), World.UI<ButtonController>("Seed", 1100, 700, 200, 60, p),
            World.UI<ButtonController>("Name", 800, 500, 200, 60, p), World.UI<ButtonController>("Generate", 1100, 500, 200, 60, p),
        };
    }

    [Fact]
    public void Generate_city_controls_get_links_to_their_nearest_neighbours_and_the_pad_follows_them()
    {
        var b = GenerateCity(out _);
        World.Controls.SetMouseInputMode(false);
        Host.Frame();
        // Links go to the nearest button in each direction. Size gets Seed to the right and Name
        // below, and nothing above because it is on the top row.
        var nav = b[0].button.navigation;
        Assert.Equal(Navigation.Mode.Explicit, nav.mode);
        Assert.Equal(b[1].button, nav.selectOnRight);
        Assert.Equal(b[2].button, nav.selectOnDown);
        Assert.Null(nav.selectOnUp);
        Assert.Equal(b[0].button, b[2].button.navigation.selectOnUp);
        var es = EventSystem.current;
        // Entering pad mode with nothing selected selects the top-left button.
        Assert.Equal(b[0].gameObject, es.currentSelectedGameObject);

        World.Press("D-Pad Right");
        Assert.Equal(b[1].gameObject, es.currentSelectedGameObject);
        // Each pad move is logged with the screen name and the pad button used.
        Assert.Contains("[NAV] MOVE Generate City: pad D-Pad Right", World.Log);
    }

    [Fact]
    public void Links_the_game_refreshes_are_put_back_and_none_are_made_with_the_option_off()
    {
        var b = GenerateCity(out _);
        Host.Frame();
        // After the game refreshes its automatic navigation, the link must still point right to
        // Seed.
        b[0].RefreshAutomaticNavigation();
        Assert.Equal(b[1].button, b[0].button.navigation.selectOnRight);

        b = GenerateCity(out _);
        // With CityScreensNav off, the buttons keep Unity's automatic navigation even after half a
        // second.
        Plugin.CityScreensNav.Value = false;
        Host.Run(0.5f);
        Assert.Equal(Navigation.Mode.Automatic, b[0].button.navigation.mode);
    }

    [Fact]
    public void B_goes_back_to_the_panels_last_selection()
    {
        var b = GenerateCity(out var panel);
        World.Controls.SetMouseInputMode(false);
        Host.Frame();
        var es = EventSystem.current;
        // Selecting Generate for one frame makes it the panel's remembered selection, so B brings
        // it back after the selection is cleared.
        es.SetSelectedGameObject(b[3].gameObject);
        Host.Frame();
        es.SetSelectedGameObject(null);
        World.Press("B");
        Assert.Equal(b[3].gameObject, es.currentSelectedGameObject);
    }

    [Fact]
    public void With_nothing_selected_the_remembered_button_comes_before_the_top_left_one()
    {
        var b = GenerateCity(out var panel);
        // A remembered button wins over the top-left default when pad mode starts.
        panel.previouslySelected = b[3];
        World.Controls.SetMouseInputMode(false);
        Host.Frame();
        Assert.Equal(b[3].gameObject, EventSystem.current.currentSelectedGameObject);
    }

    [Fact]
    public void Another_pad_button_ends_typing_in_a_text_field()
    {
        var b = GenerateCity(out var panel);
        var field = World.UI<TMP_InputField>("CityName", 950, 300, 400, 60, panel.transform);
        World.Controls.SetMouseInputMode(false);
        EventSystem.current.SetSelectedGameObject(field.gameObject);
        Host.Run(0.1f);
        // The field is activated while A is down and must still be focused after A is released.
        World.Pad.Set("A", true);
        Host.Frame();
        field.ActivateInputField();
        World.Pad.Set("A", false);
        Host.Run(0.1f);
        Assert.True(field.isFocused);
        // A different pad button ends the typing.
        World.Press("X");
        Assert.False(field.isFocused);
    }

    private static PrototypeDebugPanel CityEditor(out RectTransform column)
    {
        World.New();
        // Full-screen editor with a 300-wide column named CityEditorPanel at its left edge.
        var editor = World.UI<PrototypeDebugPanel>("CityEditor", 960, 540, 1920, 1080);
        column = World.UI<RectTransform>("CityEditorPanel", 150, 540, 300, 1000, editor.transform);
        return editor;
    }

    [Fact]
    public void In_the_city_editor_B_leaves_a_map_sub_mode_and_the_editors_reset_is_skipped()
    {
        var editor = CityEditor(out var column);
        editor.tileEditModeButton = World.UI<ButtonController>("Tiles", 150, 900, 200, 60, column);
        editor.streetsEditModeButton = World.UI<ButtonController>("Streets", 150, 800, 200, 60, column);
        var city = World.Add<CityEditorController>();
        city.currentMode = CityEditorController.CityEditorMode.streets;
        city.currentSubMode = CityEditorController.CityEditorSubMode.placeBuilding;
        World.Controls.SetMouseInputMode(false);
        Host.Run(2.5f);
        World.Press("B");
        // B in a placement sub mode returns to no sub mode and selects the button for the current
        // mode, here Streets.
        Assert.Equal(CityEditorController.CityEditorSubMode.none, city.currentSubMode);
        var es = EventSystem.current;
        Assert.Equal(editor.streetsEditModeButton.gameObject, es.currentSelectedGameObject);

        // A reset call with false leaves that selection alone, while a call with true clears it.
        editor.ResetControllerSelection(false);
        Assert.Equal(editor.streetsEditModeButton.gameObject, es.currentSelectedGameObject);
        editor.ResetControllerSelection(true);
        Assert.True(es.currentSelectedGameObject == null);
    }

    [Fact]
    public void In_the_city_editor_B_on_the_panel_closes_an_open_side_window()
    {
        var editor = CityEditor(out var column);
        var tiles = World.UI<ButtonController>("Tiles", 150, 900, 200, 60, column);
        var more = World.UI<Button>("MoreCityOptionsButton", 150, 700, 200, 60, column);
        var window = World.UI<RectTransform>("CityOptionsLeftPanel", 600, 540, 400, 800, editor.transform).gameObject;
        // The More button's listener toggles the side window open and shut.
        more.onClick.AddListener(() => window.SetActive(!window.activeSelf));
        World.Controls.SetMouseInputMode(false);
        Host.Run(2.5f);
        EventSystem.current.SetSelectedGameObject(tiles.gameObject);
        World.Press("B");
        // B with a column button selected closes the open window and moves the selection to More.
        Assert.False(window.activeSelf);
        Assert.Equal(more.gameObject, EventSystem.current.currentSelectedGameObject);
    }

    private static DropdownController Row(string name, int value)
    {
        var row = World.Add<DropdownController>(name);
        row.dropdown = World.Add<TMP_Dropdown>();
        // Three options, so valid values run from 0 to 2.
        row.dropdown.options = new[] { "Easy", "Normal", "Hard" }.Select(t => new TMP_Dropdown.OptionData(t)).ToList();
        row.dropdown.value = value;
        return row;
    }

    [Fact]
    public void Option_rows_go_round_at_their_ends()
    {
        World.New();
        var row = Row("Difficulty", 2);
        // From the last option, right wraps to 0. Left from 0 wraps to 2, and left again simply
        // steps to 1.
        row.OnRightArrow();
        Assert.Equal(0, row.dropdown.value);
        row.OnLeftArrow();
        Assert.Equal(2, row.dropdown.value);
        row.OnLeftArrow();
        Assert.Equal(1, row.dropdown.value);
    }

    [Fact]
    public void Rows_in_WrapSkipRows_and_every_row_with_WrapOptions_off_stop_at_the_end()
    {
        World.New();
        // A row with this name is not wrapped by default, so right at 2 stays at 2.
        var skipped = Row("CityWidthDropdown", 2);
        skipped.OnRightArrow();
        Assert.Equal(2, skipped.dropdown.value);
        // With WrapOptions off, left at 0 stays at 0 for any row.
        Plugin.WrapOptions.Value = false;
        var row = Row("Difficulty", 0);
        row.OnLeftArrow();
        Assert.Equal(0, row.dropdown.value);
    }
}
