/*
 * Holds a JSON reply with requiredLevel and upgradeUrl, parsed by Newtonsoft.Json; fields the JSON
 * leaves out stay at 0 and null.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Braretro.Cmd.DRM
{
    [DataContract]
    public class PaymentRequiredResponse
    {
        [DataMember(Name = "requiredLevel")]
        public int requiredLevel = 0;

        [DataMember(Name = "upgradeUrl")]
        public string upgradeUrl = null;

        public static PaymentRequiredResponse FromJson(string jsonString)
        {
            return JsonConvert.DeserializeObject<PaymentRequiredResponse>(jsonString);
        }
    }
}
