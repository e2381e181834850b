/*
 * Offers baud rates as a pick list of BaudRate values, each labelled by its underlying integer.
 * The enum's default value is left out of the list. When the user moves to B4800 from a different
 * original value, a warning is attached to the pending change.
 */
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;


namespace GARRINIX.Devices.Hemisphere
{
    internal class BaudRateParameter : EnumPickListConfigurationParameter<BaudRate>
    {
        public BaudRateParameter(ReceiverConfiguration parent)
            : base(parent)
        {
            PreCommitSelectionChanged += HandlePreCommitSelectionChanged;
        }

        protected override string GetDisplayValue(BaudRate type)
        {
            return ((int)type).ToString();
        }

        private void HandlePreCommitSelectionChanged(object sender, PreviewSelectionArgs e)
        {
            // Undo steps and re-picking the original value add no warning; only a new move to
            // B4800 does.
            if (e.Selection != e.Original && !e.IsUndo)
            {
                switch (e.Selection)
                {
                    case BaudRate b4800
                        when b4800 == BaudRate.B4800:
                        e.AddUserWarningContents(Resources.ReduceNmeaWarningMessage, Resources.ReduceNmeaWarningCaption);
                        break;
                }
            }
        }

        protected override bool IsEligible(PickListItem value, BaudRate enumValue)
        {
            // The default BaudRate is never offered, whatever the base eligibility rules would
            // say.
            if (enumValue == default(BaudRate))
            {
                return false;
            }

            return base.IsEligible(value, enumValue);
        }
    }
}
