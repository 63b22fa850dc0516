/*
 * Startup app record holding one app id, serialized to JSON under the name "appId".
 */
namespace Braretro.Cmd.Subscriptions;

using System.Runtime.Serialization;
using Newtonsoft.Json;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Properties;
using Braretro.Common.Utility;

[DataContract]
public class SubscriptionStartupApp
{
    [DataMember(Name = "appId")]
    public string AppId;
    public SubscriptionStartupApp(string appId)
    {
        AppId = appId;
    }
}
