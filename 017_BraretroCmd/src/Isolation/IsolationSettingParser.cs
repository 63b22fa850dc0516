/*
 * Parses isolation text of the form level[+option] into an IsolationSetting and renders settings
 * back as lowercase command words or capitalised display names. FromString strips and validates an
 * optional suffix after the first '+', then matches the rest case-insensitively against the known
 * levels, falling back to a caller-supplied default or to a failure result. IsolationSetting pairs
 * a level with an option and compares by both fields. The two extension classes supply the
 * per-enum strings that ToFriendlyString and ToDisplayString join.
 */
using System;
using System.CodeDom;
using Braretro.Cmd.Properties;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Isolation
{
    public static class IsolationSettingParser
    {
        public const string MergeUserOption = "merge-user";

        /// <summary>
        /// Null and empty input both mean full isolation. Examples: "write-copy+merge-user" gives
        /// WriteCopy with MergeUser; "merge+x" fails on the option before the level is examined;
        /// "bogus" with a Merge default logs and returns Merge.
        /// </summary>
        public static Return<IsolationSetting> FromString(string s, IsolationLevel? defaultValue = null)
        {
            if (s == null)
            {
                s = "";
            }

            IsolationOption options = IsolationOption.None;
            // Only the first '+' splits, and everything after it must equal merge-user, so
            // "full+merge-user+x" fails.
            var plusIndex = s.IndexOf('+');
            if (plusIndex != -1)
            {
                var secondPart = s.Substring(plusIndex + 1);
                if (secondPart.CaseInsensitiveEquals(MergeUserOption))
                {
                    options = IsolationOption.MergeUser;
                }
                else
                {
                    return Return.Failed(Resources.InvalidIsolateOption1, secondPart);
                }
                s = s.Substring(0, plusIndex);
            }

            // Tested after the suffix is removed, so a bare "+merge-user" yields Full with
            // MergeUser.
            if (String.IsNullOrEmpty(s) || s.CaseInsensitiveEquals("full"))
            {
                return new IsolationSetting(IsolationLevel.Full , options);
            }

            // Here the whole level text is merge-user, read as Full plus the option regardless of
            // any suffix.
            if (s.CaseInsensitiveEquals(MergeUserOption))
            {
                // Backwards compatability.
                return new IsolationSetting(IsolationLevel.Full, IsolationOption.MergeUser);
            }

            if (s.CaseInsensitiveEquals("write-copy"))        
            {
                return new IsolationSetting(IsolationLevel.WriteCopy , options);
            }

            if (s.CaseInsensitiveEquals("merge"))
            {
                return new IsolationSetting(IsolationLevel.Merge, options);
            }

            // The default applies only to an unrecognised non-empty level, and it keeps the option
            // already parsed.
            if (defaultValue != null)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Debug,
                    "Unknow isolation level: {0}. Using default value: {1}", s,
                    defaultValue.Value.ToFriendlyString());
                return new IsolationSetting(defaultValue.Value, options);
            }

            return Return.Failed(Resources.InvalidIsolateLevel1, s);
        }
    }

    public class IsolationSetting
    {
        public IsolationSetting(IsolationLevel isolationLevel, IsolationOption isolationOption = IsolationOption.None)
        {
            IsolationLevel = isolationLevel;
            IsolationOption = isolationOption;
        }

        /// <summary>
        /// Casting keeps the numeric values, so the output-option enums must number their members
        /// the same way as these enums.
        /// </summary>
        public IsolationSetting(BraretroExeOutputOptions.IsolationLevel level, BraretroExeOutputOptions.IsolationOption options)
        {
            IsolationLevel = (IsolationLevel)level;
            IsolationOption = (IsolationOption)options;
        }

        public IsolationLevel IsolationLevel { get; set; }
        public IsolationOption IsolationOption { get; set; }

        /// <summary>
        /// XOR of both field hashes; Equals compares the same two fields, so settings that compare
        /// equal also hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 0;
            hashCode ^= IsolationLevel.GetHashCode();
            hashCode ^= IsolationOption.GetHashCode();
            return hashCode;
        }

        /// <summary>
        /// A null argument raises NullReferenceException, since its fields are read without a
        /// check.
        /// </summary>
        public bool Equals(IsolationSetting settings)
        {
            return settings.IsolationLevel == IsolationLevel &&
                   settings.IsolationOption == IsolationOption;
        }

        public string ToFriendlyString()
        {
            // Example: WriteCopy with MergeUser gives "write-copy+merge-user", the same form
            // FromString reads.
            var opt = IsolationOption != IsolationOption.None ? "+" + IsolationOption.ToFriendlyString() : "";
            return IsolationLevel.ToFriendlyString() + opt;
        }

        public string ToDisplayString()
        {
            // Same shape with capitalised names, for example "Full+Merge-User".
            var option = IsolationOption != IsolationOption.None ? "+" + IsolationOption.ToDisplayString() : "";
            return IsolationLevel.ToDisplayString() + option;
        }

        /// <summary>
        /// Builds a new instance on every read, so a caller changing its settable properties
        /// affects no other caller.
        /// </summary>
        public static IsolationSetting Default
        {
            get
            {
                return new IsolationSetting(IsolationLevel.Full, IsolationOption.None);
            }
        }
    }

    public static class IsolationLevelExtensions
    {
        public static string ToFriendlyString(this IsolationLevel me)
        {
            switch (me)
            {
                case IsolationLevel.Full:
                    return "full";
                case IsolationLevel.WriteCopy:
                    return "write-copy";
                case IsolationLevel.Merge:
                    return "merge";
            }
            // Any other level gives null, which concatenates as an empty string in the settings'
            // string methods.
            return null;
        }

        public static string ToDisplayString(this IsolationLevel me)
        {
            switch (me)
            {
                case IsolationLevel.Full:
                    return "Full";
                case IsolationLevel.WriteCopy:
                    return "Write-Copy";
                case IsolationLevel.Merge:
                    return "Merge";
            }
            return null;
        }
    }

    public static class IsolationOptionExtensions
    {
        public static string ToFriendlyString(this IsolationOption me)
        {
            switch (me)
            {
                case IsolationOption.MergeUser:
                    return IsolationSettingParser.MergeUserOption;
            }
            // Any option other than MergeUser, None included, gives null; IsolationSetting calls
            // these only when the option is not None.
            return null;
        }

        public static string ToDisplayString(this IsolationOption me)
        {
            switch (me)
            {
                case IsolationOption.MergeUser:
                    return "Merge-User";
            }
            return null;
        }
    }
}
