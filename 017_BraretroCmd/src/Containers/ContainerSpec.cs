/*
 * Pairs a container name and hash id, held by the NamedId base, with an optional sandbox string,
 * and compares specs by all three; Parse turns a single string into a spec through NamedId.Parse.
 */
using System;
using System.Linq;
using Braretro.Cmd.Images;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Containers
{
    public class ContainerSpec : NamedId
    {
        public readonly string Sandbox;
        
        public ContainerSpec(ContainerName name, Hash id, string sandbox = null) : base(name, id)
        {
            Sandbox = sandbox;
        }

        public ContainerSpec(string name, string id, string sandbox = null) : this((ContainerName) ContainerName.Parse(name), new Hash(id), sandbox)
        {
        }

        public static Return<ContainerSpec> Parse(string specAsString)
        {
            // Parsing yields only a name and id, so a parsed spec always has a null sandbox.
            return NamedId.Parse(specAsString, Resources.Container_InvalidName1)
                .Select(parsed => new ContainerSpec((ContainerName) ContainerName.Parse((string) parsed.Name), parsed.Id));
        }

        public static bool IsValidId(string id)
        {
            return Hash.IsValidHash(id);
        }

        protected bool Equals(ContainerSpec other)
        {
            return base.Equals(other) && string.Equals(Sandbox, other.Sandbox);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type matching keeps a subclass instance from ever equalling a plain
            // ContainerSpec with the same fields.
            if (obj.GetType() != GetType()) return false;
            return Equals((ContainerSpec) obj);
        }

        public override int GetHashCode()
        {
            // A null sandbox adds 0, so two specs with null sandboxes and equal base values hash
            // alike, as Equals requires.
            return base.GetHashCode() ^ (Sandbox != null ? Sandbox.GetHashCode() : 0);
        }
    }
}
