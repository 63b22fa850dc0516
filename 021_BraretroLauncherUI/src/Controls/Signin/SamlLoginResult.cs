/*
 * Lists the outcomes a SAML login can report, without requiring XML doc comments.
 */
#pragma warning disable 1591

namespace Braretro.Launcher.UI.Controls.Signin
{
    public enum SamlLoginResult
    {
        Success,
        GenericError,
        NoCredentials,
        IncompleteLogin
    }
}
#pragma warning restore 1591
