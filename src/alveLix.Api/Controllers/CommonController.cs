/*
 * Exposes authorized endpoints under v1/Common that pass customer and color requests, plus a
 * system health query, straight to the injected common service. Each action makes one service call
 * and keeps no state between requests. Single reads, full lists, creates and updates rely on Web
 * API content negotiation and return 200 or 201. The paged list endpoints serialize their result
 * themselves with Newtonsoft.Json. Deletes are POST routes that take the key from the URL and
 * return an empty 200.
 */
using alveLix.Api.Helpers;
using alveLix.Core.Domain.Common;
using alveLix.Services.Audit;
using alveLix.Services.Common;
using alveLix.Services.Models;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace alveLix.Api.Controllers
{
    [GlobalExceptionFilter]
    [RoutePrefix("v1/Common")]
    public class CommonController : ApiController
    {
        /// <summary>
        /// Both services arrive through the constructor and are only read afterwards; every action
        /// here goes through _commonService.
        /// </summary>
        private readonly ICommonService _commonService;
        private readonly IAuditService _auditService;

        public CommonController(ICommonService commonService, IAuditService auditService)
        {
            _commonService = commonService;
            _auditService = auditService;
        }

        [HttpGet]
        [Authorize]
        [Route("GetCustomer/{id}")]
        public HttpResponseMessage GetCustomer(string id)
        {
            var customer = _commonService.GetCustomer(id);
            return Request.CreateResponse(HttpStatusCode.OK, customer);
        }

        [HttpGet]
        [Authorize]
        [Route("GetCustomers")]
        public HttpResponseMessage GetCustomers(DataTablesParam param)
        {
            var customers = _commonService.GetCustomers(param);
            // The list is serialized to a string by hand, so content negotiation is skipped: the
            // response carries the default 200 status and a text/plain body whatever the Accept
            // header asks for.
            var response = new HttpResponseMessage()
            {
                Content = new StringContent(JsonConvert.SerializeObject(customers))
            };

            return response;
        }

        [HttpGet]
        [Authorize]
        [Route("GetAllCustomers")]
        public HttpResponseMessage GetAllCustomers()
        {
            // Calls the service overload that takes no paging arguments, unlike GetCustomers, and
            // lets the formatter choose the output format.
            var customers = _commonService.GetCustomers();
            return Request.CreateResponse(HttpStatusCode.OK, customers);
        }

        [HttpPost]
        [Authorize]
        [Route("CreateCustomer")]
        public HttpResponseMessage CreateCustomer([FromBody]Customer customer)
        {
            // The response echoes the same Customer instance that was handed to the service, so it
            // shows whatever state the service left in that object.
            _commonService.CreateCustomer(customer);
            return Request.CreateResponse(HttpStatusCode.Created, customer);
        }

        [HttpPost]
        [Authorize]
        [Route("UpdateCustomer")]
        public HttpResponseMessage UpdateCustomer([FromBody]Customer customer)
        {
            _commonService.UpdateCustomer(customer);
            return Request.CreateResponse(HttpStatusCode.OK, customer);
        }

        [HttpPost]
        [Authorize]
        [Route("DeleteCustomer/{code}")]
        public HttpResponseMessage DeleteCustomer(string code)
        {
            // The code comes from the URL segment, not the body, and success is signalled by a 200
            // with no content.
            _commonService.DeleteCustomer(code);
            return Request.CreateResponse(HttpStatusCode.OK);
        }

        [HttpGet]
        [Authorize]
        [Route("GetColor/{code}")]
        public HttpResponseMessage GetColor(string code)
        {
            // Colors are looked up by code, while customers are looked up by id.
            var color = _commonService.GetColor(code);
            return Request.CreateResponse(HttpStatusCode.OK, color);
        }

        [HttpGet]
        [Authorize]
        [Route("GetColors")]
        public HttpResponseMessage GetColors(DataTablesParam param)
        {
            // Same hand-serialized pattern as GetCustomers: default 200 status and a plain-text
            // JSON body.
            var colors = _commonService.GetColors(param);

            var response = new HttpResponseMessage()
            {
                Content = new StringContent(JsonConvert.SerializeObject(colors))
            };
            return response;
        }

        [HttpPost]
        [Authorize]
        [Route("CreateColor")]
        public HttpResponseMessage CreateColor([FromBody]Color color)
        {
            _commonService.CreateColor(color);
            return Request.CreateResponse(HttpStatusCode.Created, color);
        }

        [HttpPost]
        [Authorize]
        [Route("UpdateColor")]
        public HttpResponseMessage UpdateColor([FromBody]Color color)
        {
            _commonService.UpdateColor(color);
            return Request.CreateResponse(HttpStatusCode.OK, color);
        }

        [HttpPost]
        [Authorize]
        [Route("DeleteColor/{code}")]
        public HttpResponseMessage DeleteColor(string code)
        {
            _commonService.DeleteColor(code);
            return Request.CreateResponse(HttpStatusCode.OK);
        }

        [HttpGet]
        [Authorize]
        [Route("GetSystemHealth")]
        public HttpResponseMessage GetSystemHealth()
        {           
            // The service's result is returned as-is with 200; this action makes no checks of its
            // own.
            var health = _commonService.GetSystemHealth();
            return Request.CreateResponse(HttpStatusCode.OK, health);
        }
    }
}
