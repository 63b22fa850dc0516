using System;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
    public class LayerOSCondition : LayerCondition
    {
        /// <summary>
        /// Comparisons in _Test cast these members to int, so the declaration order must stay
        /// chronological; inserting a member out of order changes Less and Greater results, and
        /// renaming one breaks Load for XML saved under the old name.
        /// </summary>
        [Xenocode.Client.Attributes.RenameSymbol(false)]
        public enum OSValue
        {
            WinXP,
            Win2k3,
            Vista,
            Win7,
            Win8,
            Win81,
            Win10,
            Win11,
        }
        /// <summary>
        /// Should match the last member of OSValue, the value _Test also assigns to versions it
        /// does not recognize.
        /// </summary>
        public const OSValue LatestOsValue = OSValue.Win11;
        OSValue _val;

        /// <summary>
        /// Gets the name of the operand being tested against.
        /// </summary>
        /// <value>The name.</value>
        /// <remarks>This name is the "operand" part of the "operand, operator, value" triple.</remarks>
        public override string Name
        {
            get { return Variable; }
        }

        /// <summary>
        /// The value used in the condition
        /// </summary>
        public override string Value
        {
            get { return _val.ToString(); }
        }

        /// <summary>
        /// Gets the list of operators that are supported in this condition.
        /// </summary>
        public override List<Operator> SupportedOperators
        {
            get { return Operators; }
        }

        public const string Variable = "OS";
        /// <summary>
        /// Lists every operator that _Test handles.
        /// </summary>
        public static readonly List<Operator> Operators = new List<Operator>(new[] { Operator.Less, Operator.LessEqual, Operator.Equal, Operator.GreaterEqual, Operator.Greater, Operator.NotEqual });

        /// <summary>
        /// Creates a new LayerOSCondition object.
        /// </summary>
        public LayerOSCondition(Operator op, OSValue val) : base(op)
        {
            _val = val;
        }

        /// <summary>
        /// Tests the OS operand for the given argument.
        /// </summary>
        /// <param name="env">The argument against which to test the operand.</param>
        /// <returns>True if EnvironmentStats.OSVersion matches the condition.</returns>
        /// <exception cref="System.ArgumentNullException">EnvironmentStats argument is equal to null.</exception>
        public override bool Test(EnvironmentStats env)
        {
            if (env == null)
                throw new ArgumentNullException("env");
            // A missing version never matches, even for NotEqual, so an unknown OS is excluded
            // under every operator.
            if (env.OSVersion == null)
            {
                return false;
            }
            return _Test(env.OSVersion);
        }

        bool _Test(System.Version version)
        {
            OSValue osVal;
            // Maps the reported major.minor pair to an OSValue; build number only matters for
            // 10.0, where build 22000 and above counts as Win11 (e.g. 10.0.19045 is Win10,
            // 10.0.22631 is Win11). Any pair not listed here, including older releases, falls to
            // Win11.
            if (version.Major == 5 && version.Minor == 1)
                osVal = OSValue.WinXP;
            else if (version.Major == 5 && version.Minor == 2)
                osVal = OSValue.Win2k3;
            else if (version.Major == 6 && version.Minor == 0)
                osVal = OSValue.Vista;
            else if (version.Major == 6 && version.Minor == 1)
                osVal = OSValue.Win7;
            else if (version.Major == 6 && version.Minor == 2)
                osVal = OSValue.Win8;
            else if (version.Major == 6 && version.Minor == 3)
                osVal = OSValue.Win81;
            else if (version.Major == 10 && version.Minor == 0 && version.Build < 22000)
                osVal = OSValue.Win10;
            else if (version.Major == 10 && version.Minor == 0 && version.Build >= 22000)
                osVal = OSValue.Win11;
            else
                osVal = OSValue.Win11; // assume anything even more future is also Win11

            // Ordering operators compare enum positions, e.g. Win10 (6) >= Win7 (3) is true.
            switch (Op)
            {
                case Operator.Less:
                    return (int)osVal < (int)_val;
                case Operator.LessEqual:
                    return (int)osVal <= (int)_val;
                case Operator.Equal:
                    return osVal == _val;
                case Operator.GreaterEqual:
                    return (int)osVal >= (int)_val;
                case Operator.Greater:
                    return (int)osVal > (int)_val;
                case Operator.NotEqual:
                    return (osVal != _val);
                default:
                    // Reached only if Op holds an operator outside Operators.
                    throw new ArgumentException("OS Condition only accepts Less, LessThan, Equal, GreaterThan, Greater, or NotEqual operators.");
            }
        }

        /// <summary>
        /// Saves this layer condition to a file
        /// </summary>
        public override void Save(XmlTextWriter writer)
        {
            writer.WriteAttributeString("variable", Variable);
            writer.WriteAttributeString("operator", Op.ToString());
            // Writes the enum member name, which Load reads back with Enum.Parse; the localized
            // text from GetOSValueString is never written here.
            writer.WriteAttributeString("value", _val.ToString());
        }

        /// <summary>
        /// Returns the string version of this condition.
        /// </summary>
        public override string ToString()
        {
            // Uses the localized display name, so this text depends on the current resource
            // culture and is meant for display, not for reloading.
            return "os " + OperatorToString(Op) + " \"" + GetOSValueString(_val) + "\"";
        }

        /// <summary>
        /// Loads a LayerOSCondition object
        /// </summary>
        public static LayerOSCondition Load(Operator op, XmlTextReader reader)
        {
            string value = reader.GetAttribute("value");
            // Parsing ignores case, so "win7" and "Win7" both load. A missing or unknown value
            // attribute throws here instead of yielding a default.
            OSValue val = (OSValue)Enum.Parse(typeof(OSValue), value, true);
            return new LayerOSCondition(op, val);
        }

        /// <summary>
        /// Wraps an OSValue for display in lists, with an optional format string around its display
        /// name.
        /// </summary>
        public class OSValueItem
        {
            public OSValue OSValue
            {
                get { return _osValue; }
            }
            private readonly OSValue _osValue;
            private readonly string _sToStringFormat;

            public OSValueItem(OSValue osValue)
                : this(osValue, string.Empty)
            {
            }

            public OSValueItem(OSValue osValue, string sToStringFormat)
            {
                _osValue = osValue;
                _sToStringFormat = sToStringFormat;
            }

            public static explicit operator OSValueItem(OSValue os)
            {
                return new OSValueItem(os);
            }

            public override string ToString()
            {
                // The format gets the display name as argument {0}, e.g. "{0} or later" gives the
                // localized name followed by " or later".
                if (string.IsNullOrEmpty(_sToStringFormat))
                    return GetOSValueString(OSValue);
                else
                    return String.Format(_sToStringFormat, GetOSValueString(OSValue));
            }

            /// <summary>
            /// Determines whether the specified object is equal to the current object.
            /// </summary>
            /// <param name="obj">The object to compare with the current object.</param>
            public override bool Equals(object obj)
            {
                // Equality and the hash code use only the OS value, so two items with different
                // formats count as equal.
                OSValueItem osValueItem = obj as OSValueItem;
                if (osValueItem == null)
                    return false;
                return osValueItem._osValue == _osValue;
            }

            /// <summary>
            /// Returns a hash code for this instance.
            /// </summary>
            public override int GetHashCode()
            {
                return _osValue.GetHashCode();
            }
        }

        /// <summary>
        /// Every OSValue member needs a case here; a new member without one makes ToString throw.
        /// </summary>
        public static string GetOSValueString(OSValue osValue)
        {
            switch (osValue)
            {
                case OSValue.WinXP:
                    return Properties.Resources.WinXP;
                case OSValue.Win2k3:
                    return Properties.Resources.Win2k3;
                case OSValue.Vista:
                    return Properties.Resources.Vista;
                case OSValue.Win7:
                    return Properties.Resources.Win7;
                case OSValue.Win8:
                    return Properties.Resources.Win8;
                case OSValue.Win81:
                    return Properties.Resources.Win81;
                case OSValue.Win10:
                    return Properties.Resources.Win10;
                case OSValue.Win11:
                    return Properties.Resources.Win11;
                default:
                    throw new ArgumentException("Unknown value: " + osValue.ToString());
            }
        }
    }
}
