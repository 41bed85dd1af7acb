namespace alveLix.Services.EauctionPublicServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "AuctionRestartRequestMessage", WrapperNamespace = "http://www.vendor.example/externalintegration/Alvelixds", IsWrapped = true)]
    public partial class AuctionRestartRequestMessage {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 0)]
        public System.Guid AuctionExternalId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 1)]
        public System.DateTime EndDate;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 2)]
        public RequestMessageInfo Info;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 3)]
        public System.DateTime StartDate;

        public AuctionRestartRequestMessage() {
        }

        public AuctionRestartRequestMessage(System.Guid AuctionExternalId, System.DateTime EndDate, RequestMessageInfo Info, System.DateTime StartDate) {
            this.AuctionExternalId = AuctionExternalId;
            this.EndDate = EndDate;
            this.Info = Info;
            this.StartDate = StartDate;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "AuctionRestartResponseMessage", WrapperNamespace = "http://www.vendor.example/externalintegration/Alvelixds", IsWrapped = true)]
    public partial class AuctionRestartResponseMessage {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 0)]
        public int AuctionRestartResult;

        public AuctionRestartResponseMessage() {
        }

        public AuctionRestartResponseMessage(int AuctionRestartResult) {
            this.AuctionRestartResult = AuctionRestartResult;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "AuctionStateRequestMessage", WrapperNamespace = "http://www.vendor.example/externalintegration/Alvelixds", IsWrapped = true)]
    public partial class AuctionStateRequestMessage {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 0)]
        public System.Guid AuctionExternalId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 1)]
        public RequestMessageInfo Info;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 2)]
        public System.Nullable<System.DateTime> NewEndDate;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 3)]
        public int State;

        public AuctionStateRequestMessage() {
        }

        public AuctionStateRequestMessage(System.Guid AuctionExternalId, RequestMessageInfo Info, System.Nullable<System.DateTime> NewEndDate, int State) {
            this.AuctionExternalId = AuctionExternalId;
            this.Info = Info;
            this.NewEndDate = NewEndDate;
            this.State = State;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "AuctionStateResponseMessage", WrapperNamespace = "http://www.vendor.example/externalintegration/Alvelixds", IsWrapped = true)]
    public partial class AuctionStateResponseMessage {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 0)]
        public int AuctionStateResult;

        public AuctionStateResponseMessage() {
        }

        public AuctionStateResponseMessage(int AuctionStateResult) {
            this.AuctionStateResult = AuctionStateResult;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "CancelAuctionUpdateRequestMessage", WrapperNamespace = "http://www.vendor.example/externalintegration/Alvelixds", IsWrapped = true)]
    public partial class CancelAuctionUpdateRequestMessage {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 0)]
        public System.Guid AuctionExternalId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 1)]
        public RequestMessageInfo Info;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 2)]
        public string Reason;

        public CancelAuctionUpdateRequestMessage() {
        }

        public CancelAuctionUpdateRequestMessage(System.Guid AuctionExternalId, RequestMessageInfo Info, string Reason) {
            this.AuctionExternalId = AuctionExternalId;
            this.Info = Info;
            this.Reason = Reason;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "CancelAuctionUpdateResponseMessage", WrapperNamespace = "http://www.vendor.example/externalintegration/Alvelixds", IsWrapped = true)]
    public partial class CancelAuctionUpdateResponseMessage {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 0)]
        public int CancelUpdateResult;

        public CancelAuctionUpdateResponseMessage() {
        }

        public CancelAuctionUpdateResponseMessage(int CancelUpdateResult) {
            this.CancelUpdateResult = CancelUpdateResult;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "PauseAuctionUpdateRequestMessage", WrapperNamespace = "http://www.vendor.example/externalintegration/Alvelixds", IsWrapped = true)]
    public partial class PauseAuctionUpdateRequestMessage {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 0)]
        public System.Guid AuctionExternalId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 1)]
        public System.Nullable<System.DateTime> EndDate;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 2)]
        public RequestMessageInfo Info;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 3)]
        public string Reason;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 4)]
        public System.Nullable<System.DateTime> StartDate;

        public PauseAuctionUpdateRequestMessage() {
        }

        public PauseAuctionUpdateRequestMessage(System.Guid AuctionExternalId, System.Nullable<System.DateTime> EndDate, RequestMessageInfo Info, string Reason, System.Nullable<System.DateTime> StartDate) {
            this.AuctionExternalId = AuctionExternalId;
            this.EndDate = EndDate;
            this.Info = Info;
            this.Reason = Reason;
            this.StartDate = StartDate;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "PauseAuctionUpdateResponseMessage", WrapperNamespace = "http://www.vendor.example/externalintegration/Alvelixds", IsWrapped = true)]
    public partial class PauseAuctionUpdateResponseMessage {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 0)]
        public int PauseUpdateResult;

        public PauseAuctionUpdateResponseMessage() {
        }

        public PauseAuctionUpdateResponseMessage(int PauseUpdateResult) {
            this.PauseUpdateResult = PauseUpdateResult;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "FinishNotificationRequestMessage", WrapperNamespace = "http://www.vendor.example/externalintegration/Alvelixds", IsWrapped = true)]
    public partial class FinishNotificationRequestMessage {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 0)]
        public System.Guid AuctionExternalId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 1)]
        public int Command;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 2)]
        public RequestMessageInfo Info;

        public FinishNotificationRequestMessage() {
        }

        public FinishNotificationRequestMessage(System.Guid AuctionExternalId, int Command, RequestMessageInfo Info) {
            this.AuctionExternalId = AuctionExternalId;
            this.Command = Command;
            this.Info = Info;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "FinishNotificationResponseMessage", WrapperNamespace = "http://www.vendor.example/externalintegration/Alvelixds", IsWrapped = true)]
    public partial class FinishNotificationResponseMessage {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.vendor.example/externalintegration/Alvelixds", Order = 0)]
        public int FinishNotificationResult;

        public FinishNotificationResponseMessage() {
        }

        public FinishNotificationResponseMessage(int FinishNotificationResult) {
            this.FinishNotificationResult = FinishNotificationResult;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "PingRequestMessage", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public partial class PingRequestMessage {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public System.Nullable<int> BESleep;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public System.Nullable<int> DBSleep;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 2)]
        public System.Nullable<bool> GoToDB;

        public PingRequestMessage() {
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "PingResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public partial class PingResponse {
        public PingResponse() {
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "PingWithError", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public partial class PingWithErrorRequest {
        public PingWithErrorRequest() {
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "PingWithErrorResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public partial class PingWithErrorResponse {
        public PingWithErrorResponse() {
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "IntegrationTest", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public partial class IntegrationTestRequest {
        public IntegrationTestRequest() {
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "IntegrationTestResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public partial class IntegrationTestResponse {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public IntegrationTestResultDataContractCollection IntegrationTestResult;

        public IntegrationTestResponse() {
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class AlvelixdsPublicServiceClient : System.ServiceModel.ClientBase<IAlvelixdsPublicService>, IAlvelixdsPublicService {

        public AlvelixdsPublicServiceClient() {
        }

        public AlvelixdsPublicServiceClient(string endpointConfigurationName) :
                base(endpointConfigurationName) {
        }

        public AlvelixdsPublicServiceClient(string endpointConfigurationName, string remoteAddress) :
                base(endpointConfigurationName, remoteAddress) {
        }

        public AlvelixdsPublicServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
                base(endpointConfigurationName, remoteAddress) {
        }

        public AlvelixdsPublicServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress) {
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PingResponse IAlvelixdsPublicService.Ping(PingRequestMessage request) {
            return base.Channel.Ping(request);
        }

        public void Ping(System.Nullable<int> BESleep, System.Nullable<int> DBSleep, System.Nullable<bool> GoToDB) {
            PingRequestMessage inValue = new PingRequestMessage();
            inValue.BESleep = BESleep;
            inValue.DBSleep = DBSleep;
            inValue.GoToDB = GoToDB;
            PingResponse retVal = ((IAlvelixdsPublicService)(this)).Ping(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PingResponse> IAlvelixdsPublicService.PingAsync(PingRequestMessage request) {
            return base.Channel.PingAsync(request);
        }

        public System.Threading.Tasks.Task<PingResponse> PingAsync(System.Nullable<int> BESleep, System.Nullable<int> DBSleep, System.Nullable<bool> GoToDB) {
            PingRequestMessage inValue = new PingRequestMessage();
            inValue.BESleep = BESleep;
            inValue.DBSleep = DBSleep;
            inValue.GoToDB = GoToDB;
            return ((IAlvelixdsPublicService)(this)).PingAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PingWithErrorResponse IAlvelixdsPublicService.PingWithError(PingWithErrorRequest request) {
            return base.Channel.PingWithError(request);
        }

        public void PingWithError() {
            PingWithErrorRequest inValue = new PingWithErrorRequest();
            PingWithErrorResponse retVal = ((IAlvelixdsPublicService)(this)).PingWithError(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PingWithErrorResponse> IAlvelixdsPublicService.PingWithErrorAsync(PingWithErrorRequest request) {
            return base.Channel.PingWithErrorAsync(request);
        }

        public System.Threading.Tasks.Task<PingWithErrorResponse> PingWithErrorAsync() {
            PingWithErrorRequest inValue = new PingWithErrorRequest();
            return ((IAlvelixdsPublicService)(this)).PingWithErrorAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        IntegrationTestResponse IAlvelixdsPublicService.IntegrationTest(IntegrationTestRequest request) {
            return base.Channel.IntegrationTest(request);
        }

        public IntegrationTestResultDataContractCollection IntegrationTest() {
            IntegrationTestRequest inValue = new IntegrationTestRequest();
            IntegrationTestResponse retVal = ((IAlvelixdsPublicService)(this)).IntegrationTest(inValue);
            return retVal.IntegrationTestResult;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<IntegrationTestResponse> IAlvelixdsPublicService.IntegrationTestAsync(IntegrationTestRequest request) {
            return base.Channel.IntegrationTestAsync(request);
        }

        public System.Threading.Tasks.Task<IntegrationTestResponse> IntegrationTestAsync() {
            IntegrationTestRequest inValue = new IntegrationTestRequest();
            return ((IAlvelixdsPublicService)(this)).IntegrationTestAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AuctionRestartResponseMessage IAlvelixdsPublicService.AuctionRestart(AuctionRestartRequestMessage request) {
            return base.Channel.AuctionRestart(request);
        }

        public int AuctionRestart(System.Guid AuctionExternalId, System.DateTime EndDate, RequestMessageInfo Info, System.DateTime StartDate) {
            AuctionRestartRequestMessage inValue = new AuctionRestartRequestMessage();
            inValue.AuctionExternalId = AuctionExternalId;
            inValue.EndDate = EndDate;
            inValue.Info = Info;
            inValue.StartDate = StartDate;
            AuctionRestartResponseMessage retVal = ((IAlvelixdsPublicService)(this)).AuctionRestart(inValue);
            return retVal.AuctionRestartResult;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AuctionRestartResponseMessage> IAlvelixdsPublicService.AuctionRestartAsync(AuctionRestartRequestMessage request) {
            return base.Channel.AuctionRestartAsync(request);
        }

        public System.Threading.Tasks.Task<AuctionRestartResponseMessage> AuctionRestartAsync(System.Guid AuctionExternalId, System.DateTime EndDate, RequestMessageInfo Info, System.DateTime StartDate) {
            AuctionRestartRequestMessage inValue = new AuctionRestartRequestMessage();
            inValue.AuctionExternalId = AuctionExternalId;
            inValue.EndDate = EndDate;
            inValue.Info = Info;
            inValue.StartDate = StartDate;
            return ((IAlvelixdsPublicService)(this)).AuctionRestartAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CancelAuctionUpdateResponseMessage IAlvelixdsPublicService.CancelAuctionUpdate(CancelAuctionUpdateRequestMessage request) {
            return base.Channel.CancelAuctionUpdate(request);
        }

        public int CancelAuctionUpdate(System.Guid AuctionExternalId, RequestMessageInfo Info, string Reason) {
            CancelAuctionUpdateRequestMessage inValue = new CancelAuctionUpdateRequestMessage();
            inValue.AuctionExternalId = AuctionExternalId;
            inValue.Info = Info;
            inValue.Reason = Reason;
            CancelAuctionUpdateResponseMessage retVal = ((IAlvelixdsPublicService)(this)).CancelAuctionUpdate(inValue);
            return retVal.CancelUpdateResult;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<CancelAuctionUpdateResponseMessage> IAlvelixdsPublicService.CancelAuctionUpdateAsync(CancelAuctionUpdateRequestMessage request) {
            return base.Channel.CancelAuctionUpdateAsync(request);
        }

        public System.Threading.Tasks.Task<CancelAuctionUpdateResponseMessage> CancelAuctionUpdateAsync(System.Guid AuctionExternalId, RequestMessageInfo Info, string Reason) {
            CancelAuctionUpdateRequestMessage inValue = new CancelAuctionUpdateRequestMessage();
            inValue.AuctionExternalId = AuctionExternalId;
            inValue.Info = Info;
            inValue.Reason = Reason;
            return ((IAlvelixdsPublicService)(this)).CancelAuctionUpdateAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PauseAuctionUpdateResponseMessage IAlvelixdsPublicService.PauseAuctionUpdate(PauseAuctionUpdateRequestMessage request) {
            return base.Channel.PauseAuctionUpdate(request);
        }

        public int PauseAuctionUpdate(System.Guid AuctionExternalId, System.Nullable<System.DateTime> EndDate, RequestMessageInfo Info, string Reason, System.Nullable<System.DateTime> StartDate) {
            PauseAuctionUpdateRequestMessage inValue = new PauseAuctionUpdateRequestMessage();
            inValue.AuctionExternalId = AuctionExternalId;
            inValue.EndDate = EndDate;
            inValue.Info = Info;
            inValue.Reason = Reason;
            inValue.StartDate = StartDate;
            PauseAuctionUpdateResponseMessage retVal = ((IAlvelixdsPublicService)(this)).PauseAuctionUpdate(inValue);
            return retVal.PauseUpdateResult;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PauseAuctionUpdateResponseMessage> IAlvelixdsPublicService.PauseAuctionUpdateAsync(PauseAuctionUpdateRequestMessage request) {
            return base.Channel.PauseAuctionUpdateAsync(request);
        }

        public System.Threading.Tasks.Task<PauseAuctionUpdateResponseMessage> PauseAuctionUpdateAsync(System.Guid AuctionExternalId, System.Nullable<System.DateTime> EndDate, RequestMessageInfo Info, string Reason, System.Nullable<System.DateTime> StartDate) {
            PauseAuctionUpdateRequestMessage inValue = new PauseAuctionUpdateRequestMessage();
            inValue.AuctionExternalId = AuctionExternalId;
            inValue.EndDate = EndDate;
            inValue.Info = Info;
            inValue.Reason = Reason;
            inValue.StartDate = StartDate;
            return ((IAlvelixdsPublicService)(this)).PauseAuctionUpdateAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AuctionStateResponseMessage IAlvelixdsPublicService.AuctionState(AuctionStateRequestMessage request) {
            return base.Channel.AuctionState(request);
        }

        public int AuctionState(System.Guid AuctionExternalId, RequestMessageInfo Info, System.Nullable<System.DateTime> NewEndDate, int State) {
            AuctionStateRequestMessage inValue = new AuctionStateRequestMessage();
            inValue.AuctionExternalId = AuctionExternalId;
            inValue.Info = Info;
            inValue.NewEndDate = NewEndDate;
            inValue.State = State;
            AuctionStateResponseMessage retVal = ((IAlvelixdsPublicService)(this)).AuctionState(inValue);
            return retVal.AuctionStateResult;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AuctionStateResponseMessage> IAlvelixdsPublicService.AuctionStateAsync(AuctionStateRequestMessage request) {
            return base.Channel.AuctionStateAsync(request);
        }

        public System.Threading.Tasks.Task<AuctionStateResponseMessage> AuctionStateAsync(System.Guid AuctionExternalId, RequestMessageInfo Info, System.Nullable<System.DateTime> NewEndDate, int State) {
            AuctionStateRequestMessage inValue = new AuctionStateRequestMessage();
            inValue.AuctionExternalId = AuctionExternalId;
            inValue.Info = Info;
            inValue.NewEndDate = NewEndDate;
            inValue.State = State;
            return ((IAlvelixdsPublicService)(this)).AuctionStateAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        FinishNotificationResponseMessage IAlvelixdsPublicService.FinishNotification(FinishNotificationRequestMessage request) {
            return base.Channel.FinishNotification(request);
        }

        public int FinishNotification(System.Guid AuctionExternalId, int Command, RequestMessageInfo Info) {
            FinishNotificationRequestMessage inValue = new FinishNotificationRequestMessage();
            inValue.AuctionExternalId = AuctionExternalId;
            inValue.Command = Command;
            inValue.Info = Info;
            FinishNotificationResponseMessage retVal = ((IAlvelixdsPublicService)(this)).FinishNotification(inValue);
            return retVal.FinishNotificationResult;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<FinishNotificationResponseMessage> IAlvelixdsPublicService.FinishNotificationAsync(FinishNotificationRequestMessage request) {
            return base.Channel.FinishNotificationAsync(request);
        }

        public System.Threading.Tasks.Task<FinishNotificationResponseMessage> FinishNotificationAsync(System.Guid AuctionExternalId, int Command, RequestMessageInfo Info) {
            FinishNotificationRequestMessage inValue = new FinishNotificationRequestMessage();
            inValue.AuctionExternalId = AuctionExternalId;
            inValue.Command = Command;
            inValue.Info = Info;
            return ((IAlvelixdsPublicService)(this)).FinishNotificationAsync(inValue);
        }
    }
}
