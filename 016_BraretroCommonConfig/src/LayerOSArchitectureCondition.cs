/*
 * Condition that matches the operating system's bitness against x86 or x64, always with the Equal
 * operator. It reuses the MachineValue enum from LayerAppArchitectureCondition and is stored as
 * variable and value attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Braretro.Common.Config
{
public class LayerOSArchitectureCondition : LayerCondition
    {
        public const string Variable = "OSARCHITECTURE";

        public static readonly List<LayerCondition.Operator> Operators = new List<LayerCondition.Operator>
            (
                new LayerCondition.Operator[] 
                    {
                        LayerCondition.Operator.Equal 
                    }
            );

        private LayerAppArchitectureCondition.MachineValue _val;

        public override string Name { get { return Variable; } }
        public override string Value { get { return _val.ToString(); } }
        public LayerAppArchitectureCondition.MachineValue Architecture { get { return _val; } }

        public override List<Operator> SupportedOperators
        {
            get
            {
                return Operators;
            }
        }

        /// <summary>
        /// The operator is fixed to Equal. Any architecture other than x86 or x64 throws
        /// ArgumentException, so later switches on _val only ever see those two.
        /// </summary>
        public LayerOSArchitectureCondition(LayerAppArchitectureCondition.MachineValue val) : base(LayerCondition.Operator.Equal)
        {
            _val = val;
            switch (_val)
            {
                case LayerAppArchitectureCondition.MachineValue.x86:
                case LayerAppArchitectureCondition.MachineValue.x64:
                    break;

                default:
                    throw new ArgumentException("MACHINERUNTIME conditions only accept X86 and X64 values", "op");
            }
        }

        public override bool Test(EnvironmentStats env)
        {
            if (env == null)
                throw new ArgumentNullException("env");

            // When the environment does not know the OS bitness, neither architecture matches.
            if (!env.IsOS64Bit.HasValue)
                return false;

            switch (_val)
            {
                case LayerAppArchitectureCondition.MachineValue.x86:
                    // x86 matches a 32-bit OS: when IsOS64Bit is false, this returns true.
                    return !env.IsOS64Bit.GetValueOrDefault();

                case LayerAppArchitectureCondition.MachineValue.x64:
                    return env.IsOS64Bit.GetValueOrDefault();

                default:
                    throw new ArgumentException("MACHINERUNTIME conditions only accept X86 and X64 values");
            }
        }

        /// <summary>
        /// No operator attribute is written, because the constructor supplies Equal when the
        /// condition is read back.
        /// </summary>
        public override void Save(System.Xml.XmlTextWriter writer)
        {
            writer.WriteAttributeString("variable", Variable);
            writer.WriteAttributeString("value", _val.ToString());
        }

        /// <summary>
        /// Parsing ignores case, so "X64" and "x64" both give x64. A missing value attribute or an
        /// unknown name makes Enum.Parse throw, and the constructor rejects any other enum member.
        /// </summary>
        public static LayerOSArchitectureCondition Load(Operator op, XmlTextReader reader)
        {
            var val = reader.GetAttribute("value");
            return new LayerOSArchitectureCondition((LayerAppArchitectureCondition.MachineValue)Enum.Parse(typeof(LayerAppArchitectureCondition.MachineValue), val, true));
        }

        /// <summary>
        /// Maps the two supported architectures to resource strings. Any other value throws
        /// ArgumentException.
        /// </summary>
        public static string GetMachineValueString(LayerAppArchitectureCondition.MachineValue machineValue)
        {
            switch (machineValue)
            {
                case LayerAppArchitectureCondition.MachineValue.x86:
                    return Properties.Resources.x86;
                case LayerAppArchitectureCondition.MachineValue.x64:
                    return Properties.Resources.x64;
                default:
                    throw new ArgumentException("MACHINE conditions only accept X86 and X64 values");
            }
        }

        public override string ToString()
        {
            // For x64 this yields "os architecture is x64", built from the enum name rather than
            // the resource string.
            return "os architecture is " + Value;
        }
    }
}
