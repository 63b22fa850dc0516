/*
 * A layer condition that tests for a registry key path, with Exists and DoesNotExist as its only
 * operators. It is written to XML as variable, operator and value attributes, and read back by
 * Load.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
    public class LayerKeyCondition : LayerCondition
    {
        public const string Variable = "KEY";
        /// <summary>
        /// The operators this condition accepts. SupportedOperators returns this shared list.
        /// </summary>
        public static readonly List<Operator> Operators = new List<Operator> {
            Operator.Exists,
            Operator.DoesNotExist
        };

        private readonly string _keyPath;

        public override string Name => Variable;

        public override string Value => _keyPath;

        public override List<Operator> SupportedOperators => Operators;

        /// <summary>
        /// The key path is required. A null or empty path throws, so every instance carries a
        /// non-empty Value.
        /// </summary>
        public LayerKeyCondition(Operator op, string sKeyPath)
            : base(op)
        {
            _keyPath = sKeyPath;

            if (string.IsNullOrEmpty(_keyPath))
            {
                throw new ArgumentException("The registry key path must be specified");
            }
        }

        public override bool Test(EnvironmentStats env)
        {
            return false;
        }

        public override void Save(XmlTextWriter writer)
        {
            writer.WriteAttributeString("variable", Variable);
            writer.WriteAttributeString("operator", Op.ToString());
            writer.WriteAttributeString("value", _keyPath);
        }

        /// <summary>
        /// Load reads only the value attribute, because the caller already parsed the operator. If
        /// the attribute is missing, GetAttribute returns null and the constructor throws
        /// ArgumentException.
        /// </summary>
        public static LayerKeyCondition Load(Operator op, XmlTextReader reader)
        {
            string sValue = reader.GetAttribute("value");
            return new LayerKeyCondition(op, sValue);
        }

        /// <summary>
        /// This prints the operator and the quoted path, for example Exists("path").
        /// </summary>
        public override string ToString()
        {
            return $"{Op}(\"{Value}\")";
        }
    }
}
