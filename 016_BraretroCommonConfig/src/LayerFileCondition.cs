/*
 * Condition on a file or directory path that supports only the Exists and DoesNotExist operators
 * and is stored as variable, operator and value attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Braretro.Common.Config
{
  public class LayerFileCondition : LayerCondition
    {
        public const string Variable = "FILE";
        public static readonly List<LayerCondition.Operator> Operators = new List<LayerCondition.Operator>
            (
                new LayerCondition.Operator[]
                    {
                        LayerCondition.Operator.Exists,
                        LayerCondition.Operator.DoesNotExist
                    }
            );

        private readonly string _filePath;

        public override string Name { get { return Variable; } }
        public override string Value { get { return _filePath; } }
        public override List<Operator> SupportedOperators { get { return Operators; } }

        /// <summary>
        /// The operator goes to the base constructor first. A null or empty path then throws
        /// ArgumentException.
        /// </summary>
        public LayerFileCondition(LayerCondition.Operator op, string filePath) : base(op) 
        {
            _filePath = filePath;
            if (string.IsNullOrEmpty(_filePath))
                throw new ArgumentException("The directory or file path must be specified");
        }
   
        public override bool Test(EnvironmentStats env)
        {
            return false;
        }
            
        /// <summary>
        /// Writes attributes only, onto an element the caller has already started.
        /// </summary>
        public override void Save(System.Xml.XmlTextWriter writer)
        {
            writer.WriteAttributeString("variable", Variable);
            writer.WriteAttributeString("operator", Op.ToString());
            writer.WriteAttributeString("value", _filePath);
        }

        /// <summary>
        /// A missing value attribute gives null, and the constructor rejects that with
        /// ArgumentException.
        /// </summary>
        public static LayerFileCondition Load(Operator op, XmlTextReader reader)
        {
            var value = reader.GetAttribute("value");
            return new LayerFileCondition(op, value);
        }

        public override string ToString()
        {
            // For Exists and the path C:\a this gives Exists("C:\a"), using the enum name of the
            // operator.
            return Op + "(\"" + Value + "\")";
        }
    }
}
