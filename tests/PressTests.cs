/*
 * Tests the one-press-per-click rule on keypads, the phone, elevator buttons and the map floor
 * slider. World.Click starts a click, and a game call that repeats within that click is refused.
 * Presses made by the game itself, presses after enough time has passed, and presses with the
 * setting off all go through.
 */
using System.Collections.Generic;
using SoDControllerFix;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PressTests
{
    [Fact]
    public void One_click_types_one_digit_and_the_games_repeat_is_refused()
    {
        World.New();
        Plugin.LogBlocked.Value = true;
        var phone = World.Add<KeypadController>();
        phone.isTelephone = true;
        World.Click();
        // A frame after the press, the same digit is refused and logged, while a different digit
        // passes.
        phone.PressNumberButton(5);
        Host.Frame();
        phone.PressNumberButton(5);
        phone.PressNumberButton(6);
        Assert.Equal(new[] { 5, 6 }, phone.input);
        Assert.Contains("[FIX] stopped a repeated phone press of 5", World.Log);

        // With OnePressPerClick off, the repeat goes through.
        Plugin.OnePressPerClick.Value = false;
        phone.PressNumberButton(6);
        Assert.Equal(new[] { 5, 6, 6 }, phone.input);
    }

    [Fact]
    public void A_repeat_a_second_after_the_last_press_passes()
    {
        World.New();
        var keypad = World.Add<KeypadController>();
        World.Click();
        keypad.PressNumberButton(2);
        // The same digit is accepted again 1.1 s after the last press.
        Host.Run(1.1f);
        keypad.PressNumberButton(2);
        Assert.Equal(new[] { 2, 2 }, keypad.input);
    }

    [Fact]
    public void A_saved_code_typed_by_the_game_passes_whole()
    {
        World.New();
        var keypad = World.Add<KeypadController>();
        // A code entered through OnInputCode is not treated as repeats, even with four equal
        // digits.
        keypad.OnInputCode(new Il2CppSystem.Collections.Generic.List<int> { 7, 7, 7, 7 });
        Host.Run(2.5f);
        Assert.Equal(new[] { 7, 7, 7, 7 }, keypad.input);
    }

    [Fact]
    public void A_second_elevator_press_in_the_same_frame_is_refused_where_a_keypad_takes_it()
    {
        World.New();
        var elevator = World.Add<ElevatorControlsController>();
        var keypad = World.Add<KeypadController>();
        World.Click();
        // The elevator refuses a second press in the same frame. The keypad accepts both
        // same-frame presses, because it only refuses repeats in later frames.
        elevator.PressNumberButton(3);
        elevator.PressNumberButton(3);
        Assert.Equal(new[] { 3 }, elevator.calls);
        World.Click();
        keypad.PressNumberButton(4);
        keypad.PressNumberButton(4);
        Assert.Equal(new[] { 4, 4 }, keypad.input);
    }

    [Fact]
    public void A_second_floor_step_from_one_press_is_stopped_and_the_slider_put_back()
    {
        World.New();
        var map = World.Add<MapController>();
        var zoom = World.Add<FloorZoomController>();
        zoom.floorSlider = World.Add<SliderController>();
        var slider = zoom.floorSlider.slider = World.Add<Slider>();
        World.Click();
        // Within one click the slider moves to 1 and then 2. The second step is refused, the floor
        // stays at 1, and the slider is set back to 1.
        slider.value = 1;
        map.SetFloorLayer(1, false);
        slider.value = 2;
        map.SetFloorLayer(2, false);
        Assert.Equal(1, map.currentFloor);
        Assert.Equal(1f, slider.value);

        // A new click allows the next step, and a call with true as the second argument passes
        // without any click.
        World.Click();
        map.SetFloorLayer(2, false);
        Assert.Equal(2, map.currentFloor);
        map.SetFloorLayer(3, true);
        Assert.Equal(3, map.currentFloor);
    }
}
