/*
 * Pushes auction state changes, cancellations, finish notifications and pauses to a remote
 * integration service through a generated client, using credentials read once from app settings.
 * Each method builds a new client for each attempt, sends one call with a RequestMessageInfo that
 * carries the company and user codes, and retries up to five times with a two-second wait between
 * attempts. Each failure is wrapped with the call's arguments, and all five are thrown together as
 * an AggregateException when the last attempt fails. The methods share no state besides the two
 * static credentials.
 */
using alveLix.Services.EauctionPublicServiceReference;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;

namespace alveLix.Services.Wcf
{
    public static class CommunicateWithNext
    {
        /// <summary>
        /// Both values are read once, when the type is first used, from the
        /// "EAuctionIntegrationUser" and "EAuctionIntegrationPassword" app settings.
        /// </summary>
        private static string UserName = ConfigurationManager.AppSettings["EAuctionIntegrationUser"];
        private static string Password = ConfigurationManager.AppSettings["EAuctionIntegrationPassword"];

        /// <summary>
        /// Maps the state name to the remote state number and sends it with an optional new end
        /// date in UTC. A positive result from the remote call counts as a failure and is retried.
        /// </summary>
        public static void NotifyNext_State(Guid auctionId, string state, string companyCode, string userCode, DateTime? newEndDate)
        {
            List<Exception> listaException = new List<Exception>();
            int numeroTentativas = 0;
            // The counter runs from 0 to 4. A failure at 0 to 3 sleeps two seconds and loops
            // again, and a failure at 4 throws. A call that fails every time therefore makes five
            // attempts and waits about eight seconds in total.
            while (numeroTentativas < 5)
            {
                try
                {
                    // A fresh client per attempt means a faulted channel from one try is not
                    // reused, and the using block disposes it each time.
                    using (AlvelixdsPublicServiceClient service = new AlvelixdsPublicServiceClient())
                    {
                        service.ClientCredentials.UserName.UserName = UserName;
                        service.ClientCredentials.UserName.Password = Password;
                        // Turning off interactive credential prompts keeps the call from waiting
                        // on a UI.
                        service.ClientCredentials.SupportInteractive = false;

                        // The checks ignore case and are not exclusive, but no name matches two of
                        // them. "Started" maps to Starting, "Paused" to Waiting, "Running" or
                        // "Opened" to Running, "Finished" or "Terminated" to Finished and
                        // "Canceled" to Cancelled. Any other name leaves -1. A null state throws
                        // inside the try and so goes through the same five retries.
                        int auctionState = -1;
                        if (state.Equals("ReadyToStart", StringComparison.InvariantCultureIgnoreCase)) auctionState = (int)Fenlalio.BLine.BusinessLogic.AuctionIntegrationService.AuctionIntegrationService.AlveLixDSState.ReadyToStart;
                        if (state.Equals("Started", StringComparison.InvariantCultureIgnoreCase)) auctionState = (int)Fenlalio.BLine.BusinessLogic.AuctionIntegrationService.AuctionIntegrationService.AlveLixDSState.Starting;
                        if (state.Equals("Paused", StringComparison.InvariantCultureIgnoreCase)) auctionState = (int)Fenlalio.BLine.BusinessLogic.AuctionIntegrationService.AuctionIntegrationService.AlveLixDSState.Waiting;
                        if (state.Equals("Running", StringComparison.InvariantCultureIgnoreCase) || state.Equals("Opened", StringComparison.InvariantCultureIgnoreCase)) auctionState = (int)Fenlalio.BLine.BusinessLogic.AuctionIntegrationService.AuctionIntegrationService.AlveLixDSState.Running;
                        if (state.Equals("Finished", StringComparison.InvariantCultureIgnoreCase) || state.Equals("Terminated", StringComparison.InvariantCultureIgnoreCase)) auctionState = (int)Fenlalio.BLine.BusinessLogic.AuctionIntegrationService.AuctionIntegrationService.AlveLixDSState.Finished;
                        if (state.Equals("Canceled", StringComparison.InvariantCultureIgnoreCase)) auctionState = (int)Fenlalio.BLine.BusinessLogic.AuctionIntegrationService.AuctionIntegrationService.AlveLixDSState.Cancelled;

                        var resultAuctionState =
                            service.AuctionState(auctionId, new RequestMessageInfo { UserCode = userCode, CompanyCode = companyCode },
                                                    newEndDate == null ? newEndDate : newEndDate.Value.ToUniversalTime(),
                                                    auctionState);

                        // Throwing here sends a positive result code into the catch below, so it
                        // gets the same retry and aggregation as a transport error.
                        if (resultAuctionState > 0)
                        {
                            throw new Exception(String.Format("{0} Auction Update in NEXT with Error", auctionId));

                        }
                    }
                }
                catch (Exception ex)
                {
                    // The wrapped exception keeps the original as its inner exception and adds the
                    // auction, state, company and user to the message.
                    string mensage = String.Format("{0}\nAuctionID:{1}\nState:{2}, CompanyCode:{3}, UserCode:{4}", ex.Message, auctionId, state, companyCode, userCode);

                    listaException.Add(new Exception(mensage, ex));
                    // Only the fifth failure ends the loop with an exception. The
                    // AggregateException then holds one wrapped exception per attempt.
                    if (numeroTentativas == 4)
                    {
                        throw new AggregateException(listaException);
                    }
                    Thread.Sleep(2000);
                    numeroTentativas++;
                    continue;
                }
                // Reached only when the call returns without throwing, which ends the retry loop.
                break;
            }
        }


