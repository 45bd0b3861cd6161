namespace DiskCleanup
{
    /// <summary>
    /// Key, Value and Description are fixed at creation. The enabled, applied and delay state can
    /// change afterwards.
    /// </summary>
    public class OptimizationItem
    {
        public required string Key
        {
            get { return _key; }
            init { _key = value; }
        }

        public required string Value
        {
            get { return _value; }
            init { _value = value; }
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

        public bool GetApplied()
        {
            return _applied;
        }

        public void SetApplied(bool value)
        {
            _applied = value;
        }

        public long GetDelay()
        {
            return _delay;
        }

        public void SetDelay(long value)
        {
            _delay = value;
        }

        private readonly string _key;
        private readonly string _value;
        private readonly string _description;
        /// <summary>
        /// These start as false, false and 0 until they are set.
        /// </summary>
        bool _enabled;
        bool _applied;
        long _delay;
    }
}
