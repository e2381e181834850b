/*
 * Builds the Hemisphere "$J..." commands and, for several of them, reads the fields of the
 * receiver's reply into properties. Set commands expect the bare "$>" prompt as their fixed reply.
 * Query commands leave the reply open and override OnFieldParsed, which the base parser calls once
 * per reply field with its index. Some commands become set commands when a value is assigned,
 * rewriting their text through UpdateCommand. JkShowCommand combines its parsed expiry date and
 * feature masks to decide which subscription features are in force now.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// Creates the Hemisphere commands; every call gives a new command.
    /// </summary>
    public static class HemisphereCommands
    {
        /// <summary>
        /// Because these properties are expression-bodied, a caller may change the returned command
        /// (rate, port, value) without affecting later reads.
        /// </summary>
        public static JtCommand JtCommand => new JtCommand();
        public static JshowCommand Jshow => new JshowCommand();
        public static JWaasPrnCommand JWaasPrn => new JWaasPrnCommand();
        public static JDiffCommand JDiffCommand => new JDiffCommand();
        public static JBaudCommand JBaud => new JBaudCommand();
        public static JSaveCommand JSave => new JSaveCommand();
        public static JResetCommand JReset => new JResetCommand();
        public static ReceiverInfoCommand ReceiverInfo => new ReceiverInfoCommand();
        public static JMaskCommand JMask => new JMaskCommand();
        public static NmeaPrecisionCommand NmeaPrecisionQuery => new NmeaPrecisionCommand(true);

        public static JAtlasLimitCommand JAtlasLimit(string message) => new JAtlasLimitCommand(message);

        public static JkShowCommand JkShowCommand(string message) => new JkShowCommand(message);

        /// <summary>
        /// $JK with a code; the receiver answers the given fixed text.
        /// </summary>
        public static ReceiverCommand JkCommand(string message, string fixedResponse) => new ReceiverCommand("JK", "$JK" + message + "\r\n", fixedResponse);
    }

    /// <summary>
    /// A set command answered by the bare prompt "$&gt;".
    /// </summary>
    public abstract class HemisphereSetCommand : HemisphereAsciiCommand
    {
        /// <summary>
        /// Every subclass passes the bare prompt as its fixed reply, so the prompt is the only
        /// reply it expects.
        /// </summary>
        protected HemisphereSetCommand(string commandId, string command)
            : base(commandId, command, "$>\r\n")
        {
        }
    }

    public class JSaveCommand : HemisphereSetCommand
    {
        public JSaveCommand()
            : this("JSAVE", "$JSAVE\r\n")
        {
            // JSAVE gets a 5-second timeout; the protected constructor used by subclasses does not
            // set one, so they keep the base default.
            Timeout = TimeSpan.FromSeconds(5);
        }

        protected JSaveCommand(string commandId, string command)
            : base(commandId, command)
        {
        }
    }

    public class JOffCommand : HemisphereSetCommand
    {
        public JOffCommand()
            : base("JOFF", "$JOFF\r\n")
        {
        }
    }

    public class JNmeaCommand : HemisphereSetCommand
    {
        /// <summary>
        /// The message is joined with no separator, so it carries its own leading comma:
        /// ",PRECISION,5" gives "$JNMEA,PRECISION,5\r\n".
        /// </summary>
        public JNmeaCommand(string message)
            : base("JNMEA" + message, "$JNMEA" + message + "\r\n")
        {
        }
    }

    public class JPhoenixCommand : HemisphereSetCommand
    {
        /// <summary>
        /// Unlike JNmeaCommand, this constructor inserts the comma itself.
        /// </summary>
        public JPhoenixCommand(string message)
            : base("JPHOENIX," + message, "$JPHOENIX," + message + "\r\n")
        {
        }
    }

    /// <summary>
    /// $JMODE,&lt;MODE&gt;,YES|NO.
    /// </summary>
    public class JModeCommand : HemisphereSetCommand
    {
        private bool _isDisabled;

        /// <summary>
        /// The command id keeps the mode name without YES or NO. For example, JMode.SureTrack gives
        /// id "JMODE,SURETRACK" and text "$JMODE,SURETRACK,YES\r\n". IsDisabled reuses that id to
        /// rebuild the text.
        /// </summary>
        public JModeCommand(JMode mode)
            : base("JMODE," + mode.ToString().ToUpperInvariant(), "$JMODE," + mode.ToString().ToUpperInvariant() + ",YES\r\n")
        {
        }

        public bool IsDisabled
        {
            get => _isDisabled;
            set
            {
                _isDisabled = value;
                // Setting false rebuilds the ",YES" form, so the flag can be switched back.
                UpdateCommand("$" + CommandId + (value ? ",NO" : ",YES") + "\r\n");
            }
        }

        public JModeCommand AsDisabled()
        {
            IsDisabled = true;
            return this;
        }
    }

    /// <summary>
    /// $JMASK queries the elevation mask; setting <see cref="Value"/>, or <see cref="WithValue"/>,
    /// makes it the command that sets the mask. A reply's value is read into Value.
    /// </summary>
    public class JMaskCommand : HemisphereAsciiCommand
    {
        private int _value;

        public JMaskCommand()
            : base("JMASK", "$JMASK\r\n")
        {
        }

        public int Value
        {
            get => _value;
            set
            {
                // Assigning any value turns the query into a set command, for example
                // "$JMASK,10\r\n" expecting the prompt; there is no way back to the query form.
                _value = value;
                UpdateCommand("$JMASK," + value + "\r\n");
                FixedResponse = "$>\r\n";
            }
        }

        public JMaskCommand WithValue(int value)
        {
            Value = value;
            return this;
        }

        /// <summary>
        /// Only field 0 is read. The backing field is written directly so that parsing a reply does
        /// not turn the command into a set command.
        /// </summary>
        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            int value;
            if (fieldIndex == 0 && int.TryParse(fieldData, out value))
            {
                _value = value;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// $JFREQ queries whether the L-band frequency is chosen automatically; $JFREQ,0 sets auto.
    /// </summary>
    public class JFreqCommand : HemisphereAsciiCommand
    {
        public JFreqCommand()
            : base("JFREQ", "$JFREQ\r\n")
        {
        }

        /// <summary>
        /// This constructor makes a set command expecting the prompt; the message is joined with no
        /// separator, so ",0" gives "$JFREQ,0\r\n".
        /// </summary>
        public JFreqCommand(string message)
            : base("JFREQ" + message, "$JFREQ" + message + "\r\n", "$>\r\n")
        {
        }

        public bool AutoEnabled { get; private set; }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            if (fieldIndex == 0)
            {
                // Any text other than "AUTO" or "0" clears AutoEnabled. Every field is accepted.
                AutoEnabled = fieldData == "AUTO" || fieldData == "0";
            }
            return true;
        }
    }

    /// <summary>
    /// $JDIFFX,INCLUDE|EXCLUDE[,sources]: without sources a query whose reply lists the included sources.
    /// </summary>
    public class JDiffXCommand : HemisphereAsciiCommand
    {
        /// <summary>
        /// Each of these properties builds a new list on every read. AutoSources is ATLAS, SBAS,
        /// RTCM3, CMR and ROX; AllSources is that list plus GALHAS.
        /// </summary>
        public static List<CorrectionSourceType> AtlasSources => new List<CorrectionSourceType> { CorrectionSourceType.ATLAS };
        public static List<CorrectionSourceType> SbasSources => new List<CorrectionSourceType> { CorrectionSourceType.SBAS };
        public static List<CorrectionSourceType> NtripSources => new List<CorrectionSourceType> { CorrectionSourceType.RTCM3, CorrectionSourceType.CMR, CorrectionSourceType.ROX };
        public static List<CorrectionSourceType> AutoSources => AtlasSources.Concat(SbasSources).Concat(NtripSources).ToList();
        public static List<CorrectionSourceType> GalHasSourcesWithAuto => AutoSources.Concat(new[] { CorrectionSourceType.GALHAS }).ToList();
        public static List<CorrectionSourceType> AllSources => GalHasSourcesWithAuto;

        public JDiffXCommand(JDiffXCommandTypes type)
            : base("JDIFFX," + type, "$JDIFFX," + type + "\r\n")
        {
        }

        /// <summary>
        /// commandText is used whole as the id, with "$" prepended for the text:
        /// "JDIFFX,INCLUDE,SBAS" gives "$JDIFFX,INCLUDE,SBAS\r\n".
        /// </summary>
        public JDiffXCommand(JDiffXCommandTypes type, string commandText)
            : base(commandText, "$" + commandText + "\r\n")
        {
        }

        /// <summary>
        /// Sources are joined by enum name, so INCLUDE with NtripSources gives
        /// "$JDIFFX,INCLUDE,RTCM3,CMR,ROX\r\n". The id leaves the sources out. An empty list leaves
        /// a trailing comma.
        /// </summary>
        public JDiffXCommand(JDiffXCommandTypes type, IEnumerable<CorrectionSourceType> sources)
            : base("JDIFFX," + type, "$JDIFFX," + type + "," + string.Join(",", sources) + "\r\n", "$>\r\n")
        {
        }

        public List<CorrectionSourceType> IncludeDifferentialTypes { get; } = new List<CorrectionSourceType>();

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            CorrectionSourceType source;
            // Names are matched ignoring case, and a numeric field also parses, as the enum value
            // with that number. Duplicates are skipped, and since the list is never cleared, it
            // accumulates across replies.
            if (Enum.TryParse(fieldData, true, out source) && !IncludeDifferentialTypes.Contains(source))
            {
                IncludeDifferentialTypes.Add(source);
            }
            return true;
        }
    }

    /// <summary>
    /// $JK,SHOW: "$&gt;JK,SHOW,&lt;expiry MM/dd/yyyy&gt;,&lt;active features hex&gt;,&lt;downgrade features hex&gt;,&lt;max rate Hz&gt;".
    /// </summary>
    public class JkShowCommand : HemisphereAsciiCommand
    {
        public JkShowCommand(string message)
            : base("JK,SHOW" + message, "$JK,SHOW" + message + "\r\n")
        {
        }

        public SubscriptionFeatures AllActive { get; private set; }

        public SubscriptionFeatures DowngradeFeatures { get; private set; }

        public bool IsAtlasSubscriptionActive =>
            (GetFeatureSubscriptions() & SubscriptionFeatures.ExpirableSubscriptions) != 0;

        /// <summary>
        /// Stays at 1 Hz until a reply's field 3 parses.
        /// </summary>
        private double _maxUpdateRateHz = 1;

        public DateTime SubscriptionsExpirationDate { get; private set; }

        /// <summary>
        /// The features in force now: expirable ones drop out after the expiry date.
        /// </summary>
        public SubscriptionFeatures GetFeatureSubscriptions()
        {
            // Once the expiry date has passed, the three Atlas tiers are removed and downgrade
            // features are added back. For example, an AllActive of 0x0B becomes 0x08 after
            // expiry. A date that was never parsed is DateTime.MinValue, so every expirable
            // feature counts as expired.
            var active = SubscriptionsExpirationDate < DateTime.Now ? AllActive & ~SubscriptionFeatures.ExpirableSubscriptions : AllActive;
            return active | DowngradeFeatures;
        }

        public ReceiverUpdateRates GetMaxUpdateRate(HemisphereReceiver receiver)
        {
            return _maxUpdateRateHz.ToUpdateRate();
        }

        /// <summary>
        /// Tells the user when expirable features end within 30 days.
        /// </summary>
        public void NotifyUserIfNearExpiration()
        {
            // The warning needs an active expirable feature and an expiry strictly between now and
            // 30 days ahead. Past dates, including MinValue, give a negative span and no warning.
            var left = SubscriptionsExpirationDate - DateTime.Now;
            if ((AllActive & SubscriptionFeatures.ExpirableSubscriptions) != 0 && left > TimeSpan.Zero && left < TimeSpan.FromDays(30))
            {
                // SendUser starts as a no-op, so the null check only matters if it was set to
                // null.
                NotificationHelper.SendUser?.Invoke(this, new NotificationArgs(
                    $"{(AllActive & SubscriptionFeatures.ExpirableSubscriptions).ToFriendlyString()} will expire {SubscriptionsExpirationDate:MMMM d, yyyy}",
                    "Subscription", Severity.Warning));
            }
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            switch (fieldIndex)
            {
                case 0:
                    DateTime date;
                    // On a failed parse, date is DateTime.MinValue and is stored anyway, so
                    // expirable features are then treated as expired.
                    var parsed = DateTime.TryParseExact(fieldData, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
                    SubscriptionsExpirationDate = date;
                    return parsed;
                case 1:
                case 2:
                    int mask;
                    // Masks are hex: "0B" gives 11, which is AtlasBasic, AtlasH30 and
                    // MultiConstellation.
                    if (!int.TryParse(fieldData, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mask))
                    {
                        return false;
                    }
                    if (fieldIndex == 1)
                    {
                        AllActive = (SubscriptionFeatures)mask;
                    }
                    else
                    {
                        DowngradeFeatures = (SubscriptionFeatures)mask;
                    }
                    return true;
                case 3:
                    double rate;
                    // An unreadable rate keeps the previous value but still reports success,
                    // unlike the date and mask fields.
                    if (double.TryParse(fieldData, NumberStyles.Float, CultureInfo.InvariantCulture, out rate))
                    {
                        _maxUpdateRateHz = rate;
                    }
                    return true;
                // Extra fields are accepted and ignored.
                default:
                    return true;
            }
        }
    }
}
