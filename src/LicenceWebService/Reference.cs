namespace BRAROZO.Updates.Client.LicenceWebService {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Timers;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.18408")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ContractServiceSoap", Namespace="http://www.vendor.example/updateservice")]
    
    public partial class ContractService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback GetContractExpiryDateOperationCompleted;
        
        private System.Threading.SendOrPostCallback SetContractExpiryDateOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public ContractService() {
            this.Url = global::BRAROZO.Updates.Client.Properties.Settings.Default.Auto_Update_LicenceWebService_ContractService;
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
        public event GetContractExpiryDateCompletedEventHandler GetContractExpiryDateCompleted;
        
        /// <remarks/>
        public event SetContractExpiryDateCompletedEventHandler SetContractExpiryDateCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.vendor.example/updateservice/GetContractExpiryDate", RequestNamespace="http://www.vendor.example/updateservice", ResponseNamespace="http://www.vendor.example/updateservice", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetContractExpiryDate(string product, string serialNo) {
            object[] results = this.Invoke("GetContractExpiryDate", new object[] {
                        product,
                        serialNo});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void GetContractExpiryDateAsync(string product, string serialNo) {
            this.GetContractExpiryDateAsync(product, serialNo, null);
        }
        
        /// <remarks/>
        public void GetContractExpiryDateAsync(string product, string serialNo, object userState) {
            if ((this.GetContractExpiryDateOperationCompleted == null)) {
                this.GetContractExpiryDateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetContractExpiryDateOperationCompleted);
            }
            this.InvokeAsync("GetContractExpiryDate", new object[] {
                        product,
                        serialNo}, this.GetContractExpiryDateOperationCompleted, userState);
        }
        
        private void OnGetContractExpiryDateOperationCompleted(object arg) {
            if ((this.GetContractExpiryDateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetContractExpiryDateCompleted(this, new GetContractExpiryDateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.vendor.example/updateservice/SetContractExpiryDate", RequestNamespace="http://www.vendor.example/updateservice", ResponseNamespace="http://www.vendor.example/updateservice", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string SetContractExpiryDate(string product, string serialNo, string companyName, string encryptedValue) {
            object[] results = this.Invoke("SetContractExpiryDate", new object[] {
                        product,
                        serialNo,
                        companyName,
                        encryptedValue});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void SetContractExpiryDateAsync(string product, string serialNo, string companyName, string encryptedValue) {
            this.SetContractExpiryDateAsync(product, serialNo, companyName, encryptedValue, null);
        }
        
        /// <remarks/>
        public void SetContractExpiryDateAsync(string product, string serialNo, string companyName, string encryptedValue, object userState) {
            if ((this.SetContractExpiryDateOperationCompleted == null)) {
                this.SetContractExpiryDateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSetContractExpiryDateOperationCompleted);
            }
            this.InvokeAsync("SetContractExpiryDate", new object[] {
                        product,
                        serialNo,
                        companyName,
                        encryptedValue}, this.SetContractExpiryDateOperationCompleted, userState);
        }
        
        private void OnSetContractExpiryDateOperationCompleted(object arg) {
            if ((this.SetContractExpiryDateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SetContractExpiryDateCompleted(this, new SetContractExpiryDateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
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
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.18408")]
    public delegate void GetContractExpiryDateCompletedEventHandler(object sender, GetContractExpiryDateCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.18408")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetContractExpiryDateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetContractExpiryDateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.18408")]
    public delegate void SetContractExpiryDateCompletedEventHandler(object sender, SetContractExpiryDateCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.18408")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class SetContractExpiryDateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal SetContractExpiryDateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
}
