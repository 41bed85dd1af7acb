/*
 * Exposes authorized user endpoints under v1/User. CreateUser asks the auction service whether the
 * auction already has a user with the posted code, and only creates and audits the user when none
 * is found. GetLastUserConnections returns the user service's list unchanged.
 */
using alveLix.Api.Helpers;
using alveLix.Core.Domain.Audit;
using alveLix.Core.Domain.Users;
using alveLix.Services.Audit;
using alveLix.Services.Auctions;
using alveLix.Services.Users;
using System.Net;
using System.Net.Http;
using System.Web.Http;
namespace alveLix.Api.Controllers
{
    [RoutePrefix("v1/User")]
    [GlobalExceptionFilter]
    public class UserController : ApiController
    {
        private readonly IUserService _userService;
        private readonly IAuditService _auditService;
        private readonly IAuctionService _auctionService;
        public UserController(IUserService userService, IAuditService auditService, IAuctionService auctionService)
        {
            _userService = userService;
            _auditService = auditService;
            _auctionService = auctionService;
        }


        [HttpPost]
        [Authorize]
        [Route("CreateUser")]
        public HttpResponseMessage CreateUser([FromBody] User user)
        {
            // The lookup uses the auction id as a string together with the user code, so posting
            // the same user twice for one auction creates it only once.
            var auctionUser = _auctionService.GetUser(user.AuctionId.ToString(),user.UserCode);
            if (auctionUser == null)
            {
                _userService.CreateUser(user);
                // The audit event is logged only after creation and uses the caller's codes from
                // the request, not those of the new user.
                _auditService.CreateEventLog(EventHistoryTypeEnum.UserActions, EventHistorySubTypeEnum.CreateUser, user.AuctionId, CommonHelper.GetCurrentCompanyCode(Request), CommonHelper.GetCurrentUserCode(Request), CommonHelper.GetIPAddress(), string.Empty);
                return Request.CreateResponse(HttpStatusCode.Created, user);
            }
            // Status 200 instead of 201 tells the client that the user already existed; the body
            // is the posted user, not the stored one.
            return Request.CreateResponse(HttpStatusCode.OK, user);
        }

        [HttpGet]
        [Authorize]
        [Route("GetLastUserConnections")]
        public HttpResponseMessage GetLastUserConnections()
        {
            // Takes no paging or company arguments and passes the service's result straight
            // through.
            var users = _userService.GetLastUserConnections();
            return Request.CreateResponse(HttpStatusCode.OK, users);
        }
    }
}
