using System;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Ntrip
{
  /// <summary>
  /// Helper class with utility functions for the NTRIP protocol.
  /// </summary>
  public static class NtripUtil
  {
    /// <summary>
    /// Converts an authentication type string to an NTripAuthenticationType.
    /// </summary>
    /// <param name="str">the string to convert.</param>
    /// <returns>an NTripAuthenticationType.</returns>
    public static NTripAuthenticationType GetAuthenticationTypeFromString(string str)
    {
      // A null str throws NullReferenceException rather than ArgumentException. Matching ignores
      // case, so "b" gives Basic.
      switch (str.ToUpper())
      {
        case "N":
          return NTripAuthenticationType.None;
        case "B":
          return NTripAuthenticationType.Basic;
        case "D":
          return NTripAuthenticationType.Digest;
        default:
          throw new ArgumentException("Invalid stream authentication type.");
      }
    }

    /// <summary>
    /// Converts a carrier string to an NTripStreamCarrierInfoType.
    /// </summary>
    /// <param name="str">the string to convert.</param>
    /// <returns>an NTripStreamCarrierInfoType.</returns>
    public static NTripStreamCarrierInfoType GetCarrierFromString(string str)
    {
      // Non-numeric input throws FormatException from int.Parse; only 0, 1 and 2 are accepted and
      // cast directly to the enum.
      int carrierFromString = int.Parse(str);
      if (carrierFromString < 0 || carrierFromString > 2)
        throw new ArgumentException("Invalid stream carrier info descriptor.");
      return ((NTripStreamCarrierInfoType)carrierFromString);
    }

    /// <summary>
    /// Converts a fee required field string to a boolean.
    /// </summary>
    /// <param name="str">the string to convert.</param>
    /// <returns>a boolean value indicating if a fee is required.</returns>
    public static bool GetFeeRequiredFromString(string str)
    {
      // Case-insensitive: "y" and "Y" both mean a fee is required.
      switch (str.ToUpper())
      {
        case "Y":
          return true;
        case "N":
          return false;
        default:
          throw new ArgumentException("Invalid fee required field.");
      }
    }

    /// <summary>
    /// Converts a NMEA support string to a boolean.
    /// </summary>
    public static bool GetNmeaRequiredFromString(string str)
    {
      // Accepts only "0" or "1"; "1" maps to true.
      int nmea = Int32.Parse(str);
      if (nmea < 0 || nmea > 1)
        throw new ArgumentException("Invalid stream authentication type.");
      return nmea == 1;
    }

    /// <summary>
    /// Converts a String to a Boolean.
    /// </summary>
    /// <param name="str">The string to convert.</param>
    /// <returns>A Boolean.</returns>
    public static bool GetNmeaSupportFromString(string str)
    {
      // Same 0/1 mapping as GetNmeaRequiredFromString, with its own error message.
      switch (Int32.Parse(str))
      {
        case 0:
          return false;
        case 1:
          return true;
        default:
          throw new ArgumentException("Invalid NMEA support value.");
      }
    }

    /// <summary>
    /// Converts a solution string to an enum value.
    /// </summary>
    /// <param name="str">the string to convert.</param>
    /// <returns>an NTripStreamSolution</returns>
    public static NTripStreamSolution GetSolutionFromString(string str)
    {
      // "0" maps to SingleBase and "1" to Network; anything else throws.
      int solutionFromString = Int32.Parse(str);
      if (solutionFromString < 0 || solutionFromString > 1)
        throw new ArgumentException("Invalid stream authentication type.");
      return (solutionFromString == 0) ?
             NTripStreamSolution.SingleBase :
             NTripStreamSolution.Network;
    }
  }
}
