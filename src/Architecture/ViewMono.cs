using System;
using UnityEngine;

namespace Architecture
{
    public enum ViewState
    {
        Appearing,
        Disappearing,
        BeingDestroyed,
        Destroyed,
    }

    /// <summary>
    /// Shows and hides the view's GameObject and raises StateChanged(previous, current) on every
    /// change of state. The state is null until the view is first shown.
    /// </summary>
    public class ViewMono : MonoBehaviour
    {
        public event Action<ViewState?, ViewState> StateChanged;

        public ViewState? CurrentState { get; private set; }

        public void OpenWithAnimation()
        {
            gameObject.SetActive(true);
            SetState(ViewState.Appearing);
        }

        /// <summary>
        /// Disappearing is raised while the view is still active, then its GameObject is hidden.
        /// </summary>
        public void CloseWithAnimation()
        {
            SetState(ViewState.Disappearing);
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            SetState(ViewState.BeingDestroyed);
            SetState(ViewState.Destroyed);
        }

        private void SetState(ViewState state)
        {
            var previous = CurrentState;
            CurrentState = state;
            StateChanged?.Invoke(previous, state);
        }
    }
}
