namespace HipEye2
{
    /// <summary>
    /// What a camera window button does; the values are the Function combo-box indexes.
    /// </summary>
    public enum ButtonFunction
    {
        None = -1,
        Switch_1 = 0,               // Unlock
        Switch_2 = 1,               // Light
        Toggle_External_Camera = 2,
        Switch_3 = 3,
        Switch_4 = 4
    }

    /// <summary>
    /// One of the four camera window buttons.
    /// </summary>
    public class ButtonSettings
    {
        public string _name;
        public int    _function;    // a ButtonFunction
        public int    _icon;        // a ButtonIcons index; -1: no icon
        public bool   _hangup;      // also hang the call up

        public ButtonSettings() : this("", (int)ButtonFunction.None, -1, false)
        {
        }

        public ButtonSettings(string name, int function, int icon, bool hangup)
        {
            _name     = name;
            _function = function;
            _icon     = icon;
            _hangup   = hangup;
        }
    }
}
