using System.Threading.Tasks;

namespace GARRINIX.Devices.Geode
{
    /// <summary>
    /// Looks up a Geode's hardware details by the receiver's serial number.
    /// </summary>
    public interface IGeodeHardwareInfoRetriever
    {
        /// <summary>
        /// Null when the serial number is unknown.
        /// </summary>
        Task<GeodeHardwareInfoModel> GetGeodeHardwareInfo(string receiverSerial);
    }
}
