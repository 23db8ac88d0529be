/*
 * Exposes a Unity Toggle's on state as a bool; setting it also raises the local change callback.
 */
using UnityEngine.UI;
namespace Serialization
{
    public class OptionsToggleUI : OptionsBaseUI<Toggle,bool>
    {
        public override bool GetValue()
        {
            return UIObject.isOn;
        }

        public override void SetValue(bool val)
        {
            UIObject.isOn = val;
            OnValueChangedLocal?.Invoke();
        }
    }
}
