/*
 * Declares a string-returning callback delegate and two clipboard isolation modes, Merge and Full.
 */
namespace PelvaZa.Config
{
    using Xenocode.Client.Attributes;
    
    public delegate string ApplicationNameCallback();
    
    [RenameSymbol(false)]
    public enum ClipboardIsolationMode
    {
        Merge = 0, Full = 2
    }
}
