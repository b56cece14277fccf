/*
 * Issues and redeems OWIN OAuth refresh tokens for the gateway. CreateAsync stamps the ticket with
 * an issue time and a lifetime chosen from the request path, then serializes the ticket as the
 * token string. ReceiveAsync deserializes a presented token and, when it carries an identity,
 * rebuilds a fresh identity from the user store: UserId, Email, LoggedOn, one role claim per role
 * and, on the Android path, the machine address. The rebuilt ticket keeps the old ticket's issue
 * and expiry times. On the Android path the user comes from the machine record, not from the
 * token's UserId claim.
 */
using AutoMapper;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Web.Data;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.Security.Provider;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Gateway.Authentication
{
	public class ApplicationRefreshTokenProvider : IAuthenticationTokenProvider
    {
        /// <summary>
        /// The path tests compare the whole path exactly and case-sensitively, so a request to
        /// /Token matches none of them and gets 60 days.
        /// </summary>
        public async Task CreateAsync(AuthenticationTokenCreateContext context)
        {
            // expiration time is maximum 60 days - for standart refresh tokens, 14 days - for tokens for Gateway and Api, 1000 years - for Android TV forever
            var expirationTime = (IsGatewayAuthentication(context) || IsApiAuthentication(context)) 
                ? 14 
                : (IsAndroidAuthentication(context)) 
                    ? 365000 
                    : 60;

            context.Ticket.Properties.IssuedUtc = DateTime.Now;
            context.Ticket.Properties.ExpiresUtc = DateTime.Now.AddDays(expirationTime);

            // The token is serialized from the ticket as it stands, so the issue and expiry times
            // must be set before this call.
            context.SetToken(context.SerializeTicket());
        }

        public async Task ReceiveAsync(AuthenticationTokenReceiveContext context)
        {
            context.OwinContext.Response.Headers["Access-Control-Allow-Origin"] = "*";
            context.OwinContext.Response.Headers.Add("Access-Control-Allow-Private-Network", new[] { "*" });

            // If the token cannot be read, the ticket stays null, identity is null and the method
            // does nothing more.
            context.DeserializeTicket(context.Token);
            var identity = context.Ticket?.Identity;
            
            if (identity != null)
            {
                // A user manager over a new ApplicationDbContext is built on each call and
                // disposed when the block ends.
                using (var _userManager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(new ApplicationDbContext())))
                {
					// get user id
                    var userId = identity.FindFirstValue("UserId");
                    var isAndroid = IsAndroidAuthentication(context);
                    string machinePhysicalAddress = null;

                    // For Android the token's UserId claim is replaced by the machine owner's id.
                    // If no address is resolved or the machine has no owner, userId becomes null
                    // and the method returns below.
                    if (isAndroid)
                    {
						// for Android get machine physicalAddress
                        machinePhysicalAddress = await GetMachinePhysicalAddress(identity, context);
                        userId = await GetUserIdByMachinePhysicalAddress(machinePhysicalAddress);
                    }

                    var user = string.IsNullOrEmpty(userId) ? null : await _userManager.FindByIdAsync(userId);
                    if (user == null)
                    {
                        // Returning here leaves in place the ticket set by DeserializeTicket.
                        return;
                    }

                    var claims = new List<Claim>
                    {
                        new Claim("UserId", user.Id),
                        new Claim("Email", user.Email),
                        new Claim("LoggedOn", DateTime.Now.ToString())
                    };

                    // Each role becomes a Role claim, and the list is also joined for the roles
                    // property; roles Administrator and Category Manager give
                    // "Administrator,Category Manager".
                    var rolesName = _userManager.GetRoles(user.Id).ToList();
                    rolesName.ForEach(role =>
                    {
                        claims.Add(new Claim(ClaimTypes.Role, role));
                    });

                    if (isAndroid && !string.IsNullOrEmpty(machinePhysicalAddress))
                    {
                        claims.Add(new Claim("MachinePhysicalAddress", machinePhysicalAddress));
                    }

                    var props = new Dictionary<string, string>
                    {
                        { "roles", string.Join(",", rolesName) },
                        { "UserId", user.Id }
                    };

                    identity = new ClaimsIdentity(claims, OAuthDefaults.AuthenticationType);
                    var ticket = new AuthenticationTicket(identity, new AuthenticationProperties(props));
                    // Copying the old times keeps the rebuilt ticket within the window stamped by
                    // CreateAsync instead of leaving it without times.
                    ticket.Properties.IssuedUtc = context.Ticket.Properties.IssuedUtc;
                    ticket.Properties.ExpiresUtc = context.Ticket.Properties.ExpiresUtc;

                    context.SetTicket(ticket);
                }
            }
        }

        public void Create(AuthenticationTokenCreateContext context)
        {
            // The synchronous interface members block on the async versions until they finish.
            CreateAsync(context).GetAwaiter().GetResult();
        }

        public void Receive(AuthenticationTokenReceiveContext context)
        {
            ReceiveAsync(context).GetAwaiter().GetResult();
        }

        #region Private methods

        private bool IsGatewayAuthentication(AuthenticationTokenCreateContext context)
        {
            return context.Request.Path.Value == "/token";
        }

        private bool IsApiAuthentication(AuthenticationTokenCreateContext context)
        {
            return context.Request.Path.Value == "/apiToken";
        }

        /// <summary>
        /// Takes BaseContext so that both the create and the receive contexts can be tested.
        /// </summary>
        private bool IsAndroidAuthentication(BaseContext context)
        {
            return context.Request.Path.Value == "/androidToken";
        }

        /// <summary>
        /// Returns the address claim when it is present. Otherwise the form's physical_address is
        /// used only if the machine it names belongs to the token's UserId claim, compared
        /// ordinally; in any other case the result is null.
        /// </summary>
        private async Task<string> GetMachinePhysicalAddress(ClaimsIdentity identity, AuthenticationTokenReceiveContext context)
        {
            var machinePhysicalAddress = identity.FindFirstValue("MachinePhysicalAddress");
            if (string.IsNullOrEmpty(machinePhysicalAddress))
            {
                // for old android machines: the address comes with the request, so it is only accepted for a machine owned by the token's user
                var form = await context.Request.ReadFormAsync();
                machinePhysicalAddress = form["physical_address"];
                var ownerId = await GetUserIdByMachinePhysicalAddress(machinePhysicalAddress);
                if (ownerId == null || !string.Equals(ownerId, identity.FindFirstValue("UserId"), StringComparison.Ordinal))
                {
                    return null;
                }
            }
            return machinePhysicalAddress;
        }

        private async Task<string> GetUserIdByMachinePhysicalAddress(string machinePhysicalAddress)
        {
            if (!string.IsNullOrEmpty(machinePhysicalAddress))
            {
                // The unit of work is resolved from the Web API global dependency resolver on each
                // call. A null or empty address, an unknown machine or a machine with an empty
                // UserId all give null.
                var unitOfWork = (Zenlelin.Infrastructure.Interfaces.IUnitOfWork)System.Web.Http.GlobalConfiguration.Configuration
                .DependencyResolver
                .GetService(typeof(Zenlelin.Infrastructure.Interfaces.IUnitOfWork));
                var machine = await unitOfWork.MachinesRepository.GetOneAsync(machinePhysicalAddress);
                if (machine != null && !string.IsNullOrEmpty(machine.UserId))
                {
                    return machine.UserId;
                }
            }

            return null;
        }

        #endregion
    }
}
