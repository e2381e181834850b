using GARRINIX.Devices.Configurations;
using GARRINIX.Nmea;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    ///     Class NmeaTalkerParameter.
    /// </summary>
    public class NmeaTalkerParameter : EnumPickListConfigurationParameter<NmeaTalker>
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="NmeaTalkerParameter" /> class.
        /// </summary>
        /// <param name="parent">The parent.</param>
        public NmeaTalkerParameter(ReceiverConfiguration parent)
            : base(parent)
        {
        }

        /// <summary>
        ///     Gets the type of the display value.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>System.String.</returns>
        protected override string GetDisplayValue(NmeaTalker type)
        {
            return type.ToFullTalkerName();
        }

        /// <summary>
        ///     Determines whether the specified value is eligible.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="enumValue">The enum value.</param>
        /// <returns><c>true</c> if the specified value is eligible; otherwise, <c>false</c>.</returns>
        protected override bool IsEligible(PickListItem value, NmeaTalker enumValue)
        {
            //Include only GPS and GNSS.
            return enumValue <= NmeaTalker.Gn;
        }
    }
}
