// Stand-in for the obfuscator's RenameSymbol attribute (outside code that isn't here).
// It only marks a symbol; nothing reads it at run time.
using System;

namespace Xenocode.Client.Attributes;

[AttributeUsage(AttributeTargets.All, Inherited = false)]
public sealed class RenameSymbolAttribute : Attribute
{
    public RenameSymbolAttribute(bool rename)
    {
        Rename = rename;
    }

    public bool Rename { get; }

    public bool Inherit { get; set; }
}
