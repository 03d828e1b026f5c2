// Stand-in for BelraNo.Authorization and the Ms sign-in, which no registry serves:
// the calling member's id comes from the X-Member-Id request header.
using BelraNo.Ms;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace BelraNo.Authorization
{
    public interface IAuthenticationServiceProvider
    {
        Task<T?> GetAuthUser<T>() where T : MsAuthUserIdentity, new();
    }

    public class HeaderAuthenticationServiceProvider(IHttpContextAccessor httpContextAccessor) : IAuthenticationServiceProvider
    {
        public const string MemberHeader = "X-Member-Id";

        public Task<T?> GetAuthUser<T>() where T : MsAuthUserIdentity, new()
            => Task.FromResult(long.TryParse(httpContextAccessor.HttpContext?.Request.Headers[MemberHeader], out var id) ? new T { Id = id } : null);
    }
}

namespace BelraNo.Ms
{
    public class MsAuthUserIdentity
    {
        public long Id { get; set; }
    }

    /// <summary>
    /// Answers 401 without a signed-in member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class MsAuthorizeAttribute : Attribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (!long.TryParse(context.HttpContext.Request.Headers[Authorization.HeaderAuthenticationServiceProvider.MemberHeader], out _))
                context.Result = new UnauthorizedResult();
        }
    }
}
