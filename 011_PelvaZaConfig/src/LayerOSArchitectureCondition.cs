/*
 * Represents a layer condition that holds when the machine's OS architecture equals a fixed value.
 * Only x86, x64 and Arm64 can be stored, only the Equal operator is offered, and Test compares the
 * stored value with the architecture in an EnvironmentStats. Save writes the variable name and the
 * value as attributes, and Load parses that value back into a new condition.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PelvaZa.Config.Properties;

namespace PelvaZa.Config
{
    public class LayerOSArchitectureCondition : LayerCondition
    {
        //==================================
        // Class Member Variables

        /// <summary>
        /// Condition matching name for OS architecture conditions
        /// </summary>
        public const string Variable = "OSARCHITECTURE";

        /// <summary>
        /// The single operator that SupportedOperators reports for this condition.
        /// </summary>
        public static readonly List<Operator> Operators = new List<Operator> { Operator.Equal };

        //==================================
        // Member Variables

        OSArchitecture _val; // value to match for this condition


        //==================================
        // Object Life Cycle

        /// <summary>
        /// Initializes a new instance of the LayerOSArchitectureCondition class.
        /// </summary>
        public LayerOSArchitectureCondition(OSArchitecture val) : base(Operator.Equal)
        {
            _val = val;

            // Any other enum value, including a number cast to OSArchitecture, is rejected here,
            // so later switches on _val see only these three.
            switch (_val)
            {
                case OSArchitecture.x86: break;
                case OSArchitecture.x64: break;
                case OSArchitecture.Arm64: break;
                default:
                    throw new ArgumentException("MACHINERUNTIME conditions only accept x86, x64, and Arm64 values", "op");
            }
        }

        //==================================
        // Abstract Property Overrides

        public override string Name
        {
            get { return Variable; }
        }

        public override string Value
        {
            // Enum.ToString gives "x86", "x64" or "Arm64", the same text that Save writes and Load
            // parses.
            get { return _val.ToString(); }
        }

        public override List<Operator> SupportedOperators
        {
            get { return Operators; }
        }

        //==================================
        // Property Overrides

        public OSArchitecture Architecture
        {
            get { return _val; }
        }

        //==================================
        // Methods

        /// <summary>
        /// Tests to see if environment machine runtime matches flag
        /// </summary>
        public override bool Test(EnvironmentStats env)
        {
            if (env == null)
            {
                throw new ArgumentNullException("env");
            }

            // An environment with no known architecture never matches, whatever value this
            // condition holds.
            OSArchitecture? environmentOSArchitecture = env.Architecture;
            if (!environmentOSArchitecture.HasValue)
            {
                return false;
            }

            switch (_val)
            {
                case OSArchitecture.x64: return (environmentOSArchitecture == OSArchitecture.x64);
                case OSArchitecture.x86: return (environmentOSArchitecture == OSArchitecture.x86);
                case OSArchitecture.Arm64: return (environmentOSArchitecture == OSArchitecture.Arm64);
                default: throw new ArgumentException("MACHINERUNTIME conditions only accept x86, x64, and Arm64 values");
            }
        }

        public override void Save(XmlTextWriter writer)
        {
            // name the value
            writer.WriteAttributeString("variable", Variable);

            // and the value
            writer.WriteAttributeString("value", _val.ToString());
        }

        /// <summary>
        /// The condition is always built with Equal, whatever op is passed. Parsing ignores case,
        /// so "X64" or "arm64" both work. A missing value attribute makes Enum.Parse throw, and an
        /// undefined number such as "7" parses but is then rejected by the constructor.
        /// </summary>
        public static LayerOSArchitectureCondition Load(LayerCondition.Operator op, XmlTextReader reader)
        {
            string val = reader.GetAttribute("value");
            OSArchitecture value = (OSArchitecture)Enum.Parse(typeof(OSArchitecture), val, true);

            return new LayerOSArchitectureCondition(value);
        }

        /// <summary>
        /// Gets the user-visible text for a machine value.
        /// </summary>
        /// <param name="machineValue">machine value</param>
        /// <returns>user-visible text</returns>
        public static string GetMachineValueString(OSArchitecture machineValue)
        {
            // The x86 and x64 text comes from the resource strings, while Arm64 uses fixed text;
            // any other value throws ArgumentException.
            switch (machineValue)
            {
                case OSArchitecture.x86: return Resources.x86;
                case OSArchitecture.x64: return Resources.x64;
                case OSArchitecture.Arm64: return "ARM64";
                default: throw new ArgumentException("MACHINE conditions only accept X86 and X64 values");
            }
        }

        public override string ToString()
        {
            // For example, an x64 condition prints "os architecture is x64".
            return "os architecture is " + Value;
        }
    }
}