        /// <summary>
        /// Sends a cancellation with its comments. The state argument is not sent; it appears only
        /// in the error message built on failure.
        /// </summary>
        public static void NotifyNext_CancelState(Guid auctionId, string state, string companyCode, string userCode, string comments)
        {
            List<Exception> listaException = new List<Exception>();
            int numeroTentativas = 0;
            while (numeroTentativas < 5)
            {
                try
                {
                    using (AlvelixdsPublicServiceClient service = new AlvelixdsPublicServiceClient())
                    {
                        service.ClientCredentials.UserName.UserName = UserName;
                        service.ClientCredentials.UserName.Password = Password;
                        service.ClientCredentials.SupportInteractive = false;


                        // Unlike NotifyNext_State, the result of this call is not checked, so only
                        // an exception triggers a retry.
                        service.CancelAuctionUpdate(auctionId, new RequestMessageInfo { UserCode = userCode, CompanyCode = companyCode }, comments);

                    }
                }
                catch (Exception ex)
                {
                    string mensage = String.Format("{0}\nAuctionID:{1}\nState:{2}, CompanyCode:{3}, UserCode:{4}", ex.Message, auctionId, state, companyCode, userCode);

                    listaException.Add(new Exception(mensage, ex));
                    if (numeroTentativas == 4)
                    {
                        throw new AggregateException(listaException);
                    }
                    Thread.Sleep(2000);
                    numeroTentativas++;
                    continue;
                }
                break;
            }



        }

        /// <summary>
        /// Forwards the integer notification type unchanged, with the same five-attempt retry and
        /// AggregateException as the other methods.
        /// </summary>
        public static void NotifyNext_FinishNotification(Guid auctionId, int notificationType, string companyCode, string userCode)
        {
            List<Exception> listaException = new List<Exception>();
            int numeroTentativas = 0;
            while (numeroTentativas < 5)
            {
                try
                {
                    using (AlvelixdsPublicServiceClient service = new AlvelixdsPublicServiceClient())
                    {
                        service.ClientCredentials.UserName.UserName = UserName;
                        service.ClientCredentials.UserName.Password = Password;
                        service.ClientCredentials.SupportInteractive = false;


                        // No result is inspected here either, so only thrown exceptions are
                        // retried.
                        service.FinishNotification(auctionId, notificationType, new RequestMessageInfo { UserCode = userCode, CompanyCode = companyCode });

                    }
                }
                catch (Exception ex)
                {
                    string mensage = String.Format("{0}\nAuctionID:{1}\nNotificationType:{2}, CompanyCode:{3}, UserCode:{4}", ex.Message, auctionId, notificationType, companyCode,
                                                    userCode);

                    listaException.Add(new Exception(mensage, ex));
                    if (numeroTentativas == 4)
                    {
                        throw new AggregateException(listaException);
                    }
                    Thread.Sleep(2000);
                    numeroTentativas++;
                    continue;
                }
                break;
            }


        }

        /// <summary>
        /// Sends a pause with its comment and optional start and end times, which are passed as
        /// given without UTC conversion.
        /// </summary>
        public static void NotifyNext_Pause(Guid auctionId, DateTime? startDateTime, DateTime? endDateTime, string comment, string companyCode,
                                            string userCode)
        {
            List<Exception> listaException = new List<Exception>();
            int numeroTentativas = 0;
            while (numeroTentativas < 5)
            {
                try
                {
                    using (AlvelixdsPublicServiceClient service = new AlvelixdsPublicServiceClient())
                    {
                        service.ClientCredentials.UserName.UserName = UserName;
                        service.ClientCredentials.UserName.Password = Password;
                        service.ClientCredentials.SupportInteractive = false;


                        // The remote signature puts the end time before the request info and the
                        // start time last, so the argument order differs from this method's
                        // parameters.
                        service.PauseAuctionUpdate(auctionId, endDateTime, new RequestMessageInfo { UserCode = userCode, CompanyCode = companyCode },
                                      comment, startDateTime);

                    }
                }
                catch (Exception ex)
                {
                    // The error message lists both times and the comment so that each of the five
                    // wrapped failures records the full pause request.
                    string mensage = String.Format("{0}\nAuctionID:{1}\nstartDateTime:{2}, endDateTime:{3}, comment:{4}, CompanyCode:{5}, UserCode:{6}", ex.Message,
                                                                    auctionId, startDateTime, endDateTime, comment, companyCode, userCode);

                    listaException.Add(new Exception(mensage, ex));
                    if (numeroTentativas == 4)
                    {
                        throw new AggregateException(listaException);
                    }
                    Thread.Sleep(2000);
                    numeroTentativas++;
                    continue;
                }
                break;
            }
        }
    }
}
