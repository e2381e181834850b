/*
 * Parses the receiver's JI information reply one field at a time. It stores the serial, fleet
 * number, hardware version, production date, subscription dates and software versions, and rejects
 * indices past seven. Each field's text is also appended with a trailing comma, so ResponseString
 * can rebuild the reply, while FullResponse lists the parsed values.
 */
using LorroMex.Logging;
using System;
using System.Globalization;
using System.Text;

namespace GARRINIX.Devices.Hemisphere
{
    public class ReceiverInfoCommand : HemisphereAsciiCommand
    {
        public const string ID = "JI";
        /// <summary>
        /// Collects every field seen by OnFieldParsed, valid or not, each followed by a comma.
        /// </summary>
        private readonly StringBuilder _replyBuilder = new StringBuilder();

        protected internal ReceiverInfoCommand()
            : base(ID, $"${ID}\r\n")
        {

        }

        public string DspVersion { get; private set; }
        public int FleetNumber { get; private set; }

        /// <summary>
        /// The production date uses the "D" long date pattern of the current culture.
        /// </summary>
        public string FullResponse => $@"SerialNumber: {SerialNumber}, FleetNumber: {FleetNumber}, HardwareVersion: {HardwareVersion}, " +
                                      $@"ProductionDateCode: {ProductionDateCode:D}, SubscriptionBeginDate: {SubscriptionBeginDate}, " +
                                      $@"SubscriptionExpireDate: {SubscriptionExpireDate}, SoftwareVersionNumber: {SoftwareVersionNumber}, DspVersion: {DspVersion}";

        public string HardwareVersion { get; private set; }
        public DateTime ProductionDateCode { get; private set; }


        /// <summary>
        /// Drops the final comma: fields "A" and "B" give "A,B," and then "$&gt;JI,A,B". With no
        /// field parsed, the length is zero and Remove(-1) throws.
        /// </summary>
        public override string ResponseString => $"$>{ID},{_replyBuilder.ToString().Remove(_replyBuilder.Length - 1)}";

        public string SerialNumber { get; private set; }
        public string SoftwareVersionNumber { get; private set; }
        public string SubscriptionBeginDate { get; private set; }
        public string SubscriptionExpireDate { get; private set; }

        /// <summary>
        /// Needs exactly three slash-separated integers, so "01/02/2020" passes and "2020-01-02"
        /// fails. The values are not range-checked, so "99/99/1" also passes.
        /// </summary>
        private bool IsSubscriptionDateValid(string date)
        {
            string[] parts = date.Split('/');
            int _;

            return parts.Length == 3 && int.TryParse(parts[0], out _) && int.TryParse(parts[1], out _) && int.TryParse(parts[2], out _);
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            // Appended before validation, so rejected fields still show in ResponseString.
            _replyBuilder.Append(fieldData);
            _replyBuilder.Append(",");

            switch (fieldIndex)
            {
                case 0:

                    SerialNumber = fieldData;
                    // An empty serial is stored but reported as a failed field; the version fields
                    // below behave the same way.
                    return !string.IsNullOrEmpty(SerialNumber);
                case 1:
                    int fleetNumber;
                    // A non-numeric fleet number such as "" fails and leaves FleetNumber at its
                    // previous value.
                    if (int.TryParse(fieldData, out fleetNumber))
                    {
                        FleetNumber = fleetNumber;
                        return true;
                    }
                    return false;
                case 2:

                    HardwareVersion = fieldData;
                    return !string.IsNullOrEmpty(HardwareVersion);
                case 3:
                    DateTime productionDate;
                    // The production date must be exactly eight digits as day, month, year, for
                    // example "05032019"; it is kept as that date, not moved to local time.
                    if (DateTime.TryParseExact(fieldData, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out productionDate))
                    {
                        ProductionDateCode = productionDate;
                        return true;
                    }
                    return false;
                case 4:
                    // A rejected begin or end date leaves the property unchanged.
                    if (IsSubscriptionDateValid(fieldData))
                    {
                        SubscriptionBeginDate = fieldData;
                        return true;
                    }
                    return false;
                case 5:
                    if (IsSubscriptionDateValid(fieldData))
                    {
                        SubscriptionExpireDate = fieldData;
                        return true;
                    }
                    return false;
                case 6:
                    SoftwareVersionNumber = fieldData;
                    return !string.IsNullOrEmpty(SoftwareVersionNumber);
                case 7:
                    DspVersion = fieldData;
                    return !string.IsNullOrEmpty(DspVersion);

                default:
                    return false;
            }
        }
    }
}
