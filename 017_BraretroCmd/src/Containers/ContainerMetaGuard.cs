/*
 * Saves the wrapped container metadata back to its storage when disposed, so a using block around
 * changes persists them on exit, even when an exception leaves the block.
 */
using System;

namespace Braretro.Cmd.Containers
{
    public class ContainerMetaGuard : IDisposable
    {
        ContainerStorage _containerStorage;
        ContainerMeta _container;

        public ContainerMetaGuard(ContainerStorage containerStorage, ContainerMeta container)
        {
            _containerStorage = containerStorage;
            _container = container;
        }

        public void Dispose()
        {
            _containerStorage.Save(_container);
        }
    }
}
