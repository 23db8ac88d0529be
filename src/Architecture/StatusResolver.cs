using System.Collections.Generic;

namespace Architecture
{
    /// <summary>
    /// Blocked while any reason to block is held. Each reason is held once, however often it is
    /// added, and dropping it lifts it.
    /// </summary>
    public class StatusResolver
    {
        private readonly HashSet<string> _blockingReasons = new HashSet<string>();

        public bool IsBlocked => _blockingReasons.Count > 0;

        public void AddBlockingReason(string reason)
        {
            _blockingReasons.Add(reason);
        }

        public void RemoveBlockingReason(string reason)
        {
            _blockingReasons.Remove(reason);
        }

        public string BlockedReasonsToString()
        {
            return string.Join(", ", _blockingReasons);
        }
    }
}
