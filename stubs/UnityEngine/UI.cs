// Stand-in for Unity's UI: UnityEngine.Events, the UnityEngine.UI Slider and Toggle, and the TMPro
// TMP_Dropdown and TextMeshProUGUI. A value set through the control's property raises
// onValueChanged when it changes, as a player's drag or click does; SetValueWithoutNotify and
// SetIsOnWithoutNotify don't.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    /// <summary>
    /// Its listeners are set in the scene's files, and the module's code adds none.
    /// </summary>
    public class UnityEvent
    {
        public void Invoke()
        {
        }
    }

    public class UnityEvent<T0>
    {
        private Action<T0> _calls;

        public void AddListener(Action<T0> call) => _calls += call;

        public void Invoke(T0 arg0) => _calls?.Invoke(arg0);
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// What Slider, Toggle and TMP_Dropdown share in this stand-in: a value and its change event.
    /// </summary>
    public abstract class Selectable<T> : MonoBehaviour
    {
        protected T m_Value;

        public UnityEvent<T> onValueChanged { get; } = new UnityEvent<T>();

        protected void Set(T input, bool sendCallback)
        {
            if (EqualityComparer<T>.Default.Equals(m_Value, input))
                return;
            m_Value = input;
            if (sendCallback)
                onValueChanged.Invoke(input);
        }
    }

    public class Slider : Selectable<float>
    {
        public float value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);
    }

    public class Toggle : Selectable<bool>
    {
        public bool isOn
        {
            get => m_Value;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
    }
}

namespace TMPro
{
    public class TMP_Dropdown : Selectable<int>
    {
        public List<OptionData> options { get; } = new List<OptionData>();

        public int value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        public void ClearOptions() => options.Clear();

        public void AddOptions(List<OptionData> options) => this.options.AddRange(options);

        public class OptionData
        {
            public string text;

            public OptionData(string text)
            {
                this.text = text;
            }
        }
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; private set; }

        public void SetText(string sourceText) => text = sourceText;
    }
}
