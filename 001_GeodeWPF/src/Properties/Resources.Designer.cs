namespace Geode.WPF.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Geode.WPF.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }


        public static string AppName {
            get {
                return ResourceManager.GetString("AppName", resourceCulture);
            }
        }

        public static string AppNameCombined {
            get {
                return ResourceManager.GetString("AppNameCombined", resourceCulture);
            }
        }

        public static string CompanyName {
            get {
                return ResourceManager.GetString("CompanyName", resourceCulture);
            }
        }

        public static string CompanyNameCombined {
            get {
                return ResourceManager.GetString("CompanyNameCombined", resourceCulture);
            }
        }

        public static string DebugLogConfig {
            get {
                return ResourceManager.GetString("DebugLogConfig", resourceCulture);
            }
        }
        
        public static byte[] e_sqlite3 {
            get {
                object obj = ResourceManager.GetObject("e_sqlite3", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] GeodeDriverPackage {
            get {
                object obj = ResourceManager.GetObject("GeodeDriverPackage", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] hemicdcacm_cat {
            get {
                object obj = ResourceManager.GetObject("hemicdcacm_cat", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static string hemicdcacm_inf {
            get {
                return ResourceManager.GetString("hemicdcacm_inf", resourceCulture);
            }
        }
        
        public static byte[] hemicdcacm_sys {
            get {
                object obj = ResourceManager.GetObject("hemicdcacm_sys", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] hemicdcacm_x64_sys {
            get {
                object obj = ResourceManager.GetObject("hemicdcacm_x64_sys", resourceCulture);
                return ((byte[])(obj));
            }
        }

        public static string ReceiverProductNameCAPS {
            get {
                return ResourceManager.GetString("ReceiverProductNameCAPS", resourceCulture);
            }
        }

        public static string ReleaseLogConfig {
            get {
                return ResourceManager.GetString("ReleaseLogConfig", resourceCulture);
            }
        }
        
        public static string remove {
            get {
                return ResourceManager.GetString("remove", resourceCulture);
            }
        }
        
        public static byte[] WebView2Loader {
            get {
                object obj = ResourceManager.GetObject("WebView2Loader", resourceCulture);
                return ((byte[])(obj));
            }
        }
    }
}
