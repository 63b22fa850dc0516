namespace Braretro.Common.Shared.StartWebServices {
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.2046.0")]
    public delegate void LogErrorCompletedEventHandler(object sender, global::System.ComponentModel.AsyncCompletedEventArgs e);
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.2046.0")]
    public delegate void CheckIfShouldUninstallCompletedEventHandler(object sender, CheckIfShouldUninstallCompletedEventArgs e);
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.2046.0")]
    public delegate void RetrievePluginSettings2CompletedEventHandler(object sender, RetrievePluginSettings2CompletedEventArgs e);
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.2046.0")]
    public delegate void SaveProfileTranscriptCompletedEventHandler(object sender, global::System.ComponentModel.AsyncCompletedEventArgs e);
}
