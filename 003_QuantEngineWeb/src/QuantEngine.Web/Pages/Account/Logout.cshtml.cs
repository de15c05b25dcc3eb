/*
 * Signs the current user out of the "AdminCookie" scheme on a GET request and redirects to the
 * login page. Only users authenticated with that scheme reach the handler.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace QuantEngine.Web.Pages.Account;

[Authorize(AuthenticationSchemes = "AdminCookie")]
public class LogoutModel : PageModel
{
    public async Task<IActionResult> OnGetAsync()
    {
        await HttpContext.SignOutAsync("AdminCookie");
        return RedirectToPage("/Account/Login");
    }
}
