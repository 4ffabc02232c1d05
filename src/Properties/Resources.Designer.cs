namespace DBUpgrader.Properties {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DBUpgrader.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string citext {
            get {
                return ResourceManager.GetString("citext", resourceCulture);
            }
        }
        
        internal static string postgresql {
            get {
                return ResourceManager.GetString("postgresql", resourceCulture);
            }
        }
        
        internal static string VVAULT_update_9_1_0 {
            get {
                return ResourceManager.GetString("VVAULT_update_9_1_0", resourceCulture);
            }
        }
        
        internal static string VVAULT_updateFunction_arc_path_resolve {
            get {
                return ResourceManager.GetString("VVAULT_updateFunction_arc_path_resolve", resourceCulture);
            }
        }
        
        internal static string VVAULT_updateFunction_get_arc_ver_content {
            get {
                return ResourceManager.GetString("VVAULT_updateFunction_get_arc_ver_content", resourceCulture);
            }
        }
    }
}
