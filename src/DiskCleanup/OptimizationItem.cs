/*
 * Describes one process entry identified by its process name, carrying display text, an enabled
 * flag, a force-kill flag and a memory figure in bytes.
 */
namespace DiskCleanup
{
    /// <summary>
    /// ProcessName, DisplayName and Description are fixed at creation. The enabled, force-kill and
    /// memory state can change afterwards.
    /// </summary>
    public class OptimizationItem
    {
        /// <summary>
        /// `required` with `init` means every object initializer must set this, and nothing can
        /// change it afterwards.
        /// </summary>
        public required string ProcessName
        {
            get { return _processName; }
            init { _processName = value; }
        }

        public required string DisplayName
        {
            get { return _displayName; }
            init { _displayName = value; }
        }

        public required string Description
        {
            get { return _description; }
            init { _description = value; }
        }

        public bool GetEnabled()
        {
            return _enabled;
        }

        public void SetEnabled(bool value)
        {
            _enabled = value;
        }

        public bool GetForceKill()
        {
            return _forceKill;
        }

        public void SetForceKill(bool value)
        {
            _forceKill = value;
        }

        /// <summary>
        /// The memory figure is only a stored value; nothing here measures it or rejects negatives.
        /// </summary>
        public long GetMemoryBytes()
        {
            return _memoryBytes;
        }

        public void SetMemoryBytes(long value)
        {
            _memoryBytes = value;
        }

        private readonly string _processName;
        private readonly string _displayName;
        private readonly string _description;
        bool _enabled;
        bool _forceKill;
        long _memoryBytes;
    }
}
