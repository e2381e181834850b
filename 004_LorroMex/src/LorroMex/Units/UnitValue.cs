namespace LorroMex.Units
{
    /// <summary>
    /// A value together with the unit it is expressed in.
    /// </summary>
    public class UnitValue
    {
        public UnitValue(object value, Unit units)
        {
            Value = value;
            Units = units;
        }

        public object Value { get; }

        public Unit Units { get; }
    }
}
