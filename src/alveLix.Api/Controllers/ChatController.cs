/*
 * Exposes the chat endpoints under v1/Chat, each requiring an authorized caller, as thin wrappers
 * over the chat service. Every read passes the caller's company code, taken from the request by
 * CommonHelper rather than from the query string, alongside the auction or key and paging values
 * given by the client. Posting a message saves it first and then writes an audit event. Exporting
 * asks the chat service to write a PDF to a fixed server folder and then streams that file back as
 * a download.
 */
using alveLix.Api.Helpers;
using alveLix.Core.Domain.Audit;
using alveLix.Core.Domain.Chat;
using alveLix.Services.Audit;
using alveLix.Services.Auctions;
using alveLix.Services.Chat;
using alveLix.Services.Models;
using alveLix.Services.Users;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace alveLix.Api.Controllers
{
    [RoutePrefix("v1/Chat")]
    [GlobalExceptionFilter]
    public class ChatController : ApiController
    {
        private readonly IAuctionService _auctionService;
        private readonly IAuditService _auditService;
        private readonly IChatService _chatService;
        private readonly IUserService _userService;

        public ChatController(IAuctionService auctionService, IAuditService auditService, IChatService chatService, IUserService userService)
        {
            _auctionService = auctionService;
            _auditService = auditService;
            _chatService = chatService;
            _userService = userService;
        }

        [HttpPost]
        [Authorize]
        [Route("CreateChatMessage")]
        public HttpResponseMessage CreateChatMessage([FromBody] ChatModel data)
        {
            // Saving happens before the audit call, so if Guid.Parse throws on an AuctionId that
            // is not a GUID, the message is already stored and the exception leaves the action
            // without an audit entry or a 201 response.
            _chatService.SaveMessage(data);
            // The audit entry records the caller's company, user code and IP with an empty detail
            // string, and the response echoes the posted model with status 201.
            _auditService.CreateEventLog(Core.Domain.Audit.EventHistoryTypeEnum.Chat, EventHistorySubTypeEnum.CreateChatMessage,
                            Guid.Parse(data.AuctionId), CommonHelper.GetCurrentCompanyCode(Request), CommonHelper.GetCurrentUserCode(Request), CommonHelper.GetIPAddress(), string.Empty); return Request.CreateResponse(HttpStatusCode.Created, data);
        }

        [HttpGet]
        [Authorize]
        [Route("GetCompanyMessages")]
        public HttpResponseMessage GetCompanyMessages(string auctionId, int pageIndex, int pageSize)
        {
            // The company code comes from the request, so a client cannot choose another company
            // through the query string.
            var messages = _chatService.GetCompanyMessages(auctionId, CommonHelper.GetCurrentCompanyCode(Request), pageIndex, pageSize);
            return Request.CreateResponse(HttpStatusCode.OK, messages);
        }

        [HttpGet]
        [Authorize]
        [Route("GetCompanyMessagesGroupByKey")]
        public HttpResponseMessage GetCompanyMessagesGroupByKey(string key, int pageIndex, int pageSize)
        {
            var messages = _chatService.GetCompanyMessagesGroupByKey(key, CommonHelper.GetCurrentCompanyCode(Request), pageIndex, pageSize);
            return Request.CreateResponse(HttpStatusCode.OK, messages);
        }

        [HttpGet]
        [Authorize]
        [Route("GetCompanyMessagesKeys")]
        public HttpResponseMessage GetCompanyMessagesKeys(string auctionId, int pageIndex, int pageSize)
        {
            var messages = _chatService.GetCompanyMessagesKeys(auctionId, CommonHelper.GetCurrentCompanyCode(Request), pageIndex, pageSize);
            return Request.CreateResponse(HttpStatusCode.OK, messages);
        }

        [HttpGet]
        [Authorize]
        [Route("SearchCompanyMessages")]
        public HttpResponseMessage SearchCompanyMessages(string search, string auctionId)
        {
            var messages = _chatService.SearchCompanyMessages(search, auctionId, CommonHelper.GetCurrentCompanyCode(Request));
            return Request.CreateResponse(HttpStatusCode.OK, messages);
        }

        [HttpGet]
        [Authorize]
        [Route("GetCompanyLastMessagesAndKeys")]
        public HttpResponseMessage GetCompanyLastMessagesAndKeys(string auctionId, int pageIndex, int pageSize)
        {
            var messages = _chatService.GetCompanyLastMessagesAndKeys(auctionId, CommonHelper.GetCurrentCompanyCode(Request), pageIndex, pageSize);
            return Request.CreateResponse(HttpStatusCode.OK, messages);
        }

        [HttpGet]
        [Authorize]
        [Route("GetAllMessages")]
        public HttpResponseMessage GetAllMessages(string auctionId, int pageIndex, int pageSize)
        {
            var messages = _chatService.GetAllMessages(auctionId, CommonHelper.GetCurrentCompanyCode(Request), pageIndex, pageSize);
            // A null result from the service is sent as an empty list, so the client always
            // receives a JSON array.
            return Request.CreateResponse(HttpStatusCode.OK, messages == null ? new List<ChatModel>() : messages);
        }

        [HttpGet]
        [Authorize]
        [Route("ExportConversation")]
        public HttpResponseMessage ExportConversation(string key, string auctionId, string languageCode)
        {
            // Semicolons in the key become underscores, so key "a;b" gives "Conversation_a_b.pdf",
            // and GetFileName keeps only the part after the last directory separator.
            string fileName = System.IO.Path.GetFileName("Conversation_" + key.Replace(";", "_") + ".pdf");
            // MapPath turns the virtual path into a physical path under the application's
            // Conversations folder.
            string filePath = HttpContext.Current.Server.MapPath("~/Conversations/" + fileName);
            var currentCompany = CommonHelper.GetCurrentCompanyCode(Request);
            // The service must create the file at filePath before the next steps, because
            // FileMode.Open throws FileNotFoundException when no file exists there.
            _chatService.CreateExportConversationFile(key, filePath, currentCompany, auctionId, languageCode);

            var result = Request.CreateResponse(HttpStatusCode.OK);
            // The file stream is not read here; StreamContent reads it when the response body is
            // written.
            result.Content = new StreamContent(new System.IO.FileStream(filePath, System.IO.FileMode.Open));
            // The attachment disposition with a file name tells browsers to save the PDF instead
            // of displaying it.
            result.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
            result.Content.Headers.ContentDisposition.FileName = fileName;

            return result;
        }
    }
}
