/*
 * Shows a dialog with a title, a description and buttons built from data, and lets an async caller
 * await the choice. Each show resets the shared result, rebuilds the buttons and opens the view; a
 * press stores its data in result, runs its action, then the finish callback and Close. A null
 * result when the wait ends becomes an error named Cancel.
 */
using System;
using UnityEngine;
using Cysharp.Threading.Tasks;
using Architecture;
using System.Collections.Generic;
using TMPro;
using Architecture.Result;
using UnityEngine.UI;
using System.Threading;

namespace Serialization
{
    public class PopupDialogUI : MonoBehaviour
    {
        [SerializeField] ViewMono _viewMono;
        [SerializeField] TextMeshProUGUI titleTMP, descTMP;
        [SerializeField] GameObject buttonPrefab, buttonPanel;
        /// <summary>
        /// Null until a press stores the pressed button's data here; each show resets it so an old
        /// choice can't end the new wait.
        /// </summary>
        [NonSerialized] public PopupDialogButtonUIData result;
        List<PopupDialogButtonUI> buttons;
        /// <summary>
        /// Pressed by CloseWithDefault and given the countdown text; SetButtons sets it to the
        /// button whose data matches the default, or to the added Close button.
        /// </summary>
        PopupDialogButtonUI currentButtonDefault;
        int TimerCorTimeLeftSec;
        /// <summary>
        /// Runs after a press in the first show form; the yes/cancel form sets it to null.
        /// </summary>
        Action finishedDialogActionCallback;

        CancellationTokenSource _cts;
        public async UniTask<Result> SetupAndShowAsync(string title, string desc, IList<PopupDialogButtonUIData> buttonsData, PopupDialogButtonUIData setAsDefault, int time = 10, Action finishedDialogCallback = null, IProgress<string> progress = null)
        {
            result = null;
            finishedDialogActionCallback = finishedDialogCallback;

            buttonPanel.transform.DestroyChildren();

            buttons = new List<PopupDialogButtonUI>();
            SetTitle(title);
            SetDesc(desc);
            SetButtons(buttonsData, setAsDefault);
            Show();

            // Runs unawaited beside the wait: with the default 10 seconds the default button's sub
            // text shows 9, 8 and so on down to 0, one step a second, then that button is pressed.
            StartTimerCancelAsync(time, progress).Forget();
            // Closing the view alone doesn't end this wait; a press ends it because the button
            // stores its data in result before anything else.
            await UniTask.WaitUntil(() => result != null || (_viewMono.CurrentState == ViewState.Destroyed || _viewMono.CurrentState == ViewState.BeingDestroyed));

            return result == null ? new ErrorResult("Cancel") : new OKResult<PopupDialogButtonUIData>(result);
        }

        public async UniTask<Result> SetupAndShowYesCancelAsync(string title, string desc, CancellationToken token = default)
        {
            _cts = _cts.RefreshAndLinkWithEx(new[] { token });
            result = null;
            finishedDialogActionCallback = null;

            buttonPanel.transform.DestroyChildren();

            buttons = new List<PopupDialogButtonUI>();
            SetTitle(title);
            SetDesc(desc);
            List<PopupDialogButtonUIData> buttonsData = new List<PopupDialogButtonUIData>();
            // Declared first so the Yes action can refer to its own data object.
            PopupDialogButtonUIData yesButtonData = null;
            yesButtonData = new PopupDialogButtonUIData()
            {
                title = "Yes",
                action = () =>
                {
                    result = yesButtonData;
                    Close();
                }
            };
            buttonsData.Add(yesButtonData);
            PopupDialogButtonUIData cancelButtonData = new PopupDialogButtonUIData()
            {
                title = "Cancel",
                action = () =>
                {
                    // The press has already stored this data as result; clearing it makes the
                    // method return the Cancel error.
                    result = null;
                    Close();
                }
            };
            buttonsData.Add(cancelButtonData);
            // Cancel is the default, so CloseWithDefault picks it; no countdown runs in this form.
            SetButtons(buttonsData, cancelButtonData);
            Show();


            // After Cancel, result stays null, so this wait ends through the token source check
            // once Close has disposed the source and set it to null.
            await UniTask.WaitUntil(() => result != null || (_viewMono.CurrentState == ViewState.Destroyed || _viewMono.CurrentState == ViewState.BeingDestroyed) || _cts.IsNullOrCanceled());

            return result == null ? new ErrorResult("Cancel") : new OKResult<PopupDialogButtonUIData>(result);
        }

