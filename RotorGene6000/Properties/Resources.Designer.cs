namespace RotorGene6000.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("RotorGene6000.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ротор на 36 пробирок.
        /// </summary>
        internal static string Rotor36 {
            get {
                return ResourceManager.GetString("Rotor36", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ротор на 72 пробирки.
        /// </summary>
        internal static string Rotor72 {
            get {
                return ResourceManager.GetString("Rotor72", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ротор-диск на 72 лунки.
        /// </summary>
        internal static string RotorDisc72 {
            get {
                return ResourceManager.GetString("RotorDisc72", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ротор-диск на 100 лунок.
        /// </summary>
        internal static string RotorDisc100 {
            get {
                return ResourceManager.GetString("RotorDisc100", resourceCulture);
            }
        }
    }
}
