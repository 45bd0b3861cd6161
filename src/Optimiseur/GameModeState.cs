/*
 * Holds whether the mode is on and the power plan GUID kept beside it, null when none is stored.
 */
using System;

namespace Optimiseur
{
    public class GameModeState
    {
        public bool Active
        {
            get { return _active; }
            set { _active = value; }
        }

        public Guid? PreviousPowerPlan
        {
            get { return _previousPowerPlan; }
            set { _previousPowerPlan = value; }
        }

        bool _active;
        Guid? _previousPowerPlan;
    }
}
