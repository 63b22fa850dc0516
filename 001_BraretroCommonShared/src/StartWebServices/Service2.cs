namespace Braretro.Common.Shared.StartWebServices {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.2046.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="Service2Soap", Namespace="http://start.example/")]
    public class Service2 : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback RetrievePluginSettings2OperationCompleted;

        private System.Threading.SendOrPostCallback LogErrorOperationCompleted;

        private System.Threading.SendOrPostCallback SaveProfileTranscriptOperationCompleted;

        private System.Threading.SendOrPostCallback CheckIfShouldUninstallOperationCompleted;

        private bool useDefaultCredentialsSetExplicitly;

        /// <remarks/>
        public Service2() {
            this.Url = global::Braretro.Common.Shared.Properties.Settings.Default.Xenocode_Sandbox_Shared_StartWebServices_Service;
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
        public event RetrievePluginSettings2CompletedEventHandler RetrievePluginSettings2Completed;
        
        /// <remarks/>
        public event LogErrorCompletedEventHandler LogErrorCompleted;
        
        /// <remarks/>
        public event SaveProfileTranscriptCompletedEventHandler SaveProfileTranscriptCompleted;
        
        /// <remarks/>
        public event CheckIfShouldUninstallCompletedEventHandler CheckIfShouldUninstallCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://start.example/RetrievePluginSettings2", RequestNamespace="http://start.example/", ResponseNamespace="http://start.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlNode RetrievePluginSettings2(string sPluginVersion, string sku) {
            return ((System.Xml.XmlNode)(this.Invoke("RetrievePluginSettings2", new object[] {
                        sPluginVersion,
                        sku})[0]));
        }
        
        /// <remarks/>
        public void RetrievePluginSettings2Async(string sPluginVersion, string sku) {
            this.RetrievePluginSettings2Async(sPluginVersion, sku, null);
        }
        
        /// <remarks/>
        public void RetrievePluginSettings2Async(string sPluginVersion, string sku, object userState) {
            if ((this.RetrievePluginSettings2OperationCompleted == null)) {
                this.RetrievePluginSettings2OperationCompleted = new System.Threading.SendOrPostCallback(this.OnRetrievePluginSettings2OperationCompleted);
            }
            this.InvokeAsync("RetrievePluginSettings2", new object[] {
                        sPluginVersion,
                        sku}, this.RetrievePluginSettings2OperationCompleted, userState);
        }
        
        private void OnRetrievePluginSettings2OperationCompleted(object arg) {
            if ((this.RetrievePluginSettings2Completed != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.RetrievePluginSettings2Completed(this, new RetrievePluginSettings2CompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://start.example/LogError", RequestNamespace="http://start.example/", ResponseNamespace="http://start.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void LogError(string sSessionId, string sSandmanVersion, string sOSVersion, string sTrace) {
            this.Invoke("LogError", new object[] {
                        sSessionId,
                        sSandmanVersion,
                        sOSVersion,
                        sTrace});
        }
        
        /// <remarks/>
        public void LogErrorAsync(string sSessionId, string sSandmanVersion, string sOSVersion, string sTrace) {
            this.LogErrorAsync(sSessionId, sSandmanVersion, sOSVersion, sTrace, null);
        }
        
        /// <remarks/>
        public void LogErrorAsync(string sSessionId, string sSandmanVersion, string sOSVersion, string sTrace, object userState) {
            if ((this.LogErrorOperationCompleted == null)) {
                this.LogErrorOperationCompleted = new System.Threading.SendOrPostCallback(this.OnLogErrorOperationCompleted);
            }
            this.InvokeAsync("LogError", new object[] {
                        sSessionId,
                        sSandmanVersion,
                        sOSVersion,
                        sTrace}, this.LogErrorOperationCompleted, userState);
        }
        
        private void OnLogErrorOperationCompleted(object arg) {
            if ((this.LogErrorCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.LogErrorCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://start.example/SaveProfileTranscript", RequestNamespace="http://start.example/", ResponseNamespace="http://start.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void SaveProfileTranscript(string sAppIdentifier, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] aData) {
            this.Invoke("SaveProfileTranscript", new object[] {
                        sAppIdentifier,
                        aData});
        }
        
        /// <remarks/>
        public void SaveProfileTranscriptAsync(string sAppIdentifier, byte[] aData) {
            this.SaveProfileTranscriptAsync(sAppIdentifier, aData, null);
        }
        
        /// <remarks/>
        public void SaveProfileTranscriptAsync(string sAppIdentifier, byte[] aData, object userState) {
            if ((this.SaveProfileTranscriptOperationCompleted == null)) {
                this.SaveProfileTranscriptOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSaveProfileTranscriptOperationCompleted);
            }
            this.InvokeAsync("SaveProfileTranscript", new object[] {
                        sAppIdentifier,
                        aData}, this.SaveProfileTranscriptOperationCompleted, userState);
        }
        
        private void OnSaveProfileTranscriptOperationCompleted(object arg) {
            if ((this.SaveProfileTranscriptCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SaveProfileTranscriptCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://start.example/CheckIfShouldUninstall", RequestNamespace="http://start.example/", ResponseNamespace="http://start.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool[] CheckIfShouldUninstall(string[] aPluginVersions) {
            return ((bool[])(this.Invoke("CheckIfShouldUninstall", new object[] {
                        aPluginVersions})[0]));
        }
        
        /// <remarks/>
        public void CheckIfShouldUninstallAsync(string[] aPluginVersions) {
            this.CheckIfShouldUninstallAsync(aPluginVersions, null);
        }
        
        /// <remarks/>
        public void CheckIfShouldUninstallAsync(string[] aPluginVersions, object userState) {
            if ((this.CheckIfShouldUninstallOperationCompleted == null)) {
                this.CheckIfShouldUninstallOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCheckIfShouldUninstallOperationCompleted);
            }
            this.InvokeAsync("CheckIfShouldUninstall", new object[] {
                        aPluginVersions}, this.CheckIfShouldUninstallOperationCompleted, userState);
        }
        
        private void OnCheckIfShouldUninstallOperationCompleted(object arg) {
            if ((this.CheckIfShouldUninstallCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CheckIfShouldUninstallCompleted(this, new CheckIfShouldUninstallCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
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
}
