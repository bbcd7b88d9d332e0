// Stand-in for Rewired: pads whose named buttons and axes the player (or a test) presses,
// read as they stood at the start of the frame; the game's action map; the UI input module
// that sends the d-pad's moves to the selected control.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Rewired
{
    public class Controller
    {
        public class ControllerElementIdentifier
        {
            public string name { get; internal set; }
        }

        public class Button
        {
            public ControllerElementIdentifier elementIdentifier { get; } = new();
        }
    }

    public class Joystick : Controller
    {
        private readonly List<Button> buttons;
        private readonly bool[] live, now, before;
        private readonly float[] liveAxes, axes;

        public Joystick(int axisCount, params string[] buttonNames)
        {
            buttons = buttonNames.Select(n => new Button { elementIdentifier = { name = n } }).ToList();
            live = new bool[buttons.Count]; now = new bool[buttons.Count]; before = new bool[buttons.Count];
            liveAxes = new float[axisCount]; axes = new float[axisCount];
        }

        public IList<Button> Buttons => buttons;

        public int buttonCount => buttons.Count;

        public int axisCount => axes.Length;

        public bool GetButton(int i) => now[i];

        public bool GetButtonDown(int i) => now[i] && !before[i];

        public float GetAxis(int i) => axes[i];

        /// <summary>The player's hand on a button, by its name, seen from the next frame on.</summary>
        public void Set(string name, bool down) => live[IndexOf(name)] = down;

        internal int IndexOf(string name) => buttons.FindIndex(b => b.elementIdentifier.name == name);

        public void SetAxis(int i, float value) => liveAxes[i] = value;

        internal void NextFrame()
        {
            now.CopyTo(before, 0);
            live.CopyTo(now, 0);
            liveAxes.CopyTo(axes, 0);
        }
    }

    public class InputAction
    {
        public int id { get; internal set; }

        public string name { get; internal set; }

        // The pad button this action is mapped to.
        internal string element;
    }

    public class Player
    {
        /// <summary>
        /// Any pad counts for the player here, whether or not it is assigned to that player;
        /// Rewired reads only the controllers assigned to the player, through that player's maps.
        /// </summary>
        private static bool Any(int actionId, System.Func<Joystick, int, bool> read)
        {
            var a = ReInput.mapping.GetAction(actionId);
            return a != null && ReInput.controllers.joysticks.Any(j =>
            {
                int i = j.IndexOf(a.element);
                return i >= 0 && read(j, i);
            });
        }

        public bool GetButton(int actionId) => Any(actionId, (j, i) => j.GetButton(i));

        public bool GetButtonDown(int actionId) => Any(actionId, (j, i) => j.GetButtonDown(i));
    }

    public static class ReInput
    {
        public sealed class ControllerHelper
        {
            internal readonly List<Joystick> joysticks = new();

            public void Add(Joystick j) => joysticks.Add(j);

            /// <summary>
            /// The id here is the pad's place in the order it was added, and a negative id throws;
            /// Rewired looks a joystick up by its own joystick id.
            /// </summary>
            public Joystick GetJoystick(int id) => id < joysticks.Count ? joysticks[id] : null;
        }

        public sealed class MappingHelper
        {
            // The game's actions on the pad's buttons.
            private readonly List<InputAction> actions = new()
            {
                new InputAction { id = 0, name = "Select", element = "A" },
                new InputAction { id = 1, name = "Secondary", element = "Y" },
            };

            public int GetActionId(string name) => actions.FirstOrDefault(a => a.name == name)?.id ?? -1;

            public InputAction GetAction(int id) => actions.FirstOrDefault(a => a.id == id);
        }

        public sealed class PlayerHelper
        {
            private readonly Player player = new();

            public Player GetPlayer(int id) => id == 0 ? player : null;
        }

        public static ControllerHelper controllers { get; } = new();

        public static MappingHelper mapping { get; } = new();

        public static PlayerHelper players { get; } = new();

        internal static void NextFrame() { foreach (var j in controllers.joysticks) j.NextFrame(); }
    }
}

namespace Rewired.Integration.UnityUI
{
    /// <summary>Sends a move to the selected control when a d-pad button or the stick is
    /// newly pushed; the control's explicit link says where the selection goes.</summary>
    public class RewiredStandaloneInputModule : BaseInputModule
    {
        private Vector2 move, lastMove;

        /// <summary>
        /// Only moves are handled, with a fixed 0.5 cutoff on the stick and no repeat while a
        /// direction is held; Rewired's module also sends submit, cancel and pointer events and
        /// repeats held moves.
        /// </summary>
        public override void Process()
        {
            var pad = ReInput.controllers.GetJoystick(0);
            if (pad == null) return;
            lastMove = move;
            move = default;
            for (int i = 0; i < pad.buttonCount; i++)
            {
                if (!pad.GetButton(i)) continue;
                var n = pad.Buttons[i].elementIdentifier.name;
                move += n == "D-Pad Up" ? Vector2.up : n == "D-Pad Down" ? Vector2.down
                    : n == "D-Pad Left" ? Vector2.left : n == "D-Pad Right" ? Vector2.right : default;
            }
            if (pad.axisCount > 1 && move == default) move = new Vector2(Round(pad.GetAxis(0)), Round(pad.GetAxis(1)));
            if (move != default && move != lastMove) SendMoveEventToSelectedObject();
        }

        private static float Round(float v) => v > 0.5f ? 1 : v < -0.5f ? -1 : 0;

        /// <summary>
        /// The selection is changed directly and true comes back even when no link exists;
        /// Rewired's module sends a move event through the event system to the selected object and
        /// lets its handler decide.
        /// </summary>
        protected bool SendMoveEventToSelectedObject()
        {
            var es = EventSystem.current;
            var s = es != null && es.currentSelectedGameObject != null ? es.currentSelectedGameObject.GetComponent<Selectable>() : null;
            if (s == null) return false;
            var to = System.Math.Abs(move.x) > System.Math.Abs(move.y)
                ? (move.x > 0 ? s.FindSelectableOnRight() : s.FindSelectableOnLeft())
                : (move.y > 0 ? s.FindSelectableOnUp() : s.FindSelectableOnDown());
            if (to != null) es.SetSelectedGameObject(to.gameObject);
            return true;
        }
    }
}
