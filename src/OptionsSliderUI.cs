/*
 * Exposes a Unity Slider's float value to the options base; setting it also raises the local
 * change callback.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Serialization
{
    public class OptionsSliderUI : OptionsBaseUI<Slider, float>
    {
        public override float GetValue()
        {
            return UIObject.value;
        }

        public override void SetValue(float val)
        {
            UIObject.value = val;
            OnValueChangedLocal?.Invoke();
        }
    }
}
