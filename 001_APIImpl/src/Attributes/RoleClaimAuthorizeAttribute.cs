/*
 * Authorization attribute that requires an authenticated caller to hold every listed role as a
 * role claim; a caller lacking any of them gets 401 Invalid_user_role, and one not authenticated
 * gets the base attribute's 401.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Claims;
using API.Impl.Constants;
using API.Impl.Helpers;
using SELive.Service.Web.Common.Types;

namespace API.Impl.Attributes
{
    /// <summary>
    /// Attribute for checking the roles of the logged in user.
    /// </summary>
    public class RoleClaimAuthorizeAttribute : System.Web.Http.AuthorizeAttribute
    {
        private readonly List<UserRole> _roleClaimTypes = new List<UserRole>();

        /// <summary>
        /// Initializes a new instance of the <see cref="RoleClaimAuthorizeAttribute"/> class.
        /// </summary>
        /// <param name="requiredClaimType">The required claim type.</param>
        /// <param name="requiredClaimTypes">The required claim types.</param>
        public RoleClaimAuthorizeAttribute(UserRole requiredClaimType, params UserRole[] requiredClaimTypes)
        {
            // The first role is required by the signature, so the list is never empty; any extra
            // roles from params are appended.
            _roleClaimTypes.Add(requiredClaimType);
            if (requiredClaimTypes != null)
            {
                _roleClaimTypes.AddRange(requiredClaimTypes);
            }
        }

        public override void OnAuthorization(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            var principal = ClaimsPrincipal.Current;
            if (principal == null || !principal.Identity.IsAuthenticated)
            {
                // With no authenticated principal the base check rejects the request.
                base.OnAuthorization(actionContext);
                return;
            }

            // A role counts as found when some claim whose type matches ClaimTypes.Role, ignoring
            // case, has a comma-separated value with an item equal to the role name, ignoring
            // case. For example, the value 'X,author' satisfies Author, but 'X, Author' does not,
            // because items are not trimmed.
            var isAnyRoleNotFound = !_roleClaimTypes.All(role => principal.HasClaim(claim => claim.Type.Equals(ClaimTypes.Role, System.StringComparison.InvariantCultureIgnoreCase) && claim.Value.Split(',').Any(v => v.Equals(role.ToString(), System.StringComparison.InvariantCultureIgnoreCase))));
            if (isAnyRoleNotFound)
            {
                actionContext.Response = ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.Unauthorized, APIErrorCodes.InvalidUserRole);
            }
        }

    }
}
