/*
 * Declares a public class that has no members.
 */
namespace TelvoVex.Common
{
    public class LicenseCertificateHelper
    {
    }
}
