/*
 * Reads the caller's identity and network origin for the API. Two extension methods take the
 * logged-in user code and company code from the claims principal on a Web API request. A static
 * method works out the client IP address from the current ASP.NET context, and Logger stores that
 * address with each audit entry.
 */
using System.Linq;
using System.Net.Http;
using System.Security.Claims;

namespace alveLix.Api.Helpers
{
    /// <summary>
    /// Implements a common helper
    /// </summary>
    public static class CommonHelper
    {
        /// <summary>
        /// Gets current user code
        /// </summary>
        /// <param name="request">Request</param>
        /// <returns>User code</returns>
        public static string GetCurrentUserCode(this HttpRequestMessage request)
        {
            // The principal comes from the Web API request context attached to this message and is
            // read as a ClaimsPrincipal to reach its claims.
            var principal = request.GetRequestContext().Principal as ClaimsPrincipal;
            // Returns the value of the first claim whose type matches the logged-in user code
            // claim type; any later claims of that type are ignored.
            return principal.Claims.FirstOrDefault(c => c.Type ==
            "http://www.alnedex.com/AlneDex.STS.Claim/LoggedInUserCode").Value;
        }

        /// <summary>
        /// Gets current company code
        /// </summary>
        /// <param name="request">Request</param>
        /// <returns>Current company code</returns>
        public static string GetCurrentCompanyCode(this HttpRequestMessage request)
        {
            var principal = request.GetRequestContext().Principal as ClaimsPrincipal;
            // Uses the same first-match lookup as the user code, but against the logged-in company
            // code claim type.
            return principal.Claims.FirstOrDefault(c => c.Type ==
            "http://www.alnedex.com/AlneDex.STS.Claim/LoggedInCompanyCode").Value;
        }

        /// <summary>
        /// Gets IP address
        /// </summary>
        /// <returns>IP address</returns>
        public static string GetIPAddress()
        {
            // Outside a request there is no current HttpContext, and the method returns an empty
            // string.
            var context = System.Web.HttpContext.Current;
            string ipAddress = string.Empty;

            if (context != null)
            {
                ipAddress = context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];

                if (!string.IsNullOrEmpty(ipAddress))
                {
                    string[] addresses = ipAddress.Split(',');

                    if (addresses.Length != 0)
                    {
                        return addresses[0];
                    }
                }

                // With no forwarded-for header, the address of the direct connection is returned.
                return context.Request.ServerVariables["REMOTE_ADDR"];
            }

            return ipAddress;
        }
    }
}
