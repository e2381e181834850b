using System;

namespace LorroMex.Units
{
    /// <summary>
    /// Raised for a unit name that is neither registered nor built in; a handler that knows the
    /// name sets Unit.
    /// </summary>
    public class FindUnitEventArgs : EventArgs
    {
        public FindUnitEventArgs(string unitName)
        {
            UnitName = unitName;
        }

        public string UnitName { get; }

        public Unit Unit { get; set; }
    }
}
