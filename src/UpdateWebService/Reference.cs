/*
 * SOAP client of the update web service, in the form the web reference tool generates:
 * GetVersionSetInstalled gives the newest version for the product and records the installed one,
 * GetUpdatesWithSerial gives the update definition for the product, version and serial number.
 * The default Url comes from the application settings.
 */
namespace BRAROZO.Updates.Client.UpdateWebService {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    using System.Xml;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.18408")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="UpdateServiceSoap", Namespace="http://www.vendor.example/updateservice")]
    
    public partial class UpdateService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public UpdateService() {
            this.Url = global::BRAROZO.Updates.Client.Properties.Settings.Default.Auto_Update_UpdateWebService_UpdateService;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.vendor.example/updateservice/GetVersionSetInstalled", RequestNamespace="http://www.vendor.example/updateservice", ResponseNamespace="http://www.vendor.example/updateservice", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetVersionSetInstalled(string product, string serialNo, string version) {
            object[] results = this.Invoke("GetVersionSetInstalled", new object[] {
                        product,
                        serialNo,
                        version});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.vendor.example/updateservice/GetUpdatesWithSerial", RequestNamespace="http://www.vendor.example/updateservice", ResponseNamespace="http://www.vendor.example/updateservice", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlNode GetUpdatesWithSerial(string product, string version, string serialNo) {
            object[] results = this.Invoke("GetUpdatesWithSerial", new object[] {
                        product,
                        version,
                        serialNo});
            return ((System.Xml.XmlNode)(results[0]));
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
}
