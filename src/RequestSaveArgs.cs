/*
 * Bundles what a save request needs, a slot, delay flag, cancellation token and kind, and numbers
 * the save kinds.
 */
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Serialization
{
    public struct RequestSaveArgs
    {
        public string slotName;
        public bool UseDelay;
        public CancellationToken token;
        public string SaveType;
    }

    public enum SaveType
    {
        MANUAL = 0,
        QUICK = 1,
        AUTO = 2,
        SCRIPTED = 3,
    }
}
