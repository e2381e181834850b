/*
 * Presents the SBAS enum as a pick list with a localized description for each value. For the
 * regional systems, the description is a resource format filled with that system's PRN numbers
 * from SbasCluster. The numbers are joined with the current UI culture's list separator, for
 * example "136,123,126" for EGNOS under a comma separator. Auto and None use fixed resource text,
 * and the shown name is the enum member name.
 */
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;
using System;

namespace GARRINIX.Devices.Hemisphere
{
    internal class SbasParameter : EnumPickListConfigurationParameter<SBAS>
    {
        public SbasParameter(ReceiverConfiguration parent, SBAS selectedItem)
            : base(parent, selectedItem)
        {
        }

        public SbasParameter(ReceiverConfiguration parent)
            : base(parent)
        {
        }

        protected override string GetDescription(SBAS value)
        {
            switch (value)
            {
                case SBAS.Auto:
                    return Resources.AutoSBASDescription;
                case SBAS.EGNOS:
                    return string.Format(Resources.EgnosDescription, string.Join(System.Globalization.CultureInfo.CurrentUICulture.TextInfo.ListSeparator, SbasCluster.Egnos.PrnCodes));
                case SBAS.GAGAN:
                    return string.Format(Resources.GaganDescription, string.Join(System.Globalization.CultureInfo.CurrentUICulture.TextInfo.ListSeparator, SbasCluster.Gagan.PrnCodes));
                case SBAS.MSAS:
                    return string.Format(Resources.MsasDescription, string.Join(System.Globalization.CultureInfo.CurrentUICulture.TextInfo.ListSeparator, SbasCluster.Msas.PrnCodes));
                case SBAS.SDCM:
                    return string.Format(Resources.SdcmDescription, string.Join(System.Globalization.CultureInfo.CurrentUICulture.TextInfo.ListSeparator, SbasCluster.Sdcm.PrnCodes));
                case SBAS.SouthPAN:
                    return string.Format(Resources.SpanDescription, string.Join(System.Globalization.CultureInfo.CurrentUICulture.TextInfo.ListSeparator, SbasCluster.Span.PrnCodes));
                case SBAS.WAAS:
                    return string.Format(Resources.WAASDescription, string.Join(System.Globalization.CultureInfo.CurrentUICulture.TextInfo.ListSeparator, SbasCluster.Waas.PrnCodes));
                case SBAS.None:
                    return Resources.SbasNoneDescription;
                default:
                    // Any SBAS value not handled by a case above throws
                    // ArgumentOutOfRangeException.
                    throw new ArgumentOutOfRangeException("value", value, null);
            }
        }

        protected override string GetDisplayValue(SBAS type)
        {
            // Shows the enum name as-is, for example SouthPAN.
            return type.ToString();
        }
    }
}
