namespace Common
{
    /// <summary>
    /// Represents the Url Forward tool in Iis. The code is added directly to the b/web.config.
    /// </summary>
    public class RemoteUrlForwarding
    {
        /// <summary>
        /// Has no members; the constructor sets nothing.
        /// </summary>
        public RemoteUrlForwarding()
        {
        }
    }
}
