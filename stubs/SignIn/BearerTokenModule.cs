// Stand-in for the AlneDex STS sign-in (not rebuilt here): a bearer token holding the signed-in user's claims.
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace AlneDex.Sts
{
    /// <summary>
    /// Signs in a request whose <c>Authorization: Bearer</c> header (or <c>access_token</c> query value) is the base64
    /// of a JSON object {"UserCode","CompanyCode","UserName","CompanyName"}; other requests stay anonymous.
    /// </summary>
    public class BearerTokenModule : IHttpModule
    {
        private const string ClaimPrefix = "http://www.alnedex.com/AlneDex.STS.Claim/LoggedIn";

        /// <summary>
        /// Hooks the authentication step.
        /// </summary>
        public void Init(HttpApplication context)
        {
            context.AuthenticateRequest += (sender, e) => Authenticate(((HttpApplication)sender).Context);
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        private static void Authenticate(HttpContext context)
        {
            var header = context.Request.Headers["Authorization"];
            var token = header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? header.Substring(7).Trim()
                : context.Request.QueryString["access_token"];
            if (string.IsNullOrEmpty(token))
            {
                return;
            }
            var user = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(Convert.FromBase64String(token)));
            var identity = new ClaimsIdentity("Bearer");
            identity.AddClaim(new Claim(ClaimTypes.Name, user["UserName"]));
            foreach (var field in new[] { "UserCode", "CompanyCode", "UserName", "CompanyName" })
            {
                identity.AddClaim(new Claim(ClaimPrefix + field, user[field]));
            }
            context.User = new ClaimsPrincipal(identity);
            Thread.CurrentPrincipal = context.User;
        }
    }
}
