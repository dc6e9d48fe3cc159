/*
 * Holds the policy name constant for publisher tree access.
 */
namespace uSync.Publisher
{
    public static class PublisherAuthorizationPolcies
    {
        public const string PublisherTreeAccess = "PublisherTreeAccess";
    }
}
