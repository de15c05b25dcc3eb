/*
 * Admin dashboard page model that counts active accounts and recent collection runs. It treats the
 * success of those reads as the database-connected flag. It also exposes the hosting environment
 * name and an AppVersion label. That label comes from version.txt, then a "quant_" informational
 * version, then a Korea-time date plus a git short hash found by walking up to a .git folder.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Web.Pages.Admin.Dashboard;

[Authorize(AuthenticationSchemes = "AdminCookie")]
public class IndexModel : PageModel
{
    private readonly IWorkspaceRepository _workspaceRepository;
    private readonly QuantEngine.Application.Interfaces.ICollectionReadModelService _collectionReadModelService;
    private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _environment;
    private readonly Microsoft.Extensions.Logging.ILogger<IndexModel> _logger;

    /// <summary>
    /// Both counts are nullable, so a failed load leaves them null instead of reporting zero.
    /// </summary>
    public int? ActiveUsersCount { get; set; }
    public int? RecentRunsCount { get; set; }
    public bool IsDatabaseConnected { get; set; }
    /// <summary>
    /// Read straight from the hosting environment, for example Development or Production.
    /// </summary>
    public string EnvironmentName => _environment.EnvironmentName;

    /// <summary>
    /// Computed on every read, so each access may read version.txt, the assembly attributes and git
    /// files again.
    /// </summary>
    public string AppVersion
    {
        get
        {
            try
            {
                var versionFile = System.IO.Path.Combine(AppContext.BaseDirectory, "version.txt");
                if (System.IO.File.Exists(versionFile))
                {
                    var v = System.IO.File.ReadAllText(versionFile).Trim();
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
            catch { }

            var infoVer = System.Reflection.Assembly.GetEntryAssembly()?
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // The prefix test ignores case. An informational version without the prefix, such as
            // "1.0.0+abc", falls through to the generated label.
            if (!string.IsNullOrEmpty(infoVer) && infoVer.StartsWith("quant_", StringComparison.OrdinalIgnoreCase))
                return infoVer;

            var utc = DateTime.UtcNow;
            // A fixed +9 hours gives Korea Standard Time, which has no daylight saving, so the
            // date part can be a day ahead of the UTC date.
            var kst = utc.AddHours(9);
            string datePart = kst.ToString("yyyyMMdd");
            // Kept as the commit part when no readable git HEAD is found.
            string commitPart = "024122d";

            try
            {
                var currentDir = new System.IO.DirectoryInfo(AppContext.BaseDirectory);
                string? repoRoot = null;
                // Climbs parent folders until one contains .git; a null Parent above the root
                // stops the walk with no repository found.
                while (currentDir != null)
                {
                    if (System.IO.Directory.Exists(System.IO.Path.Combine(currentDir.FullName, ".git")))
                    {
                        repoRoot = currentDir.FullName;
                        break;
                    }
                    currentDir = currentDir.Parent;
                }

                if (repoRoot != null)
                {
                    var headPath = System.IO.Path.Combine(repoRoot, ".git", "HEAD");
                    if (System.IO.File.Exists(headPath))
                    {
                        var head = System.IO.File.ReadAllText(headPath).Trim();
                        // A "ref:" HEAD points to a branch file under .git, resolved by cutting
                        // the prefix and mapping slashes to the OS separator. Any other HEAD of at
                        // least seven characters is read as a detached hash.
                        if (head.StartsWith("ref:"))
                        {
                            var refPath = System.IO.Path.Combine(repoRoot, ".git", head.Substring(4).Trim().Replace('/', System.IO.Path.DirectorySeparatorChar));
                            if (System.IO.File.Exists(refPath))
                            {
                                var f = System.IO.File.ReadAllText(refPath).Trim();
                                // The first seven characters of the hash become the short commit.
                                if (f.Length >= 7) commitPart = f.Substring(0, 7);
                            }
                        }
                        else if (head.Length >= 7)
                        {
                            commitPart = head.Substring(0, 7);
                        }
                    }
                }
            }
            catch { }

            // The patch number is constant, giving labels shaped like quant_YYYYMMDD.11.<seven
            // hash characters>.
            int patch = 11;
            return $"quant_{datePart}.{patch}.{commitPart}";
        }
    }

    public IndexModel(IWorkspaceRepository workspaceRepository, QuantEngine.Application.Interfaces.ICollectionReadModelService collectionReadModelService, Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment, Microsoft.Extensions.Logging.ILogger<IndexModel> logger)
    {
        _workspaceRepository = workspaceRepository;
        _collectionReadModelService = collectionReadModelService;
        _environment = environment;
        _logger = logger;
    }

    public async Task OnGetAsync()
    {
        try
        {
            var accounts = await _workspaceRepository.GetAccountsAsync();
            // IsActive is compared as text, so only "true" in any letter case counts; values such
            // as "1" or "yes" are not counted.
            ActiveUsersCount = accounts.Count(a => string.Equals(a.IsActive, "true", StringComparison.OrdinalIgnoreCase));

            // Called without a limit, so the count is however many runs that method returns by
            // default, not necessarily every stored run.
            RecentRunsCount = (await _collectionReadModelService.GetRecentRunsAsync()).Count;
            
            // Set only after both reads succeed. Any exception from either read marks the database
            // as disconnected, even one unrelated to the database.
            IsDatabaseConnected = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Dashboard data loading failed");
            IsDatabaseConnected = false;
        }
    }
}
