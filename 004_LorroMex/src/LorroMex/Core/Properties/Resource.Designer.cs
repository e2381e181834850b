namespace LorroMex.Core.Properties
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Reflection;
    using System.Resources;
    
    
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [DebuggerNonUserCode()]
    public class Resource {
        
        private static ResourceManager resourceMan;
        
        private static CultureInfo resourceCulture;
        
        internal Resource() {
        }
        
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new ResourceManager("LorroMex.Core.Properties.Resource", typeof(Resource).GetTypeInfo().Assembly);
                }
                return resourceMan;
            }
        }
        
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string _g {
            get {
                return ResourceManager.GetString("_g", resourceCulture);
            }
        }
        
        public static string _g_hL {
            get {
                return ResourceManager.GetString("_g_hL", resourceCulture);
            }
        }
        
        public static string _kg {
            get {
                return ResourceManager.GetString("_kg", resourceCulture);
            }
        }
        
        public static string _percent {
            get {
                return ResourceManager.GetString("_percent", resourceCulture);
            }
        }
        
        public static string Active {
            get {
                return ResourceManager.GetString("Active", resourceCulture);
            }
        }
        
        public static string Actuator {
            get {
                return ResourceManager.GetString("Actuator", resourceCulture);
            }
        }
        
        public static string Clear {
            get {
                return ResourceManager.GetString("Clear", resourceCulture);
            }
        }
        
        public static string cmCubic {
            get {
                return ResourceManager.GetString("cmCubic", resourceCulture);
            }
        }
        
        public static string degreeCelsius {
            get {
                return ResourceManager.GetString("degreeCelsius", resourceCulture);
            }
        }
        
        public static string degreeFerenheit {
            get {
                return ResourceManager.GetString("degreeFerenheit", resourceCulture);
            }
        }
        
        public static string Done {
            get {
                return ResourceManager.GetString("Done", resourceCulture);
            }
        }
        
        public static string ErrorHandling {
            get {
                return ResourceManager.GetString("ErrorHandling", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_bushels_per_acre {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_bushels_per_acre", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_bytes {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_bytes", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_count {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_count", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_cubic_centimeters {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_cubic_centimeters", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_cubic_inches {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_cubic_inches", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_degrees_celcius {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_degrees_celcius", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_degrees_Fahrenheit {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_degrees_Fahrenheit", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_feet {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_feet", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_grams {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_grams", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_grams_per_hectoliter {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_grams_per_hectoliter", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_hectolitres_per_hectare {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_hectolitres_per_hectare", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_kilograms {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_kilograms", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_kilograms_per_hectare {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_kilograms_per_hectare", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_kilograms_per_hectoliter {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_kilograms_per_hectoliter", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_megahertz {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_megahertz", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_meters {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_meters", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_microseconds {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_microseconds", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_microvolts {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_microvolts", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_milliseconds {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_milliseconds", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_millivolts {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_millivolts", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_packets {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_packets", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_percent {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_percent", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_pounds {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_pounds", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_pounds_per_acre {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_pounds_per_acre", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_pounds_per_bushel {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_pounds_per_bushel", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_tons_per_acre {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_tons_per_acre", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_tons_per_hectare {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_tons_per_hectare", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_unit {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_unit", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToLongString_volts {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToLongString_volts", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_µs {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_µs", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_bu_ac {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_bu_ac", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_cnt {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_cnt", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_ft {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_ft", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_hL_ha {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_hL_ha", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_Inch {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_Inch", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_kg_ha {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_kg_ha", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_kg_hL {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_kg_hL", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_lb {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_lb", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_lb_bu {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_lb_bu", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_lbs_ac {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_lbs_ac", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_m {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_m", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_Mhz {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_Mhz", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_ms {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_ms", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_mV {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_mV", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_t_ac {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_t_ac", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_t_ha {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_t_ha", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_uV {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_uV", resourceCulture);
            }
        }
        
        public static string ExtensionMethods_ToShortString_V {
            get {
                return ResourceManager.GetString("ExtensionMethods_ToShortString_V", resourceCulture);
            }
        }
        
        public static string inchCubic {
            get {
                return ResourceManager.GetString("inchCubic", resourceCulture);
            }
        }
        
        public static string Notifications {
            get {
                return ResourceManager.GetString("Notifications", resourceCulture);
            }
        }
        
        public static string Ok {
            get {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }
        
        public static string Port_Connection {
            get {
                return ResourceManager.GetString("Port_Connection", resourceCulture);
            }
        }
        
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        public static string ToLongString_Centimeters {
            get {
                return ResourceManager.GetString("ToLongString_Centimeters", resourceCulture);
            }
        }
        
        public static string ToLongString_FeetPerSecond {
            get {
                return ResourceManager.GetString("ToLongString_FeetPerSecond", resourceCulture);
            }
        }
        
        public static string ToLongString_Hertz {
            get {
                return ResourceManager.GetString("ToLongString_Hertz", resourceCulture);
            }
        }
        
        public static string ToLongString_Inches {
            get {
                return ResourceManager.GetString("ToLongString_Inches", resourceCulture);
            }
        }
        
        public static string ToLongString_Kilometers {
            get {
                return ResourceManager.GetString("ToLongString_Kilometers", resourceCulture);
            }
        }
        
        public static string ToLongString_KilometersPerHour {
            get {
                return ResourceManager.GetString("ToLongString_KilometersPerHour", resourceCulture);
            }
        }
        
        public static string ToLongString_Knots {
            get {
                return ResourceManager.GetString("ToLongString_Knots", resourceCulture);
            }
        }
        
        public static string ToLongString_MetersPerSecond {
            get {
                return ResourceManager.GetString("ToLongString_MetersPerSecond", resourceCulture);
            }
        }
        
        public static string ToLongString_Miles {
            get {
                return ResourceManager.GetString("ToLongString_Miles", resourceCulture);
            }
        }
        
        public static string ToLongString_MilesPerHour {
            get {
                return ResourceManager.GetString("ToLongString_MilesPerHour", resourceCulture);
            }
        }
        
        public static string ToLongString_Millimeters {
            get {
                return ResourceManager.GetString("ToLongString_Millimeters", resourceCulture);
            }
        }
        
        public static string ToLongString_NauticalMiles {
            get {
                return ResourceManager.GetString("ToLongString_NauticalMiles", resourceCulture);
            }
        }
        
        public static string ToLongString_Yards {
            get {
                return ResourceManager.GetString("ToLongString_Yards", resourceCulture);
            }
        }
        
        public static string ToShortString_Centimeters {
            get {
                return ResourceManager.GetString("ToShortString_Centimeters", resourceCulture);
            }
        }
        
        public static string ToShortString_FeetPerSecond {
            get {
                return ResourceManager.GetString("ToShortString_FeetPerSecond", resourceCulture);
            }
        }
        
        public static string ToShortString_Hertz {
            get {
                return ResourceManager.GetString("ToShortString_Hertz", resourceCulture);
            }
        }
        
        public static string ToShortString_Kilometers {
            get {
                return ResourceManager.GetString("ToShortString_Kilometers", resourceCulture);
            }
        }
        
        public static string ToShortString_KilometersPerHour {
            get {
                return ResourceManager.GetString("ToShortString_KilometersPerHour", resourceCulture);
            }
        }
        
        public static string ToShortString_Knots {
            get {
                return ResourceManager.GetString("ToShortString_Knots", resourceCulture);
            }
        }
        
        public static string ToShortString_MetersPerSecond {
            get {
                return ResourceManager.GetString("ToShortString_MetersPerSecond", resourceCulture);
            }
        }
        
        public static string ToShortString_Miles {
            get {
                return ResourceManager.GetString("ToShortString_Miles", resourceCulture);
            }
        }
        
        public static string ToShortString_MilesPerHour {
            get {
                return ResourceManager.GetString("ToShortString_MilesPerHour", resourceCulture);
            }
        }
        
        public static string ToShortString_Millimeters {
            get {
                return ResourceManager.GetString("ToShortString_Millimeters", resourceCulture);
            }
        }
        
        public static string ToShortString_NauticalMiles {
            get {
                return ResourceManager.GetString("ToShortString_NauticalMiles", resourceCulture);
            }
        }
        
        public static string ToShortString_Yards {
            get {
                return ResourceManager.GetString("ToShortString_Yards", resourceCulture);
            }
        }
        
        public static string Type {
            get {
                return ResourceManager.GetString("Type", resourceCulture);
            }
        }
        
        public static string Unknown {
            get {
                return ResourceManager.GetString("Unknown", resourceCulture);
            }
        }
        
        public static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
    }
}
