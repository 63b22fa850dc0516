/*
 * One generic parameter of a type or method, holding its position number, flags, name, constraints
 * and custom attributes. ApplyGenericParam reads the GenericParam table after types and methods
 * have been loaded and attaches each row to its owner. GetGenericParamRows and WriteGenericParam
 * walk the same type-then-methods order, so the count covers what that traversal visits.
 * IsEquivalent compares two parameters by their structure.
 */
using System;
using System.IO;
using System.Text;

namespace PelvaZa.Core.Metadata
{
	public class GenericParam : IHaveRid, IHaveCustomAttribs
	{
		// Record info
		protected uint						_ulRid;

		// Parameter Info
		protected ushort					_uiNumber;
		protected ushort					_uiFlags;
		protected string					_sName;
		protected GenericParamConstraints	_constraints;
		protected CustomAttributeList		_attribs;


		public uint Rid { get { return _ulRid; } set { _ulRid = value; } }
		public ushort Number { get { return _uiNumber; } set { _uiNumber =  value; } }
		public ushort Flags { get { return _uiFlags; } set { _uiFlags =  value; } }
		public string Name { get { return _sName; } set { _sName =  value; } }
		public GenericParamConstraints Constraints { get { return _constraints; } }
		public CustomAttributeList CustomAttributeList { get { return _attribs; } }


		///////////////////////////////////////////////////////////////////////////

		public GenericParam(ushort uiNumber, ushort uiFlags, string sName)
		{

			_uiNumber = uiNumber;
			_uiFlags = uiFlags;
			_sName = sName;
			// Constraints and attributes start empty, and Rid stays zero until the reader sets it.
			_constraints = new GenericParamConstraints();

			_attribs = new CustomAttributeList();
		}

		///////////////////////////////////////////////////////////////////////////

		public bool IsEquivalent(GenericParam p)
		{
			// The name takes no part in the comparison; only number, flags and constraints do.
			if (_uiNumber != p._uiNumber) return false;
			if (_uiFlags != p._uiFlags) return false;

			if (_constraints.Count != p._constraints.Count) return false;

			string s1 = null;
			string s2 = null;

			for(int i = 0; i < _constraints.Count; i++)
			{
				// TypeDef and TypeRef constraints compare by full name, so a definition and a
				// reference with the same full name count as equal.
				if (_constraints[i] is TypeDef)
				{
					s1 = ((TypeDef)_constraints[i]).FullName;
				}
				else if (_constraints[i] is TypeRef)
				{
					s1 = ((TypeRef)_constraints[i]).FullName;
				}
				else
				{
					// When this side's constraint is neither TypeDef nor TypeRef, this pair alone
					// decides the result: both must be TypeSpecs with equivalent types.
					return _constraints[i] is TypeSpec && p._constraints[i] is TypeSpec && ((TypeSpec)_constraints[i]).Type.IsEquivalent(((TypeSpec)p._constraints[i]).Type);
				}

				if (p._constraints[i] is TypeDef)
				{
					s2 = ((TypeDef)p._constraints[i]).FullName;
				}
				else if (p._constraints[i] is TypeRef)
				{
					s2 = ((TypeRef)p._constraints[i]).FullName;
				}
				else if (p._constraints[i] is TypeSpec)
				{
					// A TypeSpec on the other side against a TypeDef or TypeRef on this side gives
					// false.
					return _constraints[i] is TypeSpec && ((TypeSpec)p._constraints[i]).Type.IsEquivalent(((TypeSpec)_constraints[i]).Type);
				}

				if (s1 != s2) return false;
			}

			return true;
		}


		///////////////////////////////////////////////////////////////////////////

		static public  void ApplyGenericParam(Assembly asm, Metadata reader)
		{
			MetadataTableCursor	cursorParam = reader.GetCursor(MetadataTables.GenericParam);
			if (cursorParam == null) return;

			while(!cursorParam.EOF)
			{
				GenericParam param = new GenericParam(cursorParam.GetUInt16("Number"), cursorParam.GetUInt16("Flags"), cursorParam.GetString("Name", asm.ClrHeader.Metadata.StringsHeap));
				// The Rid is the row position in the GenericParam table.
				param.Rid = cursorParam.Position;

				// Index the generic param in the assembly index
				asm.Idx.IndexGenericParam(param);

				CodedToken	codedtokOwner = cursorParam.GetCodedToken("Owner");
				// The owner is a coded token; any table other than TypeDef is taken to be a method
				// and looked up by its Rid.
				if (codedtokOwner.TableRef == MetadataTables.TypeDef)
				{
					// Parameters are appended in table row order, so each owner's list keeps that
					// order.
					asm.TypeDefs.GetTypeDef(codedtokOwner.Rid).GenericParams.Add(param);
				}
				else
				{
					asm.TypeDefs.LookupMethod(codedtokOwner.Rid).GenericParams.Add(param);
				}

				cursorParam.Next();
			}
		}

		///////////////////////////////////////////////////////////////////////////

		static public uint GetGenericParamRows(Assembly asm)
		{
			uint rows = 0;
			foreach(TypeDef typedef in asm.TypeDefs)
			{
				// The type's own parameters and those of each of its methods are summed.
				rows += typedef.GenericParams.Count;
				foreach(Method meth in typedef.Methods)
				{
					rows += meth.GenericParams.Count;
				}
			}
			return rows;
		}

		///////////////////////////////////////////////////////////////////////////

		static public void WriteGenericParam(Assembly asm, MetadataTableLayout layout, StringHeap heapStrings, TypeSpecs typespecs, BinaryWriter writer)
		{
			foreach(TypeDef typedef in asm.TypeDefs)
			{
				// Same traversal as GetGenericParamRows: each type's own parameters first, then
				// those of its methods in order.
				typedef.GenericParams.Write(typedef, layout, heapStrings, typespecs, writer);
				foreach(Method meth in typedef.Methods)
				{
					meth.GenericParams.Write(meth, layout, heapStrings, typespecs, writer);
				}
			}
		}

		///////////////////////////////////////////////////////////////////////////
	}
}
