namespace Renredex.SignForElo.Client.DesktopSigner.Properties {
    /// <summary>Silně typovaná třída pro texty v SignResource.resx.</summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class SignResource {

        private static global::System.Resources.ResourceManager resourceMan;

        internal SignResource() {
        }

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Renredex.SignForElo.Client.DesktopSigner.Properties.SignResource", typeof(SignResource).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>Vyhledá řetězec „Výběr certifikátu“.</summary>
        internal static string chooseCertTitle {
            get {
                return ResourceManager.GetString("chooseCertTitle");
            }
        }

        /// <summary>Vyhledá řetězec „Vyberte certifikát, kterým chcete podepsat dokument.“.</summary>
        internal static string chooseCertMessage {
            get {
                return ResourceManager.GetString("chooseCertMessage");
            }
        }
    }
}
