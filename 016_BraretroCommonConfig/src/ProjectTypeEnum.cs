/*
 * Project kinds, numbered in declaration order, with Application as zero.
 */
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    [RenameSymbol(false)]
    public enum ProjectTypeEnum
    {
        Application, Component, Sandbox, BraretroApplication
    }
}