        void SetButtons(IList<PopupDialogButtonUIData> buttonsData, PopupDialogButtonUIData setAsDefault)
        {
            foreach (var buttonData in buttonsData)
            {
                PopupDialogButtonUI button = Instantiate(buttonPrefab, buttonPanel.transform, false).GetComponent<PopupDialogButtonUI>();
                button.Inject(this);
                button.Set(buttonData);
                // Appends a close step to the button's press, so the caller's data object is left
                // as it was and can be shown again.
                button.OnPressed += () =>
                {
                    finishedDialogActionCallback?.Invoke();
                    Close();
                };
                // Matched by reference, so the default must be the same object as one in the list.
                if (setAsDefault == buttonData)
                    currentButtonDefault = button;

            }
            // With no default given, an extra Close button is added and made default; its press
            // stores its own data, so the first form returns OK with it, not Cancel.
            if (setAsDefault == null)
            {
                PopupDialogButtonUI button = Instantiate(buttonPrefab, buttonPanel.transform, false).GetComponent<PopupDialogButtonUI>();
                button.Inject(this);
                var buttonData = new PopupDialogButtonUIData();
                buttonData.title = "Close";
                // Gets no appended step, so its press runs the finish callback and Close once.
                buttonData.action += () =>
                {
                    finishedDialogActionCallback?.Invoke();
                    Close();
                };
                button.Set(buttonData);
                currentButtonDefault = button;
            }
        }

        void SetDesc(string desc)
        {
            if (!string.IsNullOrEmpty(desc))
            {
                descTMP.gameObject.SetActive(true);
                descTMP.SetText(desc);
            }
            else
                descTMP.gameObject.SetActive(false);
        }

        void SetTitle(string title)
        {
            if (!string.IsNullOrEmpty(title))
            {
                titleTMP.gameObject.SetActive(true);
                titleTMP.SetText(title);
            }
            else
                titleTMP.gameObject.SetActive(false);
        }

        public void Show()
        {
            _viewMono.OpenWithAnimation();
        }

        public void Close()
        {
            _cts?.Dispose();
            _cts = null;
            if (_viewMono.CurrentState == ViewState.Destroyed || _viewMono.CurrentState == ViewState.BeingDestroyed)
                return;
            _viewMono.CloseWithAnimation();
        }

        /// <summary>
        /// Zero or negative time starts no countdown, so nothing is pressed automatically.
        /// </summary>
        public async UniTask StartTimerCancelAsync(int timeSec, IProgress<string> progress)
        {
            if (timeSec <= 0)
                return;
            // Each dialog shown sets up a new buttons list, so a countdown whose list was replaced
            // belongs to a dialog before and stops.
            var dialogButtons = buttons;
            TimerCorTimeLeftSec = timeSec;
            while (TimerCorTimeLeftSec > 0)
            {
                // Stops ticking once the component is gone, the view is closed or gone, or another
                // dialog is shown, so no text is written to destroyed objects, a closed dialog
                // keeps its choice and the next dialog keeps its own time.
                if (this.IsNull() || _viewMono.CurrentState != ViewState.Appearing || buttons != dialogButtons)
                    break;
                TimerCorTimeLeftSec--;
                if (currentButtonDefault != null)
                {
                    progress?.Report(TimerCorTimeLeftSec.ToString());
                    currentButtonDefault.SetSubText(TimerCorTimeLeftSec.ToString());
                }

                await UniTask.Delay(1000);
            }

            // Rechecked after the last delay, since the dialog could close or be replaced while it
            // waited.
            if (_viewMono.CurrentState != ViewState.Appearing || buttons != dialogButtons)
                return;
            CloseWithDefault();
        }

        /// <summary>
        /// Ends the dialog as its default choice, unless the view is destroyed or being destroyed.
        /// </summary>
        public void CloseWithDefault()
        {
            if (_viewMono.CurrentState == ViewState.Destroyed || _viewMono.CurrentState == ViewState.BeingDestroyed)
                return;
            // Close runs before the press, and the press closes again and runs the finish callback
            // through its appended step; with no default button the callback runs here.
            Close();
            if (currentButtonDefault == null)
                finishedDialogActionCallback?.Invoke();
            if (currentButtonDefault != null)
                currentButtonDefault?.Press();
        }
    }
}
