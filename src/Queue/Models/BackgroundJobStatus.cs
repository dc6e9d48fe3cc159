/*
 * Background job states with fixed numeric values from 0 to 3.
 */
namespace uSync.Publisher.Queue.Models
{
    public enum BackgroundJobStatus
    {
        Inactive = 0,

        Processing = 1,

        Scheduled = 2,

        Complete = 3
    }
}
