/*
 * Holds one isolation override: a target type, a path or value, and an isolation setting.
 * GetConfigIsolation maps the local setting onto the PelvaZa config enum. ToString writes the
 * numeric enum values separated by semicolons, with a separate form for windows. Parse reads three
 * semicolon fields back and returns null on any malformed input instead of throwing.
 */
using System;
using PelvaZa.Config;

namespace Braretro.Cmd.Isolation
{
    public class IsolationSettingOverride
    {
        public enum IsolateType
        {
            Unknown = 0,

            Kernel = 1,
            Pipe = 2,
            File = 3,

            Window = 6,
        }

        public enum IsolationSetting
        {
            No = 0,
            Merge = 1,

            Cow = 2,

            /// <summary>
            /// Shares the value 2 with Cow, so both names denote the same member and either may
            /// appear when the value is printed by name.
            /// </summary>
            WriteCopy = 2,

            Full = 3,
        }

        public IsolateType Type { get; set; }
        public string Value { get; set; }
        public IsolationSetting Isolation { get; set; }

        public IsolationSettingOverride(IsolateType t, string path, IsolationSetting iso)
        {
            this.Type = t;
            this.Value = path;
            this.Isolation = iso;
        }

	    public PelvaZa.Config.VirtualNodeIsolation GetConfigIsolation()
	    {
		    switch (Isolation)
		    {
			    // No falls through to Merge, so both map to the config's Merge.
			    case IsolationSetting.No:
			    case IsolationSetting.Merge:
				    return VirtualNodeIsolation.Merge;
			    // Also matches Cow, since it has the same underlying value.
			    case IsolationSetting.WriteCopy:
				    return VirtualNodeIsolation.WriteCopy;
			    case IsolationSetting.Full:
				    return VirtualNodeIsolation.Full;
			    // Reached for values outside the enum, for example a Parse of "3;p;7", because
			    // Enum.TryParse accepts undefined numeric strings.
			    default:
				    throw new ArgumentException("Unknown isolation setting: "+Isolation);
		    }
	    }

        public override string ToString()
        {
            if (this.Type == IsolateType.Window)
            {
                // inconsistent
                return String.Format("{0}://{1}:0", this.Type.ToString(), this.Value);
            }

            // Example: a File override for path p with Full isolation gives "3;p;3".
            return String.Format("{0};{1};{2}", (int) this.Type, this.Value, (int) this.Isolation);
        }

        public static IsolationSettingOverride Parse(string str)
        {
            // A value containing ';' produces more than three fields and is rejected.
            var fields = str.Split(';');
            if (fields.Length != 3)
            {
                return null;
            }
            IsolateType t;
            // This overload accepts either member names or numbers and matches names
            // case-sensitively.
            if (Enum.TryParse(fields[0], out t) == false )
            {
                return null;
            }
            var val = fields[1];
            IsolationSetting i;
            if ((Enum.TryParse(fields[2], out i) == false))
            {
                return null;
            }
            return new IsolationSettingOverride(t, val, i);
        }
    }
}
