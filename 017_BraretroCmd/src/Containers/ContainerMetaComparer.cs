/*
 * Compares container metadata records in three ways: by the ordered input image names, by
 * container name ignoring case, or by the ordered namespace-and-name of their input images. It
 * also wraps a record in a key object whose equality combines the name and repository checks, so
 * the record can act as a key in hashed collections. Every sequence comparison is order-sensitive,
 * so the same images listed in a different order count as different.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Images;

namespace Braretro.Cmd.Containers
{
    public static class ContainerMetaComparer
    {
        public static bool IsSameInputImages(ContainerMeta c, ContainerMeta meta)
        {
            // SequenceEqual needs the same count and the same order; with lists [a, b] and [b, a]
            // it returns false.
            return c.InputImageNames.SequenceEqual(meta.InputImageNames);
        }

        public static bool IsSameName(ContainerMeta c, string name)
        {
            return _AreEquivalent(c.Name, name);
        }

        public static NameInputImagesId SameNameInputImagesKey(ContainerMeta c)
        {
            return new NameInputImagesId(c);
        }

        public static bool IsSameInputRepos(ContainerMeta c, ContainerMeta meta)
        {
            return IsSameInputRepos(c, meta.InputImages());
        }

        /// <summary>
        /// Only NamespaceAndName is compared, so images that match there but differ in any other
        /// part still count as the same repository.
        /// </summary>
        public static bool IsSameInputRepos(ContainerMeta meta, IEnumerable<Image> images)
        {
            var names1 = images.Select(i => i.NamespaceAndName);
            var names2 = meta.InputImages().Select(i => i.NamespaceAndName);
            return names1.SequenceEqual(names2);
        }

        static bool _AreEquivalent(string x, string y)
        {
            // Null and empty names count as equal, so a container with no name matches a lookup
            // for either null or "".
            if (string.IsNullOrEmpty(x) && string.IsNullOrEmpty(y))
                return true;
            return string.Equals(x, y, StringComparison.InvariantCultureIgnoreCase);
        }

        public class NameInputImagesId
        {
            readonly ContainerMeta _container;

            public NameInputImagesId(ContainerMeta container)
            {
                _container = container;
            }

            protected bool Equals(NameInputImagesId other)
            {
                // Both conditions must hold: the names must match ignoring case, and the input
                // repositories must match in order.
                return IsSameName(_container, other._container.Name) && IsSameInputRepos(_container, other._container);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj))
                    return false;
                if (ReferenceEquals(this, obj))
                    return true;
                if (obj.GetType() != GetType())
                    return false;
                return Equals((NameInputImagesId)obj);
            }

            /// <summary>
            /// The hash uses only the name, folded for case, which fits the name half of Equals.
            /// Records with equal names but different repositories share a hash and are told apart
            /// by Equals. A null or empty name hashes to 0, which fits _AreEquivalent treating
            /// those two as equal.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    return ((!string.IsNullOrEmpty(_container.Name) ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(_container.Name) : 0) * 397);
                }
            }
        }
    }
}
