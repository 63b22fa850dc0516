/*
 * A layer condition on the runtime machine architecture, holding one MachineValue that is limited
 * to x86 or x64 and allowing only the equality operator. Test turns the environment's architecture
 * into a 64-bit flag and matches it against the stored value. Save and Load round-trip the value
 * as a "value" attribute beside a fixed "variable" attribute. GetMachineValueString gives a
 * display string from resources.
 */
using System;
using System.Xml;
using Braretro.Common.Utility;

namespace PelvaZa.Config
{
	public class LayerMachineRuntimeCondition : LayerCondition
	{
		public const string Variable = "MachineRuntime";

		readonly LayerMachineCondition.MachineValue _val;

		public LayerMachineRuntimeCondition(LayerMachineCondition.MachineValue val) : base(Operator.Equal)
		{
			_val = val;
			// Every other MachineValue is rejected here, so _Test and the other switches only ever
			// meet x86 or x64.
			switch (_val)
			{
				case LayerMachineCondition.MachineValue.x86:
				case LayerMachineCondition.MachineValue.x64:
					break;
				default:
					throw (new ArgumentException("MACHINE conditions only accept X86 and X64 values", "op"));
			}
		}

		public override string Name { get { return Variable; } }
		public override string Value { get { return _val.ToString(); } }
		public override System.Collections.Generic.List<Operator> SupportedOperators { get { return new System.Collections.Generic.List<Operator> { Operator.Equal }; } }
		public string Val
		{
			get
			{
				return _val.ToString();
			}
		}

		public LayerMachineCondition.MachineValue MachineVal
		{
			get
			{
				return _val;
			}
		}

		public override bool Test(EnvironmentStats env)
		{
			if(env==null)
			{
				throw new ArgumentNullException("env");
			}
			// An unknown architecture never satisfies the condition, whichever value is stored.
			if (env.Architecture == null)
			{
				return false;
			}
			// Any architecture other than x86 counts as 64-bit, so an x64 condition matches every
			// non-x86 OS.
			return (_Test(env.Architecture.Value != OSArchitecture.x86));
		}


		private bool _Test(Boolean fIsOS64Bit)
		{
			switch (_val)
			{
				case LayerMachineCondition.MachineValue.x64:
					return fIsOS64Bit;

				case LayerMachineCondition.MachineValue.x86:
					return !fIsOS64Bit;

				default:
					throw (new Exception("MACHINE conditions only accept X86 and X64 values"));
			}
		}

		public override void Save(XmlTextWriter writer)
		{
			writer.WriteAttributeString("variable", Variable);
			writer.WriteAttributeString("value", _val.ToString());
		}

		public static LayerMachineRuntimeCondition Load(Operator op, XmlTextReader reader)
		{
			string sValue = reader.GetAttribute("value");
			// Enum.Parse is case-sensitive and throws on a missing or unrecognised value. A parsed
			// value other than x86 or x64 is then rejected by the constructor.
			LayerMachineCondition.MachineValue val = (LayerMachineCondition.MachineValue)Enum.Parse(typeof(LayerMachineCondition.MachineValue), sValue);
			return new LayerMachineRuntimeCondition(val);
		}

		public static String GetMachineValueString(LayerMachineCondition.MachineValue machineValue)
		{
			switch (machineValue)
			{
				case LayerMachineCondition.MachineValue.x86:
					return Properties.Resources.x86;

				case LayerMachineCondition.MachineValue.x64:
					return Properties.Resources.x64;

				default:
					throw (new Exception("MACHINE conditions only accept X86 and X64 values"));
			}
		}

		public override string ToString()
		{
			return "runtime_architecture == " + Val;
		}
	}
}
