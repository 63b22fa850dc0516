/*
 * Obtains an access token through an interactive ADAL sign-in whose flow depends on the provider's
 * type. Callers go through Create, which picks a nested subclass from ProviderInfo.AuthType; the
 * subclass passes its extra query string to the shared constructor and may pin the login to an
 * email. DoInteracticeLoginAsync then uses the stored context, provider settings and identifier to
 * show the prompt.
 */
using System;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

using System.Threading.Tasks;


namespace Braretro.Common.Authentication
{
    public class TokenAcquirer
    {
        private AuthenticationContext _authContext;
        private ProviderInfo _serverInfo;
        protected UserIdentifier _identifier;

        private string _extraQueryParams;

        /// <summary>
        /// Azure AD gets the "scope=openid" query string and ADFS gets none; any other provider
        /// type throws InvalidOperationException.
        /// </summary>
        public static TokenAcquirer Create(ProviderInfo serverInfo, string email)
        {
            switch (serverInfo.AuthType)
            {
                case ProviderInfo.ProviderType.AzureAD:
                    return new OpenIDTokenAcquirer(serverInfo, email);

                case ProviderInfo.ProviderType.ADFS:
                    return new ADFSTokenAcquirer(serverInfo, email);

                default:
                    throw new InvalidOperationException("Unknown provider type");
            }
        }

        /// <summary>
        /// Private, so only the nested subclasses can derive, and Create is the only way to build
        /// one.
        /// </summary>
        private TokenAcquirer(ProviderInfo serverInfo, string extraQueryParams)
        {
            _serverInfo = serverInfo;
            _extraQueryParams = extraQueryParams;

            try
            {
                _authContext = new AuthenticationContext(_serverInfo.Authority);
            }
            catch (ArgumentException)
            {
                // If the authority is rejected with an ArgumentException, the context is built
                // again with authority validation turned off.
                _authContext = new AuthenticationContext(_serverInfo.Authority, false);
            }
        }

        public async Task<AuthenticationResult> DoInteracticeLoginAsync()
        {
            try
            {
                // With no email given, any account may sign in.
                if (_identifier == null)
                {
                    _identifier = UserIdentifier.AnyUser;
                }

                // PromptBehavior.Always shows the sign-in UI on every call.
                return await _authContext.AcquireTokenAsync(_serverInfo.Resource,
                                 _serverInfo.ClientID,
                                 _serverInfo.RedirectUrl,
                                 new PlatformParameters(PromptBehavior.Always),
                                 _identifier, _extraQueryParams);
            }
            catch (AdalServiceException e)
            {
                // A user cancelling becomes OperationCanceledException; every other service error
                // is rethrown unchanged.
                if (e.ErrorCode == "authentication_canceled")
                {
                    throw new OperationCanceledException();
                }
                else
                {
                    throw;
                }
            }

        }

        private class OpenIDTokenAcquirer : TokenAcquirer
        {
            public OpenIDTokenAcquirer(ProviderInfo serverInfo, string email)
                : base(serverInfo, "scope=openid")
            {
                // A null or empty email leaves _identifier null, so the login falls back to
                // AnyUser.
                if (!string.IsNullOrEmpty(email))
                {
                    _identifier = new UserIdentifier(email, UserIdentifierType.RequiredDisplayableId);
                }
            }
        }

        private class ADFSTokenAcquirer : TokenAcquirer
        {
            public ADFSTokenAcquirer(ProviderInfo serverInfo, string email)
                : base(serverInfo, null)
            {
                if (!string.IsNullOrEmpty(email))
                {
                    _identifier = new UserIdentifier(email, UserIdentifierType.RequiredDisplayableId);
                }
            }
        }
    }
}
