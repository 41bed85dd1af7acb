namespace alveLix.Services.EauctionPublicServiceReference {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://integration.example/externalintegration/Alvelixds", ConfigurationName="EauctionPublicServiceReference.IAlvelixdsPublicService")]
    public interface IAlvelixdsPublicService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/Ping", ReplyAction="http://tempuri.org/IService/PingResponse")]
        PingResponse Ping(PingRequestMessage request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/Ping", ReplyAction="http://tempuri.org/IService/PingResponse")]
        System.Threading.Tasks.Task<PingResponse> PingAsync(PingRequestMessage request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/PingWithError", ReplyAction="http://tempuri.org/IService/PingWithErrorResponse")]
        PingWithErrorResponse PingWithError(PingWithErrorRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/PingWithError", ReplyAction="http://tempuri.org/IService/PingWithErrorResponse")]
        System.Threading.Tasks.Task<PingWithErrorResponse> PingWithErrorAsync(PingWithErrorRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/IntegrationTest", ReplyAction="http://tempuri.org/IService/IntegrationTestResponse")]
        IntegrationTestResponse IntegrationTest(IntegrationTestRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/IntegrationTest", ReplyAction="http://tempuri.org/IService/IntegrationTestResponse")]
        System.Threading.Tasks.Task<IntegrationTestResponse> IntegrationTestAsync(IntegrationTestRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/AuctionRestart", ReplyAction="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/AuctionRestartResponse")]
        AuctionRestartResponseMessage AuctionRestart(AuctionRestartRequestMessage request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/AuctionRestart", ReplyAction="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/AuctionRestartResponse")]
        System.Threading.Tasks.Task<AuctionRestartResponseMessage> AuctionRestartAsync(AuctionRestartRequestMessage request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/CancelAuctionUpdate", ReplyAction="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/CancelAuctionUpdateResponse")]
        CancelAuctionUpdateResponseMessage CancelAuctionUpdate(CancelAuctionUpdateRequestMessage request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/CancelAuctionUpdate", ReplyAction="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/CancelAuctionUpdateResponse")]
        System.Threading.Tasks.Task<CancelAuctionUpdateResponseMessage> CancelAuctionUpdateAsync(CancelAuctionUpdateRequestMessage request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/PauseAuctionUpdate", ReplyAction="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/PauseAuctionUpdateResponse")]
        PauseAuctionUpdateResponseMessage PauseAuctionUpdate(PauseAuctionUpdateRequestMessage request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/PauseAuctionUpdate", ReplyAction="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/PauseAuctionUpdateResponse")]
        System.Threading.Tasks.Task<PauseAuctionUpdateResponseMessage> PauseAuctionUpdateAsync(PauseAuctionUpdateRequestMessage request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/AuctionState", ReplyAction="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/AuctionStateResponse")]
        AuctionStateResponseMessage AuctionState(AuctionStateRequestMessage request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/AuctionState", ReplyAction="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/AuctionStateResponse")]
        System.Threading.Tasks.Task<AuctionStateResponseMessage> AuctionStateAsync(AuctionStateRequestMessage request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/FinishNotification", ReplyAction="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/FinishNotificationResponse")]
        FinishNotificationResponseMessage FinishNotification(FinishNotificationRequestMessage request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/FinishNotification", ReplyAction="http://integration.example/externalintegration/Alvelixds/IAlvelixdsPublicService/FinishNotificationResponse")]
        System.Threading.Tasks.Task<FinishNotificationResponseMessage> FinishNotificationAsync(FinishNotificationRequestMessage request);
    }
}
