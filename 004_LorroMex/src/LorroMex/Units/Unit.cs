/*
 * Defines named measurement units, a process-wide registry of them, and value conversion between
 * units. Each static property creates its unit on first read through Register, which stores it in
 * the shared registry keyed by Name. Each unit holds a table of converters keyed by source unit
 * name, and every converter must target that unit. Convert first looks for a converter in the
 * target unit's own table, then falls back to reversing the source unit's converter by dividing by
 * a one-unit factor. TryFindAndRegisterUnit resolves a name to a unit: it checks the registry,
 * then reads every Unit-typed property, and finally asks FindAndRegisterUnit event handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using LorroMex.Core.Properties;

namespace LorroMex.Units
{
    [Serializable]
    public class Unit : IEquatable<Unit>, ISerializable
    {
        /// <summary>
        /// Registry of every unit created through Register or RegisterUnit, keyed by Name and
        /// shared by the whole process. Register takes a lock on this dictionary while it checks
        /// and adds, so two first reads of a unit property on different threads get the same
        /// registered instance. Units made by Unknown or by deserialization are not added here.
        /// </summary>
        protected internal static readonly Dictionary<string, Unit> RegisteredUnits = new Dictionary<string, Unit>();

        /// <summary>
        /// Each of these fields caches the unit returned by one static property, so Register runs
        /// only on that property's first read. Later reads return the same instance without taking
        /// the registry lock.
        /// </summary>
        private static Unit _none;

        private static Unit _packets;

        private static Unit _celcius;

        private static Unit _farenheit;

        private static Unit _cubicInches;

        private static Unit _cubicCentimeters;

        private static Unit _kilograms;

        private static Unit _grams;

        private static Unit _pounds;

        private static Unit _gramsPerHectoliter;

        private static Unit _kilogramsPerHectoliter;

        private static Unit _poundsPerBushel;

        private static Unit _microseconds;

        private static Unit _milliseconds;

        private static Unit _millivolts;

        private static Unit _microvolts;

        private static Unit _volts;

        private static Unit _percent;

        private static Unit _megahertz;

        private static Unit _bushelsPerAcre;

        private static Unit _meter;

        private static Unit _feet;

        private static Unit _kilogramsPerHectare;

        private static Unit _metricTonsPerHectare;

        private static Unit _poundsPerAcre;

        private static Unit _tonsPerAcre;

        private static Unit _centimeters;

        private static Unit _inches;

        private static Unit _hectoliterPerHectare;

        private static Unit _millimeter;

        private static Unit _metersPerSecond;

        private static Unit _feetPerSecond;

        private static Unit _kilometersPerHour;

        private static Unit _milesPerHour;

        private static Unit _knots;

        private static Unit _kilometer;

        private static Unit _yard;

        private static Unit _mile;

        private static Unit _nauticalMile;

        private static Unit _hertz;

        private static Unit _degree;

        /// <summary>
        /// Converters into this unit, keyed by the converter's FromUnitName. ValidateConverter
        /// makes every entry's ToUnitName equal Name, so a lookup by a source unit's name yields a
        /// converter from that unit into this one. A deserialized instance replaces this dictionary
        /// with the registered unit's own dictionary, and from then on the two share it.
        /// </summary>
        private readonly Dictionary<string, UnitConverter> _converters = new Dictionary<string, UnitConverter>();

        /// <summary>
        /// Deserialization constructor. It restores the three strings written by GetObjectData,
        /// then resolves Name through TryFindAndRegisterUnit so that the new instance reuses the
        /// converter table of the matching unit. If no unit is found, the instance keeps the empty
        /// table from the field initializer, and every Convert into it will then depend on the
        /// source unit's table. The result is a separate object from the registered unit, but it
        /// compares equal to it because equality goes by Name.
        /// </summary>
        protected Unit(SerializationInfo info, StreamingContext context)
        {
            this.Name = info.GetString("Name");
            this.LongDisplay = info.GetString("LongDisplay");
            this.ShortDisplay = info.GetString("ShortDisplay");

            Unit unit;

            if(Unit.TryFindAndRegisterUnit(this.Name, out unit))
            {
                this._converters = unit._converters;

                return;
            }

            return;
        }

        /// <summary>
        /// Rejects a null name because Name drives equality, hashing and registry keys. The display
        /// strings may be null. Each converter is validated before it is added, so one whose target
        /// is a different unit throws InvalidOperationException. Two converters with the same
        /// FromUnitName in one array make Dictionary.Add throw ArgumentException.
        /// </summary>
        protected Unit(string name, string shortDisplay, string longDisplay, params UnitConverter[] converters)
        {
            if(name == null)
            {
                throw new ArgumentNullException("name");
            }

            this.Name         = name;
            this.ShortDisplay = shortDisplay;
            this.LongDisplay  = longDisplay;

            if(converters == null)
            {
                return;
            }

            foreach(UnitConverter unitConverter in converters)
            {
                this.ValidateConverter(unitConverter);

                this._converters.Add(unitConverter.FromUnitName, unitConverter);
            }
        }

        /// <summary>
        /// Identity of the unit. It is set only in a constructor, and it is the key for the
        /// registry, for converter lookup, for equality and for the hash code.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Registered under the name "None" with empty display strings and no converters. Convert
        /// returns any value unchanged when the target is None, and Percent holds a converter whose
        /// source is "None".
        /// </summary>
        public static Unit None => LorroMex.Units.Unit._none ?? (LorroMex.Units.Unit._none = Unit.Register(string.Empty, string.Empty, null, "None"));

        /// <summary>
        /// Display text comes from the Resource strings, and the last argument sets the registry
        /// name explicitly. The single converter passes only the name "Packets", and
        /// ValidateConverter requires that its target name be "Packets".
        /// </summary>
        public static Unit Packets =>
            LorroMex.Units.Unit._packets ??
            (LorroMex.Units.Unit._packets = Unit.Register(
                 Resource.ExtensionMethods_ToLongString_packets,
                 Resource.ExtensionMethods_ToLongString_packets,
                 Unit.Params(UnitConverter.New("Packets")),
                 "Packets"));

        /// <summary>
        /// Its only converter comes from Farenheit. Temperature uses an offset as well as a scale,
        /// so Celcius and Farenheit each carry a direct converter from the other rather than
        /// relying on the division that Convert uses for reverse lookups.
        /// </summary>
        public static Unit Celcius =>
            LorroMex.Units.Unit._celcius ??
            (LorroMex.Units.Unit._celcius = Unit.Register(
                 Resource.degreeCelsius,
                 Resource.ExtensionMethods_ToLongString_degrees_celcius,
                 Unit.Params(UnitConverter.New("Farenheit", "Celcius", new Func<object, object>(Unit.ConvertFromFarenheitToCelcius))),
                 "Celcius"));

        public static Unit Farenheit =>
            LorroMex.Units.Unit._farenheit ??
            (LorroMex.Units.Unit._farenheit = Unit.Register(
                 Resource.degreeFerenheit,
                 Resource.ExtensionMethods_ToLongString_degrees_Fahrenheit,
                 Unit.Params(UnitConverter.New("Celcius", "Farenheit", new Func<object, object>(Unit.ConvertFromCelciusToFarenheit))),
                 "Farenheit"));

        /// <summary>
        /// Uses literal display strings instead of resources and has no converters. It can only be
        /// reached by identity, or through a converter some other unit declares from "Degrees".
        /// </summary>
        public static Unit Degrees => LorroMex.Units.Unit._degree ?? (LorroMex.Units.Unit._degree = Unit.Register("°", "degrees", null, "Degrees"));

        /// <summary>
        /// Has no converters of its own. Converting into cubic inches works only by reversing
        /// CubicCentimeters' converter from "CubicInches".
        /// </summary>
        public static Unit CubicInches =>
            LorroMex.Units.Unit._cubicInches ?? (LorroMex.Units.Unit._cubicInches = Unit.Register(Resource.inchCubic, Resource.ExtensionMethods_ToLongString_cubic_inches, null, "CubicInches"));

        public static Unit CubicCentimeters =>
            LorroMex.Units.Unit._cubicCentimeters ??
            (LorroMex.Units.Unit._cubicCentimeters = Unit.Register(
                 Resource.cmCubic,
                 Resource.ExtensionMethods_ToLongString_cubic_centimeters,
                 Unit.Params(UnitConverter.New("CubicInches", new Func<object, object>(Unit.ConvertFromCubicInchesToCubicCentimeters), "CubicCentimeters")),
                 "CubicCentimeters"));

        /// <summary>
        /// Accepts kilograms and pounds directly. Converting grams into pounds has no table of its
        /// own, so it goes through Convert's reverse path on this unit's Pounds converter.
        /// </summary>
        public static Unit Grams =>
            LorroMex.Units.Unit._grams ??
            (LorroMex.Units.Unit._grams = Unit.Register(
                 Resource._g,
                 Resource.ExtensionMethods_ToLongString_grams,
                 Unit.Params(
                     UnitConverter.New("Kilograms", new Func<object, object>(Unit.ConvertFromKilogramsToGrams), "Grams"),
                     UnitConverter.New("Pounds", new Func<object, object>(Unit.ConvertFromPoundsToGrams), "Grams")),
                 "Grams"));

        /// <summary>
        /// Kilograms and Grams each declare a converter from the other, so both directions use a
        /// direct multiplication, not a division.
        /// </summary>
        public static Unit Kilograms =>
            LorroMex.Units.Unit._kilograms ??
            (LorroMex.Units.Unit._kilograms = Unit.Register(
                 Resource._kg,
                 Resource.ExtensionMethods_ToLongString_kilograms,
                 Unit.Params(
                     UnitConverter.New("Grams", new Func<object, object>(Unit.ConvertFromGramsToKilograms), "Kilograms"),
                     UnitConverter.New("Pounds", new Func<object, object>(Unit.ConvertFromPoundsToKilograms), "Kilograms")),
                 "Kilograms"));

        /// <summary>
        /// Both converters scale by fixed factors, so Convert can also reverse them to turn grams
        /// per hectoliter into pounds per bushel.
        /// </summary>
        public static Unit GramsPerHectoliter =>
            LorroMex.Units.Unit._gramsPerHectoliter ??
            (LorroMex.Units.Unit._gramsPerHectoliter = Unit.Register(
                 Resource._g_hL,
                 Resource.ExtensionMethods_ToLongString_grams_per_hectoliter,
                 Unit.Params(
                     UnitConverter.New("KilogramsPerHectoliter", new Func<object, object>(Unit.ConvertFromKilogramsPerHectoliterToGramsPerHectoliter), "GramsPerHectoliter"),
                     UnitConverter.New("PoundsPerBushel", new Func<object, object>(Unit.ConvertFromPoundsPerBushelToGramsPerHectoliter), "GramsPerHectoliter")),
                 "GramsPerHectoliter"));

        /// <summary>
        /// Has no converters. Pounds is reached only by reversing the Pounds converters held by
        /// Grams and Kilograms.
        /// </summary>
        public static Unit Pounds => LorroMex.Units.Unit._pounds ?? (LorroMex.Units.Unit._pounds = Unit.Register(Resource.ExtensionMethods_ToShortString_lb, Resource.ExtensionMethods_ToLongString_pounds, null, "Pounds"));

        public static Unit KilogramsPerHectoliter =>
            LorroMex.Units.Unit._kilogramsPerHectoliter ??
            (LorroMex.Units.Unit._kilogramsPerHectoliter = Unit.Register(
                 Resource.ExtensionMethods_ToShortString_kg_hL,
                 Resource.ExtensionMethods_ToLongString_kilograms_per_hectoliter,
                 Unit.Params(
                     UnitConverter.New("GramsPerHectoliter", new Func<object, object>(Unit.ConvertFromGramsPerHectoliterToKilogramsPerHectoliter), "KilogramsPerHectoliter"),
                     UnitConverter.New("PoundsPerBushel", new Func<object, object>(Unit.ConvertFromPoundsPerBushelToKilogramsPerHectoliter), "KilogramsPerHectoliter")),
                 "KilogramsPerHectoliter"));

        public static Unit PoundsPerBushel =>
            LorroMex.Units.Unit._poundsPerBushel ??
            (LorroMex.Units.Unit._poundsPerBushel = Unit.Register(Resource.ExtensionMethods_ToShortString_lb_bu, Resource.ExtensionMethods_ToLongString_pounds_per_bushel, null, "PoundsPerBushel"));

        /// <summary>
        /// Microseconds and Milliseconds each declare a converter from the other, so no reverse
        /// division is needed between them.
        /// </summary>
        public static Unit Microseconds =>
            LorroMex.Units.Unit._microseconds ??
            (LorroMex.Units.Unit._microseconds = Unit.Register(
                 Resource.ExtensionMethods_ToShortString_µs,
                 Resource.ExtensionMethods_ToLongString_microseconds,
                 Unit.Params(UnitConverter.New("Milliseconds", new Func<object, object>(Unit.ConvertFromMillisecondsToMicroseconds), "Microseconds")),
                 "Microseconds"));

        public static Unit Milliseconds =>
            LorroMex.Units.Unit._milliseconds ??
            (LorroMex.Units.Unit._milliseconds = Unit.Register(
                 Resource.ExtensionMethods_ToShortString_ms,
                 Resource.ExtensionMethods_ToLongString_milliseconds,
                 Unit.Params(UnitConverter.New("Microseconds", new Func<object, object>(Unit.ConvertFromMicrosecondsToMilliseconds), "Milliseconds")),
                 "Milliseconds"));

        /// <summary>
        /// Millivolts, Microvolts and Volts each declare converters from the other two, so every
        /// pair among the three converts directly.
        /// </summary>
        public static Unit Millivolts =>
            LorroMex.Units.Unit._millivolts ??
            (LorroMex.Units.Unit._millivolts = Unit.Register(
                 Resource.ExtensionMethods_ToShortString_mV,
                 Resource.ExtensionMethods_ToLongString_millivolts,
                 Unit.Params(
                     UnitConverter.New("Microvolts", new Func<object, object>(Unit.ConvertFromMicrovoltsToMillivolts), "Millivolts"),
                     UnitConverter.New("Volts", new Func<object, object>(Unit.ConvertFromVoltsToMillivolts), "Millivolts")),
                 "Millivolts"));

        public static Unit Microvolts =>
            LorroMex.Units.Unit._microvolts ??
            (LorroMex.Units.Unit._microvolts = Unit.Register(
                 Resource.ExtensionMethods_ToShortString_uV,
                 Resource.ExtensionMethods_ToLongString_microvolts,
                 Unit.Params(
                     UnitConverter.New("Volts", new Func<object, object>(Unit.ConvertFromVoltsToMicrovolts), "Microvolts"),
                     UnitConverter.New("Millivolts", new Func<object, object>(Unit.ConvertFromMillivoltsToMicrovolts), "Microvolts")),
                 "Microvolts"));

        public static Unit Volts =>
            LorroMex.Units.Unit._volts ??
            (LorroMex.Units.Unit._volts = Unit.Register(
                 Resource.ExtensionMethods_ToShortString_V,
                 Resource.ExtensionMethods_ToLongString_volts,
                 Unit.Params(
                     UnitConverter.New("Microvolts", new Func<object, object>(Unit.ConvertFromMicrovoltsToVolts), "Volts"),
                     UnitConverter.New("Millivolts", new Func<object, object>(Unit.ConvertFromMillivoltsToVolts), "Volts")),
                 "Volts"));

        /// <summary>
        /// Has no converters, and no unit here declares one from "Hertz". Only a same-unit
        /// conversion succeeds.
        /// </summary>
        public static Unit Hertz =>
            LorroMex.Units.Unit._hertz ??
            (LorroMex.Units.Unit._hertz = Unit.Register(Resource.ToShortString_Hertz, Resource.ToLongString_Hertz, null, "Hertz"));

        /// <summary>
        /// The converter is keyed "None", so Percent.Convert(x, None) runs
        /// ConvertFromPercentToPercent. Converting from Percent into None never reaches this table,
        /// because Convert returns early when the target is None.
        /// </summary>
        public static Unit Percent =>
            LorroMex.Units.Unit._percent ??
            (LorroMex.Units.Unit._percent = Unit.Register(
                 Resource._percent,
                 Resource.ExtensionMethods_ToLongString_percent,
                 Unit.Params(UnitConverter.New("None", new Func<object, object>(Unit.ConvertFromPercentToPercent), "Percent")),
                 "Percent"));

        /// <summary>
        /// Has no converters and is not a source in any shown table. Convert succeeds only between
        /// Megahertz and itself.
        /// </summary>
        public static Unit Megahertz =>
            LorroMex.Units.Unit._megahertz ??
            (LorroMex.Units.Unit._megahertz = Unit.Register(Resource.ExtensionMethods_ToShortString_Mhz, Resource.ExtensionMethods_ToLongString_megahertz, null, "Megahertz"));

        /// <summary>
        /// Converts from HectoliterPerHectare, and HectoliterPerHectare declares the opposite
        /// direction, so both sides multiply or divide by the same constant directly.
        /// </summary>
        public static Unit BushelsPerAcre =>
            LorroMex.Units.Unit._bushelsPerAcre ??
            (LorroMex.Units.Unit._bushelsPerAcre = Unit.Register(
                 Resource.ExtensionMethods_ToShortString_bu_ac,
                 Resource.ExtensionMethods_ToLongString_bushels_per_acre,
                 Unit.Params(UnitConverter.New("HectoliterPerHectare", new Func<object, object>(Unit.ConvertFromHectoliterPerHectareToBushelsPerAcre), "BushelsPerAcre")),
                 "BushelsPerAcre"));

        /// <summary>
        /// The largest table. Meter accepts seven length units directly, and each of those is a
        /// pure scale, so the same table also serves Convert's reverse path, for example meters
        /// into feet.
        /// </summary>
        public static Unit Meter =>
            LorroMex.Units.Unit._meter ??
            (LorroMex.Units.Unit._meter = Unit.Register(
                 Resource.ExtensionMethods_ToShortString_m,
                 Resource.ExtensionMethods_ToLongString_meters,
                 Unit.Params(
                     UnitConverter.New("Feet", new Func<object, object>(Unit.ConvertFromFeetToMeter), "Meter"),
                     UnitConverter.New("Centimeters", new Func<object, object>(Unit.ConvertCentimeterToMeter), "Meter"),
                     UnitConverter.New("Mile", new Func<object, object>(Unit.ConvertMileToMeter), "Meter"),
                     UnitConverter.New("Yard", new Func<object, object>(Unit.ConvertYardToMeter), "Meter"),
                     UnitConverter.New("NauticalMile", new Func<object, object>(Unit.ConverteNauticalMileToMeter), "Meter"),
                     UnitConverter.New("Millimeter", new Func<object, object>(Unit.ConvertMillimeterToMeter), "Meter"),
                     UnitConverter.New("Kilometer", new Func<object, object>(Unit.ConvertKilometerToMeter), "Meter")),
                 "Meter"));

        /// <summary>
        /// Has no converters. Conversions into Feet are reverse lookups on units that declare a
        /// converter from "Feet", such as Meter, Inches and Yard.
        /// </summary>
        public static Unit Feet =>
            LorroMex.Units.Unit._feet ?? (LorroMex.Units.Unit._feet = Unit.Register(Resource.ExtensionMethods_ToShortString_ft, Resource.ExtensionMethods_ToLongString_feet, null, "Feet"));

        /// <summary>
        /// KilogramsPerHectare and MetricTonsPerHectare each declare the other as a source, so both
        /// directions use a fixed factor of 1000.
        /// </summary>
        public static Unit KilogramsPerHectare =>
            LorroMex.Units.Unit._kilogramsPerHectare ??
            (LorroMex.Units.Unit._kilogramsPerHectare = Unit.Register(
                 Resource.ExtensionMethods_ToShortString_kg_ha,
                 Resource.ExtensionMethods_ToLongString_kilograms_per_hectare,
                 Unit.Params(UnitConverter.New("MetricTonsPerHectare", new Func<object, object>(Unit.ConvertFromMetricTonsPerHectareToKilogramsPerHectare), "KilogramsPerHectare")),
                 "KilogramsPerHectare"));

        public static Unit MetricTonsPerHectare =>
            LorroMex.Units.Unit._metricTonsPerHectare ??
            (LorroMex.Units.Unit._metricTonsPerHectare = Unit.Register(
                 Resource.ExtensionMethods_ToShortString_t_ha,
                 Resource.ExtensionMethods_ToLongString_tons_per_hectare,
                 Unit.Params(UnitConverter.New("KilogramsPerHectare", new Func<object, object>(Unit.ConvertFromKilogramsPerHectareToMetricTonsPerHectare), "MetricTonsPerHectare")),
                 "MetricTonsPerHectare"));

        /// <summary>
        /// PoundsPerAcre and TonsPerAcre each convert directly from the other using a factor of
        /// 2000.
        /// </summary>
        public static Unit PoundsPerAcre =>
            LorroMex.Units.Unit._poundsPerAcre ??
            (LorroMex.Units.Unit._poundsPerAcre = Unit.Register(
                 Resource.ExtensionMethods_ToShortString_lbs_ac,
                 Resource.ExtensionMethods_ToLongString_pounds_per_acre,
                 Unit.Params(UnitConverter.New("TonsPerAcre", new Func<object, object>(Unit.ConvertFromTonsPerAcreToPoundsPerAcre), "PoundsPerAcre")),
                 "PoundsPerAcre"));

        public static Unit TonsPerAcre =>
            LorroMex.Units.Unit._tonsPerAcre ??
            (LorroMex.Units.Unit._tonsPerAcre = Unit.Register(
                 Resource.ExtensionMethods_ToShortString_t_ac,
                 Resource.ExtensionMethods_ToLongString_tons_per_acre,
                 Unit.Params(UnitConverter.New("PoundsPerAcre", new Func<object, object>(Unit.ConvertFromPoundsPerAcreToTonsPerAcre), "TonsPerAcre")),
                 "TonsPerAcre"));

        /// <summary>
        /// Each source has a converter that keeps double input as double and returns decimal for
        /// anything else, so Convert(double, ...) into Centimeters avoids a trip through decimal.
        /// </summary>
        public static Unit Centimeters =>
            LorroMex.Units.Unit._centimeters ??
            (LorroMex.Units.Unit._centimeters = Unit.Register(
                 Resource.ToShortString_Centimeters,
                 Resource.ToLongString_Centimeters,
                 Unit.Params(
                     UnitConverter.New("Inches", new Func<object, object>(Unit.ConvertFromInchesToCentimeters), "Centimeters"),
                     UnitConverter.New("Feet", new Func<object, object>(Unit.ConvertFromFeetToCentimeters), "Centimeters"),
                     UnitConverter.New("Millimeter", new Func<object, object>(Unit.ConvertFromMillimeterToCentimeters), "Centimeters"),
                     UnitConverter.New("Meter", new Func<object, object>(Unit.ConvertFromMeterToCentimeters), "Centimeters")),
                 "Centimeters"));

        /// <summary>
        /// Converts from four length units by multiplying in decimal. Converting into millimeters
        /// from Kilometer or Mile has no entry here, and it works only if the source unit declares
        /// a converter from "Millimeter", which Kilometer and Mile do.
        /// </summary>
        public static Unit Millimeter =>
            LorroMex.Units.Unit._millimeter ??
            (LorroMex.Units.Unit._millimeter = Unit.Register(
                 Resource.ToShortString_Millimeters,
                 Resource.ToLongString_Millimeters,
                 Unit.Params(
                     UnitConverter.New("Meter", new Func<object, object>(Unit.ConvertMeterToMillimeter), "Millimeter"),
                     UnitConverter.New("Centimeters", new Func<object, object>(Unit.ConvertCentimeterToMillimeter), "Millimeter"),
                     UnitConverter.New("Feet", new Func<object, object>(Unit.ConvertFromFeetToMillimeter), "Millimeter"),
                     UnitConverter.New("Inches", new Func<object, object>(Unit.ConvertFromInchesToMillimeters), "Millimeter")),
                 "Millimeter"));

        /// <summary>
        /// Both converters are double-aware. Converting into Inches from Centimeters works only by
        /// reversing Centimeters' own converter from "Inches".
        /// </summary>
        public static Unit Inches =>
            LorroMex.Units.Unit._inches ??
            (LorroMex.Units.Unit._inches = Unit.Register(
                 Resource.ExtensionMethods_ToShortString_Inch,
                 Resource.ToLongString_Inches,
                 Unit.Params(
                     UnitConverter.New("Feet", new Func<object, object>(Unit.ConvertFromFeetToInches), "Inches"),
                     UnitConverter.New("Meter", new Func<object, object>(Unit.ConvertFromMeterToInches), "Inches")),
                 "Inches"));

        public static Unit HectoliterPerHectare =>
            LorroMex.Units.Unit._hectoliterPerHectare ??
            (LorroMex.Units.Unit._hectoliterPerHectare = Unit.Register(
                 Resource.ExtensionMethods_ToShortString_hL_ha,
                 Resource.ExtensionMethods_ToLongString_hectolitres_per_hectare,
                 Unit.Params(UnitConverter.New("BushelsPerAcre", new Func<object, object>(Unit.ConvertFromBushelsPerAcreToHectoliterPerHectare), "HectoliterPerHectare")),
                 "HectoliterPerHectare"));

        /// <summary>
        /// Several of these converters build their result by chaining private helpers, for example
        /// millimeter to meter to feet to mile, rather than using one constant.
        /// </summary>
        public static Unit Mile =>
            LorroMex.Units.Unit._mile ??
            (LorroMex.Units.Unit._mile = Unit.Register(
                 Resource.ToShortString_Miles,
                 Resource.ToLongString_Miles,
                 Unit.Params(
                     UnitConverter.New("Feet", new Func<object, object>(Unit.ConvertFeetToMile), "Mile"),
                     UnitConverter.New("Centimeters", new Func<object, object>(Unit.ConvertCentimeterToMile), "Mile"),
                     UnitConverter.New("Yard", new Func<object, object>(Unit.ConvertYardToMile), "Mile"),
                     UnitConverter.New("NauticalMile", new Func<object, object>(Unit.ConvertNauticalMileToMile), "Mile"),
                     UnitConverter.New("Millimeter", new Func<object, object>(Unit.ConvertMillimeterToMile), "Mile")),
                 "Mile"));

        /// <summary>
        /// Converts from feet by dividing by 3. The other sources are first turned into meters and
        /// then divided by the yard length.
        /// </summary>
        public static Unit Yard =>
            LorroMex.Units.Unit._yard ??
            (LorroMex.Units.Unit._yard = Unit.Register(
                 Resource.ToShortString_Yards,
                 Resource.ToLongString_Yards,
                 Unit.Params(
                     UnitConverter.New("Feet", new Func<object, object>(Unit.ConvertFeetToYard), "Yard"),
                     UnitConverter.New("Centimeters", new Func<object, object>(Unit.ConvertCentimeterToYard), "Yard"),
                     UnitConverter.New("NauticalMile", new Func<object, object>(Unit.ConvertNauticalMileToYard), "Yard"),
                     UnitConverter.New("Millimeter", new Func<object, object>(Unit.ConvertMillimeterToYard), "Yard")),
                 "Yard"));

        public static Unit NauticalMile =>
            LorroMex.Units.Unit._nauticalMile ??
            (LorroMex.Units.Unit._nauticalMile = Unit.Register(
                 Resource.ToShortString_NauticalMiles,
                 Resource.ToLongString_NauticalMiles,
                 Unit.Params(
                     UnitConverter.New("Centimeters", new Func<object, object>(Unit.ConvertCentimeterToNauticalMile), "NauticalMile"),
                     UnitConverter.New("Millimeter", new Func<object, object>(Unit.ConvertMillimeterToNauticalMile), "NauticalMile"),
                     UnitConverter.New("Feet", new Func<object, object>(Unit.ConvertFeetToNauticalMile), "NauticalMile")),
                 "NauticalMile"));

        /// <summary>
        /// Mile and NauticalMile have both their own converter from "Yard" and "Feet" and are also
        /// sources here, so some pairs of units can convert directly in both directions.
        /// </summary>
        public static Unit Kilometer =>
            LorroMex.Units.Unit._kilometer ??
            (LorroMex.Units.Unit._kilometer = Unit.Register(
                 Resource.ToShortString_Kilometers,
                 Resource.ToLongString_Kilometers,
                 Unit.Params(
                     UnitConverter.New("Feet", new Func<object, object>(Unit.ConvertFeetToKilometer), "Kilometer"),
                     UnitConverter.New("Centimeters", new Func<object, object>(Unit.ConvertCentimeterToKilometer), "Kilometer"),
                     UnitConverter.New("Mile", new Func<object, object>(Unit.ConvertMileToKilometer), "Kilometer"),
                     UnitConverter.New("Yard", new Func<object, object>(Unit.ConvertYardToKilometer), "Kilometer"),
                     UnitConverter.New("NauticalMile", new Func<object, object>(Unit.ConverterNauticalMileToKilometer), "Kilometer"),
                     UnitConverter.New("Millimeter", new Func<object, object>(Unit.ConvertMillimeterToKilometer), "Kilometer")),
                 "Kilometer"));

        /// <summary>
        /// Only feet per second is a direct source. Reaching kilometers or miles per hour from here
        /// relies on those units declaring "MetersPerSecond" as a source.
        /// </summary>
        public static Unit MetersPerSecond =>
            LorroMex.Units.Unit._metersPerSecond ??
            (LorroMex.Units.Unit._metersPerSecond = Unit.Register(
                 Resource.ToShortString_MetersPerSecond,
                 Resource.ToLongString_MetersPerSecond,
                 Unit.Params(UnitConverter.New("FeetPerSecond", new Func<object, object>(Unit.ConvertFromFeetPerSecondToMetersPerSecond), "MetersPerSecond")),
                 "MetersPerSecond"));

        /// <summary>
        /// Has no converters. Every conversion into FeetPerSecond is a reverse lookup on the speed
        /// units that list it as a source.
        /// </summary>
        public static Unit FeetPerSecond =>
            LorroMex.Units.Unit._feetPerSecond ??
            (LorroMex.Units.Unit._feetPerSecond = Unit.Register(Resource.ToShortString_FeetPerSecond, Resource.ToLongString_FeetPerSecond, null, "FeetPerSecond"));

        public static Unit KilometersPerHour =>
            LorroMex.Units.Unit._kilometersPerHour ??
            (LorroMex.Units.Unit._kilometersPerHour = Unit.Register(
                 Resource.ToShortString_KilometersPerHour,
                 Resource.ToLongString_KilometersPerHour,
                 Unit.Params(
                     UnitConverter.New("FeetPerSecond", new Func<object, object>(Unit.ConvertFromFeetPerSecondToKilometersPerHour), "KilometersPerHour"),
                     UnitConverter.New("MetersPerSecond", new Func<object, object>(Unit.ConvertFromMetersPerSecondToKilometersPerHour), "KilometersPerHour"),
                     UnitConverter.New("MilesPerHour", new Func<object, object>(Unit.ConvertFromMilesPerHourToKilometersPerHour), "KilometersPerHour")),
                 "KilometersPerHour"));

        public static Unit MilesPerHour =>
            LorroMex.Units.Unit._milesPerHour ??
            (LorroMex.Units.Unit._milesPerHour = Unit.Register(
                 Resource.ToShortString_MilesPerHour,
                 Resource.ToLongString_MilesPerHour,
                 Unit.Params(
                     UnitConverter.New("FeetPerSecond", new Func<object, object>(Unit.ConvertFromFeetPerSecondToMilesPerHour), "MilesPerHour"),
                     UnitConverter.New("MetersPerSecond", new Func<object, object>(Unit.ConvertMetersPerSecondToMilesPerHour), "MilesPerHour")),
                 "MilesPerHour"));

        /// <summary>
        /// Each knot converter first turns its input into meters per second and then applies the
        /// shared ConvertMetersPerSecondToKnots factor.
        /// </summary>
        public static Unit Knots =>
            LorroMex.Units.Unit._knots ??
            (LorroMex.Units.Unit._knots = Unit.Register(
                 Resource.ToShortString_Knots,
                 Resource.ToLongString_Knots,
                 Unit.Params(
                     UnitConverter.New("FeetPerSecond", new Func<object, object>(Unit.ConvertFromFeetPerSecondToKnots), "Knots"),
                     UnitConverter.New("MetersPerSecond", new Func<object, object>(Unit.ConvertMetersPerSecondToKnots), "Knots"),
                     UnitConverter.New("MilesPerHour", new Func<object, object>(Unit.ConvertMilesPerHourToKnots), "Knots"),
                     UnitConverter.New("KilometersPerHour", new Func<object, object>(Unit.ConvertKilometersPerHourToKnots), "Knots")),
                 "Knots"));

        public string ShortDisplay { get; }

        public string LongDisplay { get; }

        /// <summary>
        /// The quantity "one of this unit" used by Convert's reverse path to measure the scale
        /// between two units. It is a boxed double, so converters with a double branch return a
        /// double factor. Subclasses may override it.
        /// </summary>
        protected internal virtual object Single => 1.0;

        internal static int TotalRegistered => Unit.RegisteredUnits.Count;

        /// <summary>
        /// Units are equal when their Names match, using ordinal comparison, whatever their display
        /// strings or converters. This is why a deserialized copy equals the registered instance.
        /// </summary>
        public bool Equals(Unit other)
        {
            if(ReferenceEquals(other, null))
            {
                return false;
            }

            if(ReferenceEquals(this, other))
            {
                return true;
            }

            return string.Equals(this.Name, other.Name);
        }

        /// <summary>
        /// Writes only Name and the two display strings. Converters are not serialized, and the
        /// deserialization constructor recovers them by name lookup.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Name",         this.Name);
            info.AddValue("ShortDisplay", this.ShortDisplay);
            info.AddValue("LongDisplay",  this.LongDisplay);
        }

        /// <summary>
        /// Chains three helpers: millimeters to meters, then to feet, then to miles. For example,
        /// 1609344 mm becomes 1609.344 m, then 5280 ft, then 1 mile.
        /// </summary>
        private static object ConvertMillimeterToMile(object arg) { return Unit.ConvertFeetToMile(Unit.ConvertMeterToFeet(Unit.ConvertMillimeterToMeter(arg))); }

        /// <summary>
        /// Divides by the foot length in meters. 3.048 m gives 10 ft.
        /// </summary>
        private static object ConvertMeterToFeet(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(1) / new decimal(0.3048);
        }

        /// <summary>
        /// Goes from nautical miles to yards, through meters, then to miles through feet. 1
        /// nautical mile becomes 1852 m, about 2025.37 yd, then about 1.1508 mi.
        /// </summary>
        private static object ConvertNauticalMileToMile(object arg) { return Unit.ConvertYardToMile(Unit.ConvertNauticalMileToYard(arg)); }

        /// <summary>
        /// Multiplies yards by 3 to get feet, then divides by 5280. 1760 yd gives 5280 ft, which is
        /// 1 mile.
        /// </summary>
        private static object ConvertYardToMile(object arg) { return Unit.ConvertFeetToMile(System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(3)); }

        /// <summary>
        /// Turns centimeters into feet by multiplying by 1/30.48, then passes the result to
        /// ConvertFeetToMile.
        /// </summary>
        private static object ConvertCentimeterToMile(object arg)
        {
            return Unit.ConvertFeetToMile(System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * (decimal.One / new decimal(30.48)));
        }

        /// <summary>
        /// The common last step of the mile conversions. 10560 ft gives 2 miles.
        /// </summary>
        private static object ConvertFeetToMile(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) / new decimal(5280);
        }

        /// <summary>
        /// The helper returns a boxed decimal, so it is converted again before it reaches the
        /// decimal-only ConvertMeterToYard.
        /// </summary>
        private static object ConvertMillimeterToYard(object arg)
        {
            return Unit.ConvertMeterToYard(System.Convert.ToDecimal(Unit.ConvertMillimeterToMeter(arg), CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Multiplies by 1852 to get meters, then divides by the yard length. The inner ToDecimal
        /// calls omit the culture, which makes no difference for numeric input but does for a
        /// string.
        /// </summary>
        private static object ConvertNauticalMileToYard(object arg)
        {
            return Unit.ConvertMeterToYard(
                System.Convert.ToDecimal(Unit.ConverteNauticalMileToMeter(System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture))));
        }

        /// <summary>
        /// Works only in decimal, so its callers convert their object results before calling it.
        /// 0.9144 m gives 1 yd.
        /// </summary>
        private static decimal ConvertMeterToYard(decimal meter) { return meter * (decimal.One / new decimal(0.9144)); }

        private static object ConvertCentimeterToYard(object arg) { return Unit.ConvertMeterToYard(System.Convert.ToDecimal(Unit.ConvertCentimeterToMeter(arg))); }

        private static object ConvertFeetToYard(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) / new decimal(3);
        }

        /// <summary>
        /// Feet to meters, then meters to nautical miles. 6076 ft gives about 1851.96 m, which is
        /// about 0.99998 nautical mile.
        /// </summary>
        private static object ConvertFeetToNauticalMile(object arg)
        {
            return Unit.ConvertMeterToNauticalMile(Unit.ConvertFeetToMeter(arg));
        }

        /// <summary>
        /// Multiplies by the reciprocal of 1852 rather than dividing. 3704 m gives about 2 nautical
        /// miles, subject to decimal rounding of the reciprocal.
        /// </summary>
        private static object ConvertMeterToNauticalMile(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * (decimal.One / new decimal(1852));
        }

        private static object ConvertFeetToMeter(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(0.3048);
        }

        private static object ConvertMillimeterToNauticalMile(object arg)
        {
            return Unit.ConvertMeterToNauticalMile(Unit.ConvertMillimeterToMeter(arg));
        }

        private static object ConvertCentimeterToNauticalMile(object arg)
        {
            return Unit.ConvertMeterToNauticalMile(Unit.ConvertCentimeterToMeter(arg));
        }

        /// <summary>
        /// Scales straight to kilometers without going through meters. 2500000 mm gives 2.5 km.
        /// </summary>
        private static object ConvertMillimeterToKilometer(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(0.000001);
        }

        private static object ConverterNauticalMileToKilometer(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(1.852);
        }

        private static object ConvertYardToKilometer(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(0.0009144);
        }

        /// <summary>
        /// Goes through ConvertMileToMeter, which itself passes through feet. 1 mile becomes 5280
        /// ft, then 1609.344 m, then 1.609344 km.
        /// </summary>
        private static object ConvertMileToKilometer(object arg)
        {
            return Unit.ConvertMeterToKilometer(Unit.ConvertMileToMeter(System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture)));
        }

        private static object ConvertMeterToKilometer(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(0.001);
        }

        private static object ConvertCentimeterToKilometer(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(0.00001);
        }

        private static object ConvertFeetToKilometer(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(0.0003048);
        }

        private static object ConvertMillimeterToMeter(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(0.001);
        }

        private static object ConvertKilometerToMeter(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(1000);
        }

        private static object ConverteNauticalMileToMeter(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(1852);
        }

        private static object ConvertYardToMeter(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(0.9144);
        }

        /// <summary>
        /// Mile to feet (times 5280), then feet to meters (times 0.3048). 2 miles gives 3218.688 m.
        /// </summary>
        private static object ConvertMileToMeter(object arg)
        {
            return Unit.ConvertFeetToMeter(Unit.ConvertMileToFeet(System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture)));
        }

        private static object ConvertMileToFeet(decimal mile) { return mile * new decimal(5280); }

        private static object ConvertCentimeterToMeter(object arg)
        {
            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(0.01);
        }

        /// <summary>
        /// Same text as LongDisplay. ToString also returns it, so the exception messages in Convert
        /// show the source unit by its long display and the target unit by its Name.
        /// </summary>
        public string ToLongString() { return this.LongDisplay; }

        public string ToShortString() { return this.ShortDisplay; }

        /// <summary>
        /// Double input stays double, and every other input is converted to decimal. With double
        /// input, Convert(double, ...) keeps double precision, and the reverse path gets a double
        /// factor. 1 m gives about 39.37 in.
        /// </summary>
        private static object ConvertFromMeterToInches(object arg)
        {
            if(arg is double)
            {
                return System.Convert.ToDouble(arg, CultureInfo.InvariantCulture) * 1 / 0.0254;
            }

            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * decimal.One / new decimal(0.0254);
        }

        /// <summary>
        /// Same double/decimal split as the other centimeter converters. 1.5 m gives 150 cm,
        /// returned as double when the input is double.
        /// </summary>
        private static object ConvertFromMeterToCentimeters(object arg)
        {
            if(arg is double)
            {
                return System.Convert.ToDouble(arg, CultureInfo.InvariantCulture) * 100;
            }

            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(100);
        }

        /// <summary>
        /// 25 mm gives 2.5 cm. The double branch multiplies by the double 0.1, so its result can
        /// carry binary rounding that the decimal branch avoids.
        /// </summary>
        private static object ConvertFromMillimeterToCentimeters(object arg)
        {
            if(arg is double)
            {
                return System.Convert.ToDouble(arg, CultureInfo.InvariantCulture) * 0.1;
            }

            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(0.1);
        }

        private static object ConvertFromFeetToCentimeters(object arg)
        {
            if(arg is double)
            {
                return System.Convert.ToDouble(arg, CultureInfo.InvariantCulture) * 30.48;
            }

            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(30.48);
        }

        /// <summary>
        /// 3 ft gives 36 in. The type of the result follows the input: double for double, decimal
        /// otherwise.
        /// </summary>
        private static object ConvertFromFeetToInches(object arg)
        {
            if(arg is double)
            {
                return System.Convert.ToDouble(arg, CultureInfo.InvariantCulture) * 12;
            }

            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(12);
        }

        private static object ConvertFromInchesToCentimeters(object arg)
        {
            if(arg is double)
            {
                return System.Convert.ToDouble(arg, CultureInfo.InvariantCulture) * 2.54;
            }

            return System.Convert.ToDecimal(arg, CultureInfo.InvariantCulture) * new decimal(2.54);
        }

        /// <summary>
        /// Scales a value strictly between 0 and 1 up by 100 and returns every other value
        /// unchanged. So 0.25 gives 25, while 0, 1, 50 and -0.5 are returned as they are. A double
        /// stays double, and any other input becomes decimal.
        /// </summary>
        private static object ConvertFromPercentToPercent(object value)
        {
            if(value is double)
            {
                var doubleValue = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);

                if(doubleValue > 0 && doubleValue < 1.0)
                {
                    return doubleValue * 100;
                }

                return doubleValue;
            }

            Decimal d = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            if(d > Decimal.Zero && d < Decimal.One)
            {
                return d * new Decimal(100);
            }

            return d;
        }

        /// <summary>
        /// Subtracts 32 before scaling by 5/9. 212 gives (212 - 32) * 5 / 9 = 100.
        /// </summary>
        private static object ConvertFromFarenheitToCelcius(object value)
        {
            decimal decimalFarenheit = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return (decimalFarenheit - new decimal(32)) * new decimal(5) / new decimal(9);
        }

        /// <summary>
        /// Scales by 9/5 and then adds 32. 100 gives 180 + 32 = 212, and -40 gives -40.
        /// </summary>
        private static object ConvertFromCelciusToFarenheit(object value)
        {
            decimal c = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return new decimal(9) / new decimal(5) * c + new decimal(32);
        }

        /// <summary>
        /// One fixed factor. 2 cubic inches gives 32.774128 cubic centimeters.
        /// </summary>
        private static object ConvertFromCubicInchesToCubicCentimeters(object value)
        {
            var cubicInches = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return cubicInches * new decimal(16.387064);
        }

        private static object ConvertFromGramsToKilograms(object value)
        {
            decimal grams = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return grams * new decimal(0.001);
        }

        private static object ConvertFromKilogramsToGrams(object value)
        {
            decimal kilograms = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return kilograms * new decimal(1000);
        }

        /// <summary>
        /// 2 lb gives 0.90718474 kg. This and the gram version are the only weight converters that
        /// read pounds, so conversions into Pounds always use the reverse path.
        /// </summary>
        private static object ConvertFromPoundsToKilograms(object value)
        {
            decimal pounds = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return pounds * new decimal(0.45359237);
        }

        private static object ConvertFromPoundsToGrams(object value)
        {
            decimal pounds = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return pounds * new decimal(453.59237);
        }

        private static object ConvertFromKilogramsPerHectoliterToGramsPerHectoliter(object value)
        {
            decimal kilogramsPerHectoliter = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return kilogramsPerHectoliter * new decimal(1000);
        }

        private static object ConvertFromGramsPerHectoliterToKilogramsPerHectoliter(object value)
        {
            decimal gramsPerHectoliter = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return gramsPerHectoliter * new decimal(0.001);
        }

        /// <summary>
        /// 60 lb/bu gives 60 * 1.28718591, about 77.23 kg/hL. The grams version below uses a factor
        /// 1000 times larger.
        /// </summary>
        private static object ConvertFromPoundsPerBushelToKilogramsPerHectoliter(object value)
        {
            decimal poundsPerBushel = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return poundsPerBushel * new decimal(1.28718591);
        }

        private static object ConvertFromPoundsPerBushelToGramsPerHectoliter(object value)
        {
            decimal poundsPerBushel = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return poundsPerBushel * new decimal(1287.18591);
        }

        private static object ConvertFromMicrosecondsToMilliseconds(object value)
        {
            decimal microseconds = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return microseconds * new decimal(0.001);
        }

        private static object ConvertFromMillisecondsToMicroseconds(object value)
        {
            decimal milliseconds = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return milliseconds * new decimal(1000);
        }

        private static object ConvertFromMillivoltsToMicrovolts(object value)
        {
            decimal millivolts = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return millivolts * new decimal(1000);
        }

        private static object ConvertFromMillivoltsToVolts(object value)
        {
            decimal millivolts = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return millivolts * new decimal(0.001);
        }

        private static object ConvertFromMicrovoltsToMillivolts(object value)
        {
            decimal microvolts = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return microvolts * new decimal(0.001);
        }

        /// <summary>
        /// 2500 microvolts gives 0.0025 V. The reverse conversion, ConvertFromVoltsToMicrovolts,
        /// multiplies by 1000000.
        /// </summary>
        private static object ConvertFromMicrovoltsToVolts(object value)
        {
            decimal microvolts = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return microvolts * new decimal(0.000001);
        }

        private static object ConvertFromVoltsToMicrovolts(object value)
        {
            decimal volts = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return volts * new decimal(1000000);
        }

        private static object ConvertFromVoltsToMillivolts(object value)
        {
            decimal volts = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return volts * new decimal(1000);
        }

        /// <summary>
        /// Scales by 10000. 0.1234 gives 1234, and ConvertFromDeviceQValueToQValue divides 1234
        /// back to 0.1234.
        /// </summary>
        private static object ConvertFromQValueToDeviceQValue(object value)
        {
            decimal qValue = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return qValue * new decimal(10000);
        }

        private static object ConvertFromDeviceQValueToQValue(object value)
        {
            decimal deviceQValue = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return deviceQValue / new decimal(10000);
        }

        /// <summary>
        /// Divides by the same constant that the opposite converter multiplies by. 100 bu/ac gives
        /// about 87.08 hL/ha, and 100 hL/ha gives 114.84004 bu/ac.
        /// </summary>
        private static object ConvertFromBushelsPerAcreToHectoliterPerHectare(object value)
        {
            decimal bushelsPerAcre = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return bushelsPerAcre / new decimal(1.1484004);
        }

        private static object ConvertFromHectoliterPerHectareToBushelsPerAcre(object value)
        {
            decimal hectoliterPerHectare = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            return hectoliterPerHectare * new decimal(1.1484004);
        }

        /// <summary>
        /// This and the following speed converters call ToDecimal without a culture, so a string
        /// argument is parsed with the current culture, while the other converters use the
        /// invariant culture.
        /// </summary>
        private static object ConvertFromMilesPerHourToKilometersPerHour(object arg)
        {
            return System.Convert.ToDecimal(arg) * new decimal(1.609344);
        }

        private static object ConvertFromMetersPerSecondToKilometersPerHour(object arg)
        {
            return System.Convert.ToDecimal(arg) * 3.6m;
        }

        private static object ConvertMetersPerSecondToMilesPerHour(object arg)
        {
            // Multiplies by 3600/1609.344, which converts meters per second into miles per hour. 1
            // m/s gives about 2.2369 mph.
            return System.Convert.ToDecimal(arg) * (new decimal(3600) / new decimal(1609.344));
        }

        /// <summary>
        /// The constant is 0.3048 * 3.6. 10 ft/s gives 10.9728 km/h.
        /// </summary>
        private static object ConvertFromFeetPerSecondToKilometersPerHour(object arg)
        {
            return System.Convert.ToDecimal(arg) * new decimal(1.09728);
        }

        /// <summary>
        /// Multiplies by 3600/5280. 88 ft/s gives 60 mph.
        /// </summary>
        private static object ConvertFromFeetPerSecondToMilesPerHour(object arg)
        {
            return System.Convert.ToDecimal(arg) * (new decimal(3600) / new decimal(5280));
        }

        private static object ConvertFromFeetPerSecondToMetersPerSecond(object arg)
        {
            return System.Convert.ToDecimal(arg) * 0.3048m;
        }

        private static object ConvertMeterToMillimeter(object value)
        {
            return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture) * new decimal(1000);
        }

        private static object ConvertCentimeterToMillimeter(object value)
        {
            return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture) * new decimal(10);
        }

        private static object ConvertFromInchesToMillimeters(object value)
        {
            return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture) * new decimal(25.4);
        }

        private static object ConvertFromFeetToMillimeter(object value)
        {
            return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture) * new decimal(304.8);
        }

        private static object ConvertFromFeetToMeter(object value)
        {
            return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture) * new decimal(0.3048);
        }

        private static object ConvertFromKilogramsPerHectareToMetricTonsPerHectare(object value)
        {
            return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture) / new decimal(1000);
        }

        private static object ConvertFromMetricTonsPerHectareToKilogramsPerHectare(object value)
        {
            return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture) * new decimal(1000);
        }

        private static object ConvertFromPoundsPerAcreToTonsPerAcre(object value)
        {
            return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture) / new decimal(2000);
        }

        private static object ConvertFromTonsPerAcreToPoundsPerAcre(object value)
        {
            return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture) * new decimal(2000);
        }

        /// <summary>
        /// Divides by 3.6 to get meters per second, then applies the knot factor. 36 km/h becomes
        /// 10 m/s, which is about 19.44 kn.
        /// </summary>
        private static object ConvertKilometersPerHourToKnots(object value)
        {
            return Unit.ConvertMetersPerSecondToKnots(
                System.Convert.ToDecimal(value, CultureInfo.InvariantCulture) / new decimal(3.6));
        }

        /// <summary>
        /// Multiplies by 1609.344/3600 to get meters per second, then applies the knot factor. 60
        /// mph becomes 26.8224 m/s, which is about 52.14 kn.
        /// </summary>
        private static object ConvertMilesPerHourToKnots(object value)
        {
            return Unit.ConvertMetersPerSecondToKnots(
                System.Convert.ToDecimal(value, CultureInfo.InvariantCulture) * (new decimal(1609.344) / new decimal(3600)));
        }

        /// <summary>
        /// 900/463 equals 3600/1852, the number of knots in one meter per second. 10 m/s gives
        /// about 19.438 kn.
        /// </summary>
        private static object ConvertMetersPerSecondToKnots(object value)
        {
            return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture) * (new decimal(900) / new decimal(463));
        }

        /// <summary>
        /// Converts to meters per second with the 0.3048 factor, then to knots. 10 ft/s becomes
        /// 3.048 m/s, which is about 5.92 kn.
        /// </summary>
        private static object ConvertFromFeetPerSecondToKnots(object value)
        {
            return Unit.ConvertMetersPerSecondToKnots(Unit.ConvertFromFeetPerSecondToMetersPerSecond(value));
        }

        /// <summary>
        /// Returns its arguments as an array, so the unit properties can build converter arrays
        /// inline.
        /// </summary>
        protected static T[] Params<T>(params T[] args) { return args; }

        /// <summary>
        /// Returns the existing unit when the name is already registered. In that case the display
        /// strings are ignored, and the given converters are merged in, replacing any that have the
        /// same source name. Otherwise it creates and registers a new unit. If no name is passed,
        /// CallerMemberName supplies the calling member's name. The built-in properties pass their
        /// own names explicitly.
        /// </summary>
        public static Unit Register(string shortDisplay, string longDisplay, UnitConverter[] converters = null, [CallerMemberName] string name = null)
        {
            lock(Unit.RegisteredUnits)
            {
                if(Unit.IsRegistered(name))
                {
                    Unit existingUnit = Unit.GetRegistered(name);

                    existingUnit.AddConverter(converters);

                    return existingUnit;
                }

                var unit = new Unit(name, shortDisplay, longDisplay, converters);

                return Unit.RegisterUnit(unit);
            }
        }

        /// <summary>
        /// A null array is a no-op. Otherwise each converter is validated and added or replaced one
        /// at a time, so a bad converter partway through leaves the earlier ones applied.
        /// </summary>
        private void AddConverter(params UnitConverter[] converters)
        {
            if(converters == null)
            {
                return;
            }

            foreach(UnitConverter unitConverter in converters)
            {
                this.UpdateConverter(unitConverter);
            }
        }

        /// <summary>
        /// Unlike the constructor's Add, this overwrites an existing converter for the same source
        /// unit. A later Register call with the same name can therefore replace a built-in
        /// conversion.
        /// </summary>
        private void UpdateConverter(UnitConverter converter)
        {
            this.ValidateConverter(converter);

            if(this._converters.ContainsKey(converter.FromUnitName))
            {
                this._converters[converter.FromUnitName] = converter;
            }
            else
            {
                this._converters.Add(converter.FromUnitName, converter);
            }
        }

        /// <summary>
        /// A null argument returns false. The this == obj comparison is made with an object
        /// operand, so it is a reference comparison, not a call to the Unit operator. An object of
        /// a different runtime type is never equal, even with the same Name. Otherwise the
        /// comparison falls through to the Name check.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(obj == null)
            {
                return false;
            }

            if(this == obj)
            {
                return true;
            }

            if(obj.GetType() != this.GetType())
            {
                return false;
            }

            return this.Equals((Unit)obj);
        }

        /// <summary>
        /// Hashes Name, which keeps this consistent with Equals. The null branch covers a
        /// deserialized instance whose stored Name was null.
        /// </summary>
        public override int GetHashCode()
        {
            if(this.Name == null)
            {
                return 0;
            }

            return this.Name.GetHashCode();
        }

        /// <summary>
        /// Calls the static object.Equals: two nulls are equal, a single null is not, and otherwise
        /// the overridden Equals(object) runs. Convert relies on this for its fromUnit == this and
        /// this == Unit.None checks.
        /// </summary>
        public static bool operator ==(Unit left, Unit right) { return Equals(left, right); }

        public static bool operator !=(Unit left, Unit right) { return !Equals(left, right); }

        /// <summary>
        /// The registry is a Dictionary, so a null name throws ArgumentNullException. No lock is
        /// taken here.
        /// </summary>
        public static bool IsRegistered(string unitName) { return Unit.RegisteredUnits.ContainsKey(unitName); }

        public static bool IsRegistered(Unit unit) { return Unit.IsRegistered(unit.Name); }

        /// <summary>
        /// Unlike Register, this throws instead of returning an existing unit, and it takes no lock
        /// itself. Register calls it while holding the registry lock.
        /// </summary>
        public static Unit RegisterUnit(Unit unit)
        {
            if(Unit.IsRegistered(unit))
            {
                throw new InvalidOperationException("Unit is already registered");
            }

            Unit.RegisteredUnits.Add(unit.Name, unit);

            return unit;
        }

        /// <summary>
        /// Makes sure a unit only holds converters that produce that unit. Adding a converter from
        /// Farenheit to Celcius to the Farenheit unit would throw here.
        /// </summary>
        private void ValidateConverter(UnitConverter converter)
        {
            if(converter.ToUnitName != this.Name)
            {
                throw new InvalidOperationException($"This unit {Name} cannot have a converter to convert {converter.FromUnitName} to {converter.ToUnitName}");
            }
        }

        /// <summary>
        /// Mirrors Convert's lookup order: same unit, then a direct converter in this table, then
        /// the source's table. It has no case for None, so converting into None succeeds even where
        /// this returns false. The argument must not be null, because its Name is read.
        /// </summary>
        public bool CanConvert(Unit unit)
        {
            if(unit == this) { return true; }

            if(this._converters.ContainsKey(unit.Name)) { return true; }

            return unit._converters.ContainsKey(this.Name);
        }

        /// <summary>
        /// Delegates to the object overload, using the value and unit carried by UnitValue.
        /// </summary>
        public object Convert(UnitValue value) { return this.Convert(value.Value, value.Units); }

        /// <summary>
        /// The result passes through object and is converted back to double. A decimal returned by
        /// a converter is converted to double here.
        /// </summary>
        public double Convert(double value, Unit fromUnit) { return System.Convert.ToDouble(this.Convert((object)value, fromUnit)); }

        public decimal Convert(decimal value, Unit fromUnit) { return System.Convert.ToDecimal(this.Convert((object)value, fromUnit)); }

        /// <summary>
        /// Looks for a direct converter first, keyed by the source name. Failing that, it reverses
        /// the source unit's converter into this unit: it converts one of this unit (Single) into
        /// the source unit, then divides the value by that factor. For example, Feet.Convert(3.048,
        /// Meter) computes the factor Meter.Convert(1.0, Feet) = 0.3048 and returns 10. Conversions
        /// are never chained through a third unit.
        /// </summary>
        public object Convert(object value, Unit fromUnit)
        {
            if(fromUnit == this) { return value; }

            // Any value converted into None is returned untouched, and this check comes before any
            // table lookup. Reading Unit.None here registers it on first use.
            if(this == Unit.None) { return value; }

            if(this._converters.ContainsKey(fromUnit.Name)) { return this._converters[fromUnit.Name].Convert(value); }

            if(fromUnit._converters.ContainsKey(this.Name))
            {
                try
                {
                    // Double input keeps double arithmetic. Every other numeric type falls to the
                    // decimal branch and comes back as decimal.
                    if(value is double)
                    {
                        var d = System.Convert.ToDouble(value);
                        var factor = System.Convert.ToDouble(fromUnit.Convert(this.Single, this));
                        var result = d / factor;

                        // When the factor is exactly one, the input is returned as it is instead
                        // of the quotient.
                        if(factor.Equals(1.0)) { result = d; }

                        return result;
                    }

                    var dec = System.Convert.ToDecimal(value);
                    var factorDec = System.Convert.ToDecimal(fromUnit.Convert(this.Single, this));
                    var resultDec = dec / factorDec;

                    if(factorDec.Equals(Decimal.One)) { resultDec = dec; }

                    return resultDec;
                }
                catch
                {
                    throw new UnitConversionException($"The reverse conversion from {fromUnit} to {this.Name} cannot be inferred");
                }
            }

            // Neither unit has a converter from the other, for example converting Pounds into
            // Meter. The message shows the source unit through ToString, which is its long
            // display.
            throw new UnitConversionException($"No converter found to convert {fromUnit} to {this.Name}");
        }

        /// <summary>
        /// Uses the dictionary indexer, so an unknown name throws KeyNotFoundException. Callers
        /// check IsRegistered first.
        /// </summary>
        public static Unit GetRegistered(string unitName) { return Unit.RegisteredUnits[unitName]; }

        /// <summary>
        /// Static, process-wide hook consulted by TryFindAndRegisterUnit as a last resort. A
        /// handler supplies a unit by setting Unit on the event args it receives.
        /// </summary>
        public static event EventHandler<FindUnitEventArgs> FindAndRegisterUnit;

        /// <summary>
        /// Raises the event with a null sender. If no handler is attached, nothing happens and the
        /// args keep their initial state.
        /// </summary>
        protected static void RaiseFindAndRegisterUnit(FindUnitEventArgs e) { Unit.FindAndRegisterUnit?.Invoke(null, e); }

        /// <summary>
        /// Searches in three stages: the registry, then each Unit-typed property of Unit read
        /// through reflection, then the FindAndRegisterUnit event. Reading a property runs its lazy
        /// Register, so this search can register many built-in units as a side effect. On failure
        /// it returns false and sets unit to None, not null.
        /// </summary>
        public static bool TryFindAndRegisterUnit(string stringValue, out Unit unit)
        {
            if(IsRegistered(stringValue))
            {
                unit = GetRegistered(stringValue);

                return true;
            }

            // GetRuntimeProperties includes static and non-public properties. They are read in
            // reflection order, so how many get registered before a match is found depends on that
            // order.
            var properties = typeof(Unit).GetRuntimeProperties();

            foreach(PropertyInfo propertyInfo in properties)
            {
                if(propertyInfo.PropertyType == typeof(Unit))
                {
                    var currentUnit = (Unit)propertyInfo.GetValue(null, null);

                    // The name match is ordinal and case-sensitive, so a name that differs only in
                    // case does not match here.
                    if(currentUnit != null && currentUnit.Name.Equals(stringValue))
                    {
                        unit = currentUnit;

                        return true;
                    }
                }
            }

            var e = new FindUnitEventArgs(stringValue);

            RaiseFindAndRegisterUnit(e);

            if(e.Unit != null)
            {
                unit = e.Unit;

                return true;
            }

            unit = Unit.None;

            return false;
        }

        /// <summary>
        /// Creates a unit without registering it. Its name and both display strings are all
        /// unitName, and its one converter passes values through unchanged. Calling Unknown twice
        /// with the same name gives separate instances that still compare equal.
        /// </summary>
        public static Unit Unknown(string unitName)
        {
            return new Unit(
                unitName, unitName, unitName, UnitConverter.New(unitName, unitName, o => o));
        }

        /// <summary>
        /// Interpolates LongDisplay, so a unit with a null long display prints as an empty string.
        /// </summary>
        public override string ToString() { return $"{this.LongDisplay}"; }

        /// <summary>
        /// Converts the result with Convert.ToInt32, which rounds to the nearest integer and sends
        /// halves to the even neighbor. So Meter.Convert(1, Feet) computes 0.3048 and returns 0.
        /// </summary>
        public int Convert(int value, Unit fromUnit) { return System.Convert.ToInt32(this.Convert((object)value, fromUnit)); }
    }
}
