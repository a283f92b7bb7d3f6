namespace GARRETRA.RemoteSign.Properties {
    /// <summary>
    ///   A lokalizált szövegekhez stb. való hozzáféréshez használt erősen típusosított erőforrásosztály.
    /// </summary>
    // Ezt az osztályt az osztályeszköz, nevezetesen a StronglyTypedResourceBuilder hozta létre
    // A ResGen vagy a Visual Studio használatával.
    // Szerkesztéshez az /str opció megadásával futtassa újra a ResGen alkalmazást,
    // vagy hozzon létre újra Visual Studio projektet.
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
        ///   Visszaadja a gyorsítótárban tárolt ResourceManager példányt, amit ez az osztály használ.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GARRETRA.RemoteSign.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Visellátja az ehhez az erősen típusos erőforrásosztályhoz tartozó CurrentCulture tulajdonságot
        ///   felülíró aktuális szál CurrentUICulture tulajdonságát az aktuális
        ///   szál számára.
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
    }
}
