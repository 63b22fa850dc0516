/*
 * Models the skin driver, a special image that carries a container color instead of file layers.
 * IsDriver recognizes its namespace and name, and the constructor turns the argument text into a
 * Win32 color value. When the color text cannot be parsed, the default color stays in place and
 * the error is logged. The print overrides show the driver by its color text rather than by name
 * and hash.
 */
using System;
using System.Drawing;
using Braretro.Common.Logging;

namespace Braretro.Cmd.Images
{
    public class DriverImage : Image
    {
        public static readonly string SkinDriverAlias = "skin";
        public static readonly string SkinDriverName = "skindriver";
        public static readonly string SkinDriverNamespace = Namespace.Global;

        public const uint SkinColorDefault = 0xFF000000;

        /// <summary>
        /// The namespace may be null, empty or the global namespace in any letter case, but the
        /// name must exactly match the full name or the alias, case-sensitively.
        /// </summary>
        public static bool IsDriver(string ns, string name)
        {
            return (string.IsNullOrEmpty(ns) || ns.Equals(SkinDriverNamespace, StringComparison.OrdinalIgnoreCase))
                && (name == SkinDriverName || name == SkinDriverAlias);
        }

        public string SkinColorString = "";
        public uint SkinColor = SkinColorDefault;

        /// <summary>
        /// The name argument is not used; the base always receives the fixed skin driver namespace
        /// and name.
        /// </summary>
        public DriverImage(Name name, Release release, Hash hash, string args) : base(SkinDriverNamespace, SkinDriverName, release, hash, args)
        {
            string color = args;
            if (color != null)
            {
                try
                {
                    // FromHtml accepts hex forms such as "#FF0000" and named colors; invalid text
                    // throws and ends up in the catch below.
                    var c = ColorTranslator.FromHtml(color);

                    // ToWin32 packs the color as 0x00BBGGRR, so "#FF0000" gives 0x000000FF and the
                    // alpha byte of the default is not kept.
                    var baseColor = (uint)ColorTranslator.ToWin32(c);
                    SkinColor = baseColor;
                    SkinColorString = color;
                }
                catch (Exception ex)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.VisibleError, "Exception while converting color: {0}\n{1}", ex.Message, ex.StackTrace);
                }
            }
        }

        public override string PrintIdentifier(TagDisplay tagDisplay = TagDisplay.Trimmed, bool includeHash = true)
        {
            // SkinColorString starts as "", so this branch is taken unless the field has been set
            // to null.
            if (SkinColorString != null)
            {
                return $"skin({SkinColorString})";
            }
            return base.PrintIdentifier(tagDisplay, includeHash);
        }

        public override string PrintNameTag(TagDisplay tagDisplay = TagDisplay.Trimmed)
        {
            return PrintIdentifier();
        }

        public override string GetTypeString()
        {
            return "driver";
        }
    }
}
