namespace Braretro.Common.Shared
{
    ///<summary>Provides an credential object for anonymous file syncing.</summary>
    public class AnonymousCredential : Credential
    {
        ///<summary>User name for anonymous sync.</summary>
        public const string AnonymousUserName = "Anonymous";
        ///<summary>Uses the specified server and "Anonymous" as the user name.</summary>
        ///<param name="server">Server URL</param>        
        public AnonymousCredential(ServiceTopology server)
            : base(server, AnonymousUserName, /* bProxy */ false)
        {
        }
    }
}
