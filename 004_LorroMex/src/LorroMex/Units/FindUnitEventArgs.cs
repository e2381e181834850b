using System;

namespace LorroMex.Units
{
    /// <summary>
    /// Raised for a unit name that is neither registered nor built in; a handler that knows the
    /// name sets Unit. The name is not kept: nothing handles the event.
    /// </summary>
    public class FindUnitEventArgs : EventArgs
    {
        public FindUnitEventArgs(string unitName)
        {
        }

        public Unit Unit { get; set; }
    }
}
