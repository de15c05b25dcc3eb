/*
 * Lists workspace accounts for admins and handles the delete button. The delete button deactivates
 * an account instead of removing it: the handler reloads the account, sets it inactive with a new
 * UpdatedAt, saves it, and redirects so the list is loaded again. LoadUsers is shared by both
 * handlers to fill the Users list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;

namespace QuantEngine.Web.Pages.Admin.Users;

[Authorize(AuthenticationSchemes = "AdminCookie")]
public class IndexModel : PageModel
{
    private readonly IWorkspaceRepository _workspaceRepository;
    private readonly ILogger<IndexModel> _logger;

    public List<WorkspaceAccount> Users { get; set; } = null!;

    public IndexModel(IWorkspaceRepository workspaceRepository, ILogger<IndexModel> logger)
    {
        _workspaceRepository = workspaceRepository;
        _logger = logger;
    }

    public async Task OnGetAsync()
    {
        await LoadUsers();
    }

    /// <summary>
    /// An empty name returns 400 and an unknown name returns 404.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteAsync(string username)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return BadRequest();
        }

        try
        {
            var user = await _workspaceRepository.GetAccountByUsernameAsync(username);
            if (user == null)
            {
                return NotFound();
            }

            // The record stays in the store, with its flag set to the text false.
            user.IsActive = "false";
            user.UpdatedAt = DateTime.UtcNow.ToString("O");
            await _workspaceRepository.UpsertAccountAsync(user);

            _logger.LogInformation("[Users] User deactivated: {Username}", username);
            return RedirectToPage();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "User deactivation failed: {Username}", username);
            ModelState.AddModelError(string.Empty, "사용자 비활성화 중 오류가 발생했습니다.");
            // On failure the list is loaded again and the page is shown directly instead of
            // redirecting, so the ModelState error survives.
            await LoadUsers();
            return Page();
        }
    }

    /// <summary>
    /// Repository errors are logged and not rethrown, so the page still renders.
    /// </summary>
    private async Task LoadUsers()
    {
        try
        {
            var users = await _workspaceRepository.GetAccountsAsync();
            Users = users.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Users loading failed");
        }
    }
}
