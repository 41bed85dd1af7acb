// Stand-in for Next's EauctionPublicService (not served here): answers the calls alveLix makes with an OK status and prints each one.
using System;
using System.Configuration;
using System.ServiceModel;
using System.Threading;
using alveLix.Services.EauctionPublicServiceReference;
using Fenlalio.BLine.BusinessLogic.AuctionIntegrationService;

namespace NextService
{
    /// <summary>
    /// The operations of IAlvelixdsPublicService that alveLix calls, on the wire names of Reference.cs.
    /// </summary>
    [ServiceContract(Name = "IAlvelixdsPublicService", Namespace = "http://integration.example/externalintegration/Alvelixds")]
    public interface INextService
    {
        /// <summary>
        /// Auction state change.
        /// </summary>
        [OperationContract]
        AuctionStateResponseMessage AuctionState(AuctionStateRequestMessage request);

        /// <summary>
        /// Auction cancelled.
        /// </summary>
        [OperationContract]
        CancelAuctionUpdateResponseMessage CancelAuctionUpdate(CancelAuctionUpdateRequestMessage request);

        /// <summary>
        /// Auction paused or resumed.
        /// </summary>
        [OperationContract]
        PauseAuctionUpdateResponseMessage PauseAuctionUpdate(PauseAuctionUpdateRequestMessage request);

        /// <summary>
        /// Auction finished (report or data).
        /// </summary>
        [OperationContract]
        FinishNotificationResponseMessage FinishNotification(FinishNotificationRequestMessage request);

        /// <summary>
        /// Auction restarted.
        /// </summary>
        [OperationContract]
        AuctionRestartResponseMessage AuctionRestart(AuctionRestartRequestMessage request);

        /// <summary>
        /// Liveness check.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IService/Ping", ReplyAction = "http://tempuri.org/IService/PingResponse")]
        PingResponse Ping(PingRequestMessage request);
    }

    /// <summary>
    /// Answers each call with the OK status 0 and prints what it was told.
    /// </summary>
    public class NextService : INextService
    {
        /// <inheritdoc />
        public AuctionStateResponseMessage AuctionState(AuctionStateRequestMessage request)
        {
            Print(request.AuctionExternalId, request.Info, "AuctionState " + (AuctionIntegrationService.AlveLixDSState)request.State + ", NewEndDate " + request.NewEndDate);
            return new AuctionStateResponseMessage(0);
        }

        /// <inheritdoc />
        public CancelAuctionUpdateResponseMessage CancelAuctionUpdate(CancelAuctionUpdateRequestMessage request)
        {
            Print(request.AuctionExternalId, request.Info, "CancelAuctionUpdate, Reason " + request.Reason);
            return new CancelAuctionUpdateResponseMessage(0);
        }

        /// <inheritdoc />
        public PauseAuctionUpdateResponseMessage PauseAuctionUpdate(PauseAuctionUpdateRequestMessage request)
        {
            Print(request.AuctionExternalId, request.Info, "PauseAuctionUpdate " + request.StartDate + " - " + request.EndDate + ", Reason " + request.Reason);
            return new PauseAuctionUpdateResponseMessage(0);
        }

        /// <inheritdoc />
        public FinishNotificationResponseMessage FinishNotification(FinishNotificationRequestMessage request)
        {
            Print(request.AuctionExternalId, request.Info, "FinishNotification, Command " + request.Command);
            return new FinishNotificationResponseMessage(0);
        }

        /// <inheritdoc />
        public AuctionRestartResponseMessage AuctionRestart(AuctionRestartRequestMessage request)
        {
            Print(request.AuctionExternalId, request.Info, "AuctionRestart " + request.StartDate + " - " + request.EndDate);
            return new AuctionRestartResponseMessage(0);
        }

        /// <inheritdoc />
        public PingResponse Ping(PingRequestMessage request)
        {
            Console.WriteLine("Ping");
            Console.Out.Flush();
            return new PingResponse();
        }

        private static void Print(Guid auctionId, RequestMessageInfo info, string told)
        {
            Console.WriteLine("Auction {0}: {1} (company {2}, user {3})", auctionId, told, info?.CompanyCode, info?.UserCode);
            Console.Out.Flush();
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Serves http://127.0.0.1:{port}/EauctionPublicService; the port is the first argument or the Port setting.
        /// </summary>
        private static void Main(string[] args)
        {
            var url = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["Port"]) + "/EauctionPublicService";
            var host = new ServiceHost(typeof(NextService));
            host.AddServiceEndpoint(typeof(INextService), new BasicHttpBinding(), url);
            host.Open();
            Console.WriteLine("Next stand-in listening on " + url);
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
