/*
 * Creates a workspace account from an admin form. The handler validates the bound input and
 * rejects a username that already exists. It then hashes the password with BCrypt, stores the
 * account through the repository and redirects to the user list. Validation and storage errors are
 * shown on the same page through ModelState.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;

namespace QuantEngine.Web.Pages.Admin.Users;

[Authorize(AuthenticationSchemes = "AdminCookie")]
public class CreateModel : PageModel
{
    private readonly IWorkspaceRepository _workspaceRepository;
    private readonly ILogger<CreateModel> _logger;

    [BindProperty]
    public CreateUserInput Input { get; set; } = new();

    public CreateModel(IWorkspaceRepository workspaceRepository, ILogger<CreateModel> logger)
    {
        _workspaceRepository = workspaceRepository;
        _logger = logger;
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid)
        {
            return Page();
        }

        // This also rejects whitespace-only values that would become empty after trimming.
        if (string.IsNullOrWhiteSpace(Input.Username) || string.IsNullOrWhiteSpace(Input.Password))
        {
            ModelState.AddModelError(string.Empty, "사용자명과 비밀번호를 입력하세요.");
            return Page();
        }

        try
        {
            // Check if username already exists
            var existingUser = await _workspaceRepository.GetAccountByUsernameAsync(Input.Username.Trim());
            // The lookup uses the trimmed name, which is also what gets stored, so " bob "
            // collides with "bob".
            if (existingUser != null)
            {
                ModelState.AddModelError(string.Empty, "이미 존재하는 사용자명입니다.");
                return Page();
            }

            // The enhanced BCrypt variant pre-hashes the password, so any check at login has to
            // use the matching enhanced verify call.
            var hashedPassword = BCrypt.Net.BCrypt.EnhancedHashPassword(Input.Password);
            // Account fields are strings: IsActive is stored as the text true or false, and
            // timestamps are stored as ISO 8601 round-trip strings.
            var newUser = new WorkspaceAccount
            {
                Username = Input.Username.Trim(),
                PasswordHash = hashedPassword,
                Role = Input.Role ?? "Admin",
                IsActive = Input.IsActive ? "true" : "false",
                CreatedAt = DateTime.UtcNow.ToString("O"),
                UpdatedAt = DateTime.UtcNow.ToString("O")
            };

            await _workspaceRepository.UpsertAccountAsync(newUser);
            // The raw input name is logged, not the trimmed one.
            _logger.LogInformation("[Users] New user created: {Username}", Input.Username);

            return RedirectToPage("/Admin/Users/Index");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create user");
            ModelState.AddModelError(string.Empty, "사용자 생성 중 오류가 발생했습니다.");
            return Page();
        }
    }
}

/// <summary>
/// Model validation limits usernames to 50 characters and passwords to 8 to 100 characters before
/// the handler body runs.
/// </summary>
public class CreateUserInput
{
    [Required(ErrorMessage = "사용자명을 입력하세요.")]
    [StringLength(50)]
    public string Username { get; set; } = string.Empty;

    [Required(ErrorMessage = "비밀번호를 입력하세요.")]
    [StringLength(100, MinimumLength = 8, ErrorMessage = "비밀번호는 최소 8자 이상이어야 합니다.")]
    public string Password { get; set; } = string.Empty;

    public string Role { get; set; } = "Admin";

    public bool IsActive { get; set; } = true;
}
