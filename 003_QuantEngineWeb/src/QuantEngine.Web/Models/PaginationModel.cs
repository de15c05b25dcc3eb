namespace QuantEngine.Web.Models;

/// <summary>
/// Reusable partial-view model for pagination controls.
/// </summary>
/// <param name="Page">1-based index of the page that is currently displayed.</param>
/// <param name="TotalPages">Total number of available pages.</param>
/// <param name="BuildPageUrl">
/// Delegate that converts a target page number into the full URL to navigate to.
/// The caller is responsible for preserving any non-page query parameters.
/// </param>
public sealed record PaginationModel(int Page, int TotalPages, Func<int, string> BuildPageUrl);
