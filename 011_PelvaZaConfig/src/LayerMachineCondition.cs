/*
 * Represents a layer condition that compares the machine's operating system architecture with a
 * fixed x86 or x64 value, using only the Equal operator. Test reads the architecture from
 * EnvironmentStats and returns false when it is unknown. Save writes the variable name and the
 * enum name as attributes, and Load parses that value attribute back into a new condition.
 */
using System;
using System.Xml;
namespace PelvaZa.Config
{
    using PelvaZa.Config.Properties;
    using Xenocode.Client.Attributes;
    public class LayerMachineCondition : LayerCondition
    {
        [RenameSymbol(false)]
        public enum MachineValue { x86 = 0, x64 = 1 }
        public const string Variable = "Machine";
        private MachineValue _val;
        /// <summary>
        /// The base always receives Operator.Equal. Any value outside the two enum members, which a
        /// cast can produce, throws ArgumentException.
        /// </summary>
        public LayerMachineCondition(MachineValue val) : base(Operator.Equal)
        {
            _val = val;
            switch (_val)
            {
                case MachineValue.x64:
                case MachineValue.x86:
                    break;
                default:
                    throw (new ArgumentException("MACHINE conditions only accept X86 and X64 values", "op"));
            }
        }
        public override string Name { get { return Variable; } }
        public override string Value { get { return _val.ToString(); } }
        public override System.Collections.Generic.List<Operator> SupportedOperators { get { return new System.Collections.Generic.List<Operator> { Operator.Equal }; } }
        public string Val { get { return _val.ToString(); } }
        public MachineValue MachineVal { get { return _val; } }
        public override bool Test(EnvironmentStats env)
        {
            if (env == null) throw (new ArgumentNullException("env"));
            if (env.Architecture == null) return false;
            // Every architecture value other than OSArchitecture.x86 counts as 64-bit. For
            // example, an x64 machine tested against an x64 condition yields true.
            return _Test(env.Architecture.Value != OSArchitecture.x86);
        }
        private bool _Test(bool fIsOS64Bit)
        {
            switch (_val)
            {
                case MachineValue.x64:
                    return fIsOS64Bit;
                case MachineValue.x86:
                    return !fIsOS64Bit;
                default:
                    throw(new Exception("MACHINE conditions only accept X86 and X64 values"));
            }               
        }
        public override void Save(XmlTextWriter writer)
        {
            writer.WriteAttributeString("variable", Variable);
            writer.WriteAttributeString("value", _val.ToString());
        }
        /// <summary>
        /// Enum.Parse is case-sensitive here, so "x64" loads but "X64" throws ArgumentException. A
        /// missing attribute gives null, which throws ArgumentNullException.
        /// </summary>
        public static LayerMachineCondition Load(Operator op, XmlTextReader reader)
        {
            string strVal = reader.GetAttribute("value");
            MachineValue machine = (MachineValue)Enum.Parse(typeof(MachineValue), strVal);                
            return new LayerMachineCondition(machine);
        }       
        /// <summary>
        /// Returns localized display text from resources, whereas Val and Value return the raw enum
        /// name.
        /// </summary>
        public static string GetMachineValueString (MachineValue machineValue)
        {
            switch (machineValue)
            {
                case MachineValue.x86:
                    return Resources.x86;
                case MachineValue.x64:
                    return Resources.x64;
                default:
                    throw new Exception("MACHINE conditions only accept X86 and X64 values");
            }
        }
        public override string ToString() 
        {
            // Uses the enum name, for example "architecture == x64".
            return "architecture == " + Val;
        }

    }
}
