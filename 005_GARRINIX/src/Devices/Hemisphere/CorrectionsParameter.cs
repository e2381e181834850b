/*
 * Presents the correction choices as a pick list of CorrectionOption values for
 * CorrectionConfiguration. Only Auto, SBAS, ATLAS, NTRIP and None are offered, each labelled by
 * its enum name and given a description. The Auto description lists a numbered fallback order that
 * includes GALHAS only on models passing IsGns3H. After the base sort, a nested comparer reorders
 * the items into a fixed ranking.
 */
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

using System;
using System.Text;
using System.Collections.Generic;

namespace GARRINIX.Devices.Hemisphere
{
    internal class CorrectionsParameter : EnumPickListConfigurationParameter<CorrectionOption>
    {
        /// <summary>
        /// Used only for the Auto description, to check the receiver model.
        /// </summary>
        private readonly HemisphereReceiver _hemisphereReceiver;
        private readonly CorrectionOptionSorter _correctionOptionSorter = new CorrectionOptionSorter();

        public CorrectionsParameter(ReceiverConfiguration parent, HemisphereReceiver hemisphereReceiver)
            : base(parent)
        {
            _hemisphereReceiver = hemisphereReceiver;
        }

        protected override string GetDescription(CorrectionOption value)
        {
            switch (value)
            {
                case CorrectionOption.Unknown:
                    return "Unknown";
                case CorrectionOption.Auto:
                    var descriptionBuilder = new StringBuilder();
                    descriptionBuilder.AppendLine("Enables use of all supported correction types, with a fallback hierarchy of:");

                    // Numbers are assigned as lines are added, so the GALHAS line moves SBAS from
                    // 3 to 4 and None/Autonomous from 4 to 5.
                    int currentLineNumber = 0;
                    descriptionBuilder.AppendLine($"{++currentLineNumber}. External RTCM");
                    descriptionBuilder.AppendLine($"{++currentLineNumber}. ATLAS");
                    if (GeodeModelNames.IsGns3H(_hemisphereReceiver.ReceiverModel))
                    {
                        descriptionBuilder.AppendLine($"{++currentLineNumber}. GALHAS");
                    }

                    descriptionBuilder.AppendLine($"{++currentLineNumber}. SBAS");
                    // Append rather than AppendLine, so the text ends without a trailing line
                    // break.
                    descriptionBuilder.Append($"{++currentLineNumber}. None/Autonomous");

                    return descriptionBuilder.ToString();
                case CorrectionOption.SBAS:
                    return "Enables only SBAS correction type. Other supported correction types will not be used.";
                case CorrectionOption.ATLAS:
                    return "Enables only ATLAS correction type. Other supported correction types will not be used.";
                case CorrectionOption.NTRIP:
                    return "Enables CMR, RTCM2, RTCM3, RTCM_23, and ROX correction types. Ntrip must be manually enabled via 'Configurations -> NTRIP/RTK Configuration' screen";
                case CorrectionOption.GALHAS:
                    return "Enables only GALHAS correction type. Other supported correction types will not be used.";
                case CorrectionOption.None:
                    return "Disables use of all correction types.";
                default:
                    // Any value without a case throws, so a new CorrectionOption member needs a
                    // description here.
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }

        protected override string GetDisplayValue(CorrectionOption type)
        {
            return type.ToString();
        }

        protected override void SortItems(List<KeyValuePair<string, CorrectionOption>> displayValues)
        {
            // The comparer's ranking replaces the base order; List.Sort is unstable, so items with
            // equal rank may come out in any order.
            base.SortItems(displayValues);
            displayValues.Sort(_correctionOptionSorter);
        }

        /// <summary>
        /// Replaces the base eligibility entirely; GALHAS and Unknown are never offered even though
        /// they have descriptions.
        /// </summary>
        protected override bool IsEligible(PickListItem value, CorrectionOption enumValue)
        {
            switch (enumValue)
            {
                case CorrectionOption.Auto:
                case CorrectionOption.SBAS:
                case CorrectionOption.ATLAS:
                case CorrectionOption.NTRIP:
                case CorrectionOption.None:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Ranks Auto, ATLAS, GALHAS, SBAS, NTRIP and None as 0 to 5, and anything else as 6.
        /// </summary>
        private class CorrectionOptionSorter : IComparer<KeyValuePair<string, CorrectionOption>>
        {
            public int Compare(KeyValuePair<string, CorrectionOption> x, KeyValuePair<string, CorrectionOption> y)
            {
                // Ranks run from 0 to 6, so the subtraction cannot overflow; Auto against None
                // gives 0 − 5 = −5, which puts Auto first.
                return GetSortValue(x.Value) - GetSortValue(y.Value);
            }

            private int GetSortValue(CorrectionOption option)
            {
                int retval;
                switch (option)
                {                    
                    case CorrectionOption.Auto:
                        retval = 0;
                        break;
                    
                    case CorrectionOption.ATLAS:
                        retval = 1;
                        break;
                    
                    case CorrectionOption.GALHAS:
                        retval = 2;
                        break;

                    case CorrectionOption.SBAS:
                        retval = 3;
                        break;
                    
                    case CorrectionOption.NTRIP:
                        retval = 4;
                        break;
                    
                    case CorrectionOption.None:
                        retval = 5;
                        break;
                    
                    default:
                        retval = 6;
                        break;
                }

                return retval;
            }
        }
    }
}
