using System.Security.Claims;
using DalleVan.Data;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace DalleVan.Web;

/// <summary>Staff sign-in cookie: the user's id, name and role as claims.</summary>
public static class WebAuth
{
    /// <summary>Issues the "Cookies" sign-in; <paramref name="remember"/> keeps it past the browser session.</summary>
    public static Task SignIn(HttpContext ctx, AppUser u, bool remember) => ctx.SignInAsync(
        CookieAuthenticationDefaults.AuthenticationScheme,
        new ClaimsPrincipal(new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, u.Id.ToString()), new Claim(ClaimTypes.Name, u.Username),
            new Claim(ClaimTypes.Role, u.Role),
        }, CookieAuthenticationDefaults.AuthenticationScheme)),
        new AuthenticationProperties { IsPersistent = remember });

    /// <summary>The signed-in user's id. Only called behind a staff policy, where the claim is present.</summary>
    public static long UserId(this ClaimsPrincipal p) => long.Parse(p.FindFirstValue(ClaimTypes.NameIdentifier)!);
}
