using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace Serialization
{
    public class PopupDialogButtonUI : MonoBehaviour
    {
        [SerializeField] TextMeshProUGUI titleTMP;
        [SerializeField] TextMeshProUGUI subTextTMP;
        public Action OnPressed;
        PopupDialogUI parent;
        public void Inject(PopupDialogUI parent)
        {
            this.parent = parent;
        }

        public void Set(PopupDialogButtonUIData data)
        {
            titleTMP.SetText(data.title);
            SetSubText(data.desc);
            // Replaces any earlier handler, so a reused button only runs the action of the latest
            // data. The data is stored as the dialog's result before its action runs.
            OnPressed = (Action)(() => parent.result = data) + data.action;
        }

        public void SetSubText(string text)
        {
            // Empty or null text hides the sub-text object instead of showing a blank line.
            if (!string.IsNullOrEmpty(text))
            {
                subTextTMP.gameObject.SetActive(true);
                subTextTMP.SetText(text);
            }
            else
            {
                subTextTMP.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Does nothing if no action has been set.
        /// </summary>
        public void Press()
        {
            OnPressed?.Invoke();
        }
    }

    public class PopupDialogButtonUIData
    {
        public string title;
        public string desc;
        public Action action;
    }
}
