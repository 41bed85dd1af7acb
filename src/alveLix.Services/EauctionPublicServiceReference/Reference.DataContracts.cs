namespace alveLix.Services.EauctionPublicServiceReference {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ApplicationNamesEnum", Namespace="http://schemas.datacontract.org/2004/07/Fenlalio.CommonLibrary.Common")]
    public enum ApplicationNamesEnum : int {
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FenlalioStore = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FenlalioConnect = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        POT = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BusinessLine = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        STS = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FenlalioReceiver = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AlveLix = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PaymentGateway = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FenlalioHelp = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MarketplacePublic = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Communication = 10,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PTExternalIntegration = 11,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FenlalioMigration = 12,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReferenceData = 13,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ConnectGateway = 14,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EvaluationManagement = 15,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ManagementConsole = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GlobalSearch = 17,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CommonConfiguration = 18,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CommonLibrary = 19,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Community = 20,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Translator = 21,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ContractsManagement = 22,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExternalIntegration = 23,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BI = 24,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Public = 25,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FenlalioERPIntegration = 26,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MDAUnitTests = 27,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CommonBusiness = 28,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FenlalioTSA = 29,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FenlalioAdvertising = 30,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Directory = 31,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Portable = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BatchInput = 33,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MarketplaceAlveLix = 34,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Archive = 35,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FenlalioCA = 36,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Marketplace = 37,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Guaranting = 38,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AnyTester = 39,
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RequestMessageInfo", Namespace="http://www.vendor.example/externalintegration/Alvelixds")]
    [System.SerializableAttribute()]
    public partial class RequestMessageInfo : object {
        
        private string CompanyCodeField;
        
        private string UserCodeField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CompanyCode {
            get {
                return this.CompanyCodeField;
            }
            set {
                this.CompanyCodeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UserCode {
            get {
                return this.UserCodeField;
            }
            set {
                this.UserCodeField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.CollectionDataContractAttribute(Name="IntegrationTestResultDataContractCollection", Namespace="http://www.vendor.example/externalintegration/Alvelixds", ItemName="IntegrationTestResult")]
    [System.SerializableAttribute()]
    public class IntegrationTestResultDataContractCollection : System.Collections.Generic.List<string> {
    }
}
