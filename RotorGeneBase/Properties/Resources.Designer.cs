namespace RotorGeneBase.Properties {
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
                    resourceMan = new global::System.Resources.ResourceManager("RotorGeneBase.Properties.Resources", typeof(Resources).Assembly);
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
        ///   Looks up a localized string similar to Программа Rotor-Gene уже запущена. Закрыть все запущенные программы Rotor-Gene и продолжить?.
        /// </summary>
        internal static string NeedToKillRotorGenesMessage {
            get {
                return ResourceManager.GetString("NeedToKillRotorGenesMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Программа Rotor-Gene {0} завершила работу. После закрытия этого сообщения она будет запущена снова.
        /// </summary>
        internal static string MainInstanceExitedErrorMessage {
            get {
                return ResourceManager.GetString("MainInstanceExitedErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Программа Rotor-Gene завершила работу.
        /// </summary>
        internal static string MainInstanceExitedErrorCaption {
            get {
                return ResourceManager.GetString("MainInstanceExitedErrorCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Программа Rotor-Gene {0} сообщила об ошибке: {1}\r\nПосле закрытия этого сообщения она будет запущена снова.
        /// </summary>
        internal static string ControlErrorMessage {
            get {
                return ResourceManager.GetString("ControlErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ошибка программы Rotor-Gene.
        /// </summary>
        internal static string ControlErrorCaption {
            get {
                return ResourceManager.GetString("ControlErrorCaption", resourceCulture);
            }
        }
    }
}
