using System;
using Braretro.Cmd.Images;

namespace Braretro.Cmd.Subscriptions
{
    /// <summary>
    /// Names a device key by the hub domain, namespace and user it was made for; its text form,
    /// "domain/namespace/user", is what --device-key-id carries.
    /// </summary>
    public sealed class DeviceKeyId
    {
        public readonly string Domain;
        public readonly Namespace Namespace;
        public readonly string User;

        public DeviceKeyId(string domain, Namespace ns, string user)
        {
            Domain = domain;
            Namespace = ns ?? Namespace.Unspecified;
            User = user;
        }

        public static Return<DeviceKeyId> FromString(string text)
        {
            var parts = (text ?? "").Split('/');
            if (parts.Length != 3)
            {
                return Return.Failed("Invalid device key id '{0}': expected domain/namespace/user", text);
            }
            var ns = parts[1].Length == 0 ? Return.Success(Namespace.Unspecified) : Namespace.Parse(parts[1], "namespace");
            if (ns.IsFailure)
            {
                return ns.AsFailed();
            }
            return new DeviceKeyId(parts[0], ns.Value, parts[2]);
        }

        public override string ToString()
        {
            return Domain + "/" + (Namespace.IsUnspecified ? "" : (string)Namespace) + "/" + User;
        }

        public override bool Equals(object obj)
        {
            var other = obj as DeviceKeyId;
            return other != null && string.Equals(Domain, other.Domain, StringComparison.OrdinalIgnoreCase)
                && Namespace.Equals(other.Namespace) && string.Equals(User, other.User, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return (Domain ?? "").ToLowerInvariant().GetHashCode() ^ Namespace.GetHashCode() ^ (User ?? "").ToLowerInvariant().GetHashCode();
        }
    }
}
