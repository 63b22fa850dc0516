/*
 * Reads an SVM configuration and lists the images it depends on, skipping baked-in dependencies
 * and pinning each remaining image to the hash recorded in the configuration.
 */
using System.Collections.Generic;
using System.Linq;
using PelvaZa.Config;

namespace Braretro.Cmd.Images.Resolver
{
    public static class DependencyReader
    {
        public static IEnumerable<Image> GetDependenciesFromSvm(string path)
        {
            using (var conf = ConfigurationLoader.Get(path))
                return DependenciesOf(conf);
        }

        public static IEnumerable<Image> DependenciesOf(Configuration conf)
        {
            // Namespace and tag come from the parsed identifier. Only the hash is replaced, with
            // the one from the dependency entry.
            return conf.Dependencies.Where(d => !d.BakedIn).Select(d => new { d, name = Image.FromString(d.Identifier) })
                .Select(a => a.name.Update(a.name.Namespace, a.name.Tag, new Hash(a.d.HashHex)));
        }
    }
}
