/*
 * Binds a TMP_Dropdown to an int option index; SetValue itself invokes only OnValueChangedLocal,
 * not OnUIChanged or OnUIChangedUE.
 */
using TMPro;

namespace Serialization
{
    public class OptionsDropdownUI : OptionsBaseUI<TMP_Dropdown, int>
    {
        public override int GetValue()
        {
            return UIObject.value;
        }

        public override void SetValue(int val)
        {
            UIObject.value = val;
            OnValueChangedLocal?.Invoke();
        }
    }
}
