// Stand-in for the other mod, Caseboard Expanded, which the plug-in finds by name: its pin
// selection toggle.
namespace SoDCaseboardExpanded
{
    public static class PinSelect
    {
        /// <summary>Toggles the pin's selection and returns the new state.</summary>
        public static bool Toggle(PinnedItemController pin)
        {
            pin.SetSelected(!pin.isSelected, true);
            return pin.isSelected;
        }
    }
}
