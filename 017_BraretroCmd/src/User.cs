using System;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Braretro.Cmd
{
    /// <summary>
    /// The saved login: who logged in to which Hub domain, when, with which ticket and, for an API
    /// key login, the key that mints the next ticket. Kept as JSON in the profile's user file.
    /// </summary>
    [DataContract]
    public class User
    {
        [DataMember(Name = "domain")] public Uri Domain { get; private set; }
        [DataMember(Name = "username")] public string Username { get; private set; }
        [DataMember(Name = "ticket")] public string Ticket { get; private set; }
        [DataMember(Name = "created")] public DateTime Created { get; private set; }
        [DataMember(Name = "apiKey", EmitDefaultValue = false)] public string ApiKey { get; private set; }

        public User(Uri domain, string username, string ticket, DateTime created, string apiKey = null)
        {
            Domain = domain;
            Username = username;
            Ticket = ticket;
            Created = created;
            ApiKey = apiKey;
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(this));
        }

        public static User Load(string path)
        {
            return JsonConvert.DeserializeObject<User>(File.ReadAllText(path));
        }
    }
}
