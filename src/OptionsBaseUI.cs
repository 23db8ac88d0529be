/*
 * Wraps a serialized UI control of type T and exposes its value as V through the abstract GetValue
 * and SetValue. TriggerUnityUIChanged passes one change on to the two C# callbacks and the
 * UnityEvent, in that order.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Serialization
{
    public abstract class OptionsBaseUI<T, V> : MonoBehaviour
    {
        public System.Action OnUIChanged;     
        public UnityEvent OnUIChangedUE;  
        public System.Action OnValueChangedLocal;  
        
        [SerializeField] protected T UIObject;
        public abstract void SetValue(V val);
        public  abstract V GetValue();
        public void TriggerUnityUIChanged()
        {
            OnUIChanged?.Invoke();
            OnUIChangedUE?.Invoke();
            OnValueChangedLocal?.Invoke();
        }

        

        public T GetUIObject()
        {
            return UIObject;
        }
    }
}
