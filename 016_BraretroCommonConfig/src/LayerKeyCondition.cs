using System;
using System.Collections.Generic;
using System.Xml;

namespace Braretro.Common.Config
{
    /// <summary>
    /// KEY testable.  Tests on keys are recursive - if do ever get an environment
    /// manager that can query the client actual key presence, then this would work
    /// in real time
    /// </summary>
    public class LayerKeyCondition : LayerCondition
    {
        public const string Variable = "KEY";

        readonly string _keyPath;

        public override string Name { get { return Variable; } }
        public override string Value { get { return _keyPath; } }

        public override List<LayerCondition.Operator> SupportedOperators
        {
            get { return Operators; }
        }

        public LayerKeyCondition(Operator op, string sKeyPath)
            : base(op)
        {
            _keyPath = sKeyPath;
            // The base constructor has already run with op before the empty-path check throws.
            if (string.IsNullOrEmpty(_keyPath)) throw new ArgumentException("The registry key path must be specified");
        }

        // without an environment monitor, no key condition matches
        public override bool Test(EnvironmentStats env)
        {
            // Both Exists and DoesNotExist evaluate to false, so a layer with this condition never
            // applies.
            return false; // nothing
        }

        public override void Save(XmlTextWriter writer)
        {
            writer.WriteAttributeString("variable", Variable);
            writer.WriteAttributeString("operator", Op.ToString());
            writer.WriteAttributeString("value", _keyPath);
        }

        /// <summary>
        /// A missing value attribute makes the constructor throw ArgumentException.
        /// </summary>
        public static new LayerKeyCondition Load(Operator op, XmlTextReader reader)
        {
            string value = reader.GetAttribute("value");
            return new LayerKeyCondition(op, value);
        }

        public override string ToString()
        {
            // Example: Exists("HKLM\Software") for op Exists and that path.
            return "" + Op + "(\"" + Value + "\")";
        }

        // in lexer order:
        public static readonly List<Operator> Operators = new List<LayerCondition.Operator>(new Operator[] 
        {
            Operator.Exists, Operator.DoesNotExist
        });


    }
}
