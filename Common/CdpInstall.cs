/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace Common
{
    public class CdpInstall
    {
        public CdpInstall()
        {
        }
    }
}
