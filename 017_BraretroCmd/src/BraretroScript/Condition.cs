/*
 * Models script conditions as objects whose Evaluate returns true or false. StaticCondition wraps
 * a fixed value, BooleanCondition only holds two operand conditions for subclasses to combine, and
 * HostHasCondition checks the machine the code runs on against a "type:value" text. Host checks
 * run on every Evaluate call, not when the object is built, and malformed or unknown text surfaces
 * as an exception from Evaluate rather than from the constructor.
 */
using System;
using Braretro.Common.Utility;

namespace Braretro.Cmd.BraretroScript
{
    public abstract class Condition
    {
        public abstract bool Evaluate();
    }

    public class StaticCondition : Condition
    {
        readonly bool _condition;
        public StaticCondition(bool condition)
        {
            _condition = condition;
        }

        public override bool Evaluate()
        {
            return _condition;
        }
    }

    /// <summary>
    /// Adds no Evaluate of its own; a subclass decides how Condition1 and Condition2 are joined.
    /// </summary>
    public abstract class BooleanCondition : Condition
    {
        protected Condition Condition1 { get; private set; }
        protected Condition Condition2 { get; private set; }

        public BooleanCondition(Condition condition1, Condition condition2) 
        {
            Condition1 = condition1;
            Condition2 = condition2;
        }
    }

    public class HostHasCondition : Condition
    {
        private string _condition;

        public HostHasCondition(string condition)
        {
            _condition = condition;
        }

        /// <summary>
        /// Example: "OS:Windows7" splits into "OS" and "Windows7", both lowercased for matching,
        /// and is true when the OS version is 6.1.
        /// </summary>
        public override bool Evaluate()
        {
            var conditionSplit = _condition.Split(':');
            // Exactly one colon is allowed: "os" gives one part and "os:a:b" three, and both
            // throw.
            if (conditionSplit.Length != 2)
            {
                throw new Exception("invalid condition");
            }

            var conditionType = conditionSplit[0];
            var conditionValue = conditionSplit[1];

            switch(conditionType.ToLower())
            {
                case "os":
                    var osVersion = Environment.OSVersion.Version;
                    switch(conditionValue.ToLower())
                    {
                        case "windowsxp":
                        case "windows2003":
                            // XP and Server 2003 share this test, so either name is true for any
                            // 5.x version with a minor number above 0.
                            if (osVersion.Major == 5)
                            {
                                return (osVersion.Minor > 0);
                            }
                            return false;

                        case "windowsvista":
                        case "windows2008":
                            // From here each pair of names maps to one version: Vista and 2008 to
                            // 6.0, 7 and 2008 R2 to 6.1, 8 and 2012 to 6.2, 8.1 and 2012 R2 to
                            // 6.3; windows10 alone checks 10.0.
                            if (osVersion.Major == 6)
                            {
                                return (osVersion.Minor == 0);
                            }
                            return false;

                        case "windows7":
                        case "windows2008r2":
                            if (osVersion.Major == 6)
                            {
                                return (osVersion.Minor == 1);
                            }
                            return false;

                        case "windows8":
                        case "windows2012":
                            if (osVersion.Major == 6)
                            {
                                return (osVersion.Minor == 2);
                            }
                            return false;

                        case "windows8.1":
                        case "windows2012r2":
                            if (osVersion.Major == 6)
                            {
                                return (osVersion.Minor == 3);
                            }
                            return false;

                        case "windows10":
                            if (osVersion.Major == 10)
                            {
                                return (osVersion.Minor == 0);
                            }
                            return false;
                        default:
                            break;
                    }
                    // A known os type with an unlisted value throws instead of returning false.
                    throw new Exception("invalid os value");

                case "architecture":
                    switch(conditionValue.ToLower())
                    {
                        case "x86":
                            // x86 is true exactly when x64 is false, so the two values always give
                            // opposite results.
                            return (!Util.IsOS64Bit);
                        case "x64":
                            return (Util.IsOS64Bit);
                        default:
                            break;
                    }
                    throw new Exception("invalid architecture value");

                default:
                    break;
            }
            // Reached only for a type other than os or architecture.
            throw new Exception("invalid condition type");
        }
    }
}
