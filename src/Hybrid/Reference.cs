namespace DorriRia.Hybrid {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void fnAuthenticateUserByPrivateKeyCompletedEventHandler(object sender, fnAuthenticateUserByPrivateKeyCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void fnCheckKeysFoldersCompletedEventHandler(object sender, fnCheckKeysFoldersCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void fnCheckStatusCompletedEventHandler(object sender, fnCheckStatusCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void fnCreateGALVOLINForKeyCompletedEventHandler(object sender, fnCreateGALVOLINForKeyCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void fnExecuteCommandCompletedEventHandler(object sender, fnExecuteCommandCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void IsFilePresentInCorporateFolderCompletedEventHandler(object sender, IsFilePresentInCorporateFolderCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void fnGenerateGALVOLINForAdminKeyCompletedEventHandler(object sender, fnGenerateGALVOLINForAdminKeyCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void fnGenerateKeysCompletedEventHandler(object sender, fnGenerateKeysCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void fnReplacePasswordOnKeyFileCompletedEventHandler(object sender, fnReplacePasswordOnKeyFileCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void fnResetKeysForDomainIdentitiesCompletedEventHandler(object sender, fnResetKeysForDomainIdentitiesCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void fnRevokeKeysCompletedEventHandler(object sender, fnRevokeKeysCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void fnSendEmailCompletedEventHandler(object sender, fnSendEmailCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void fnStoreKeysCompletedEventHandler(object sender, fnStoreKeysCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void fnUpdateServiceAccountStatusCompletedEventHandler(object sender, fnUpdateServiceAccountStatusCompletedEventArgs e);
}
