/*
 * Lists the four states a collection run can take.
 */
namespace QuantEngine.Core.Models
{
    public enum CollectionStatus
    {
        Running,
        Completed,
        CompletedWithErrors,
        Failed
    }
}
