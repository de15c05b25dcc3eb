/*
 * Lets an admin change the role and active flag of an existing account. GET loads the account by
 * username and fills the form from it. POST loads the account again, applies the two fields and a
 * new UpdatedAt, and saves it back through the repository. Both handlers return 404 when no
 * account matches the name.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;

namespace QuantEngine.Web.Pages.Admin.Users;

[Authorize(AuthenticationSchemes = "AdminCookie")]
public class EditModel : PageModel
{
    private readonly IWorkspaceRepository _workspaceRepository;
    private readonly ILogger<EditModel> _logger;

    /// <summary>
    /// Both handlers set this so the page can show which account is being edited.
    /// </summary>
    public WorkspaceAccount CurrentUser { get; set; } = null!;

    [BindProperty]
    public EditUserInput Input { get; set; } = new();

    public EditModel(IWorkspaceRepository workspaceRepository, ILogger<EditModel> logger)
    {
        _workspaceRepository = workspaceRepository;
        _logger = logger;
    }

    public async Task<IActionResult> OnGetAsync(string username)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return NotFound();
        }

        CurrentUser = await _workspaceRepository.GetAccountByUsernameAsync(username);
        if (CurrentUser == null)
        {
            return NotFound();
        }

        // The stored text flag is read case-insensitively, so TRUE or True also fill the checkbox
        // as checked.
        Input = new EditUserInput
        {
            Role = CurrentUser.Role ?? "Admin",
            IsActive = string.Equals(CurrentUser.IsActive, "true", StringComparison.OrdinalIgnoreCase)
        };

        return Page();
    }

    public async Task<IActionResult> OnPostAsync(string username)
    {
        // The account is reloaded rather than bound from the form, so fields that are not on the
        // form, such as the password hash, keep their stored values.
        CurrentUser = await _workspaceRepository.GetAccountByUsernameAsync(username);
        if (CurrentUser == null)
        {
            return NotFound();
        }

        // Validation runs after the lookup, so a page shown again with errors still has
        // CurrentUser.
        if (!ModelState.IsValid)
        {
            return Page();
        }

        try
        {
            CurrentUser.Role = Input.Role;
            CurrentUser.IsActive = Input.IsActive ? "true" : "false";
            // Uses the same round-trip format as account creation.
            CurrentUser.UpdatedAt = DateTime.UtcNow.ToString("O");

            await _workspaceRepository.UpsertAccountAsync(CurrentUser);
            _logger.LogInformation("[Users] User updated: {Username}", username);

            return RedirectToPage("/Admin/Users/Index");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update user");
            ModelState.AddModelError(string.Empty, "사용자 업데이트 중 오류가 발생했습니다.");
            return Page();
        }
    }
}

public class EditUserInput
{
    public string Role { get; set; } = "Admin";

    /// <summary>
    /// These defaults apply when a field is missing from the post.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
