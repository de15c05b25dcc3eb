/*
 * Contract for appending a payload of any type under a category and key.
 */
namespace QuantEngine.Application.Interfaces;

public interface IRuntimeAuditTrailService
{
    void Append<T>(string category, string key, T payload);
}
