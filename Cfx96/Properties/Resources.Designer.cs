namespace Cfx96.Properties {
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
                    resourceMan = new global::System.Resources.ResourceManager("Cfx96.Properties.Resources", typeof(Resources).Assembly);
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
        ///   Looks up a localized string similar to Программа PriviNor CFX Manager не найдена. Укажите файл PriviNorCFXManager.exe в папке программы..
        /// </summary>
        internal static string PriviNorChoosePathMessage {
            get {
                return ResourceManager.GetString("PriviNorChoosePathMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ошибка запуска драйвера CFX 96.
        /// </summary>
        internal static string PriviNorStartError {
            get {
                return ResourceManager.GetString("PriviNorStartError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Выберите файл PriviNorCFXManager.exe.
        /// </summary>
        internal static string PriviNorChoosePathCaption {
            get {
                return ResourceManager.GetString("PriviNorChoosePathCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Программа PriviNor CFX Manager не найдена. Драйвер CFX 96 не загружен..
        /// </summary>
        internal static string PriviNorNotFoundErrorMessage {
            get {
                return ResourceManager.GetString("PriviNorNotFoundErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Файл результатов поврежден или не может быть прочитан..
        /// </summary>
        internal static string BadResultFileError {
            get {
                return ResourceManager.GetString("BadResultFileError", resourceCulture);
            }
        }
    }
}
