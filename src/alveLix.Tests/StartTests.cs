/*
 * Checks that the API starts. The Autofac container from WebApiApplication.BuildContainer must
 * resolve a working CommonController. The hosted API must refuse an unauthenticated call and
 * answer a signed-in one with a JSON array, and the database must hold the expected number of
 * public tables.
 */
using alveLix.Api;
using alveLix.Api.Controllers;
using alveLix.Core.Domain.Common;
using Autofac;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Xunit;

namespace alveLix.Tests
{
    [Collection("api")]
    public class StartTests
    {
        private readonly ApiFixture _api;

        public StartTests(ApiFixture api)
        {
            _api = api;
        }

        [Fact]
        public void ContainerBuiltAtStartServesAController()
        {
            // Controllers are registered per request, so they resolve only inside a scope tagged
            // AutofacWebRequest, the tag that InstancePerRequest matches.
            using (var scope = WebApiApplication.BuildContainer().BeginLifetimeScope("AutofacWebRequest"))
            {
                var controller = scope.Resolve<CommonController>();
                // The controller is given a request and a configuration, which building a response
                // needs when it is not dispatched through Web API.
                controller.Request = new HttpRequestMessage();
                controller.Configuration = new HttpConfiguration();

                List<Customer> customers;
                Assert.True(controller.GetAllCustomers().TryGetContentValue(out customers));
            }
        }

        [Fact]
        public void StartedApiAsksForSignIn()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, _api.Send(HttpMethod.Get, "v1/Common/GetAllCustomers", null).StatusCode);
            Assert.StartsWith("[", _api.Get("v1/Common/GetAllCustomers", ApiFixture.Token("c1")));
            Assert.Equal(25L, ApiFixture.Scalar("select count(*) from information_schema.tables where table_schema = 'public'"));
        }
    }
}
