/*
 * Holds the properties of one TypeDef in the order they were added, and looks them up by Rid,
 * name, name plus type, name plus rendered signature, or accessor method. Each lookup is a linear
 * scan. AddProperty first registers the property in the assembly index reached through the owning
 * TypeDef, so _typedef must be set before any add. The two static helpers walk every TypeDef's
 * properties in the same nested order, so the row count matches the rows written one for one.
 */
using System;
using System.Collections;
using System.IO;
using PelvaZa.Core.Render;

namespace PelvaZa.Core.Metadata
{
	public class Properties : IEnumerable
	{
		/// <summary>
		/// Every lookup scans this list from the front, so with duplicate names or Rids the
		/// earliest added property wins.
		/// </summary>
		protected ArrayList _aProperties;
		protected TypeDef _typedef;
		
		///
		public TypeDef TypeDef { get {return _typedef;} set {_typedef=value;} }
		///

		public IEnumerator GetEnumerator()
		{
			return _aProperties.GetEnumerator();
		}
		public uint Count { get { return (uint)_aProperties.Count; } }
		/// <summary>
		/// Gives the Rid of the first property added, which the property map writes as the start of
		/// this type's run. An empty list makes the index access throw, so callers check Count
		/// first.
		/// </summary>
		public uint FirstEvent { get { return ((Property)_aProperties[0]).Rid; } }

		public Property GetProperty(uint ulRid)
		{
			foreach(Property p in _aProperties)
			{
				// compare the Rids
				if (p.Rid == ulRid)
				{
					return p;
				}
			}
			
			return null;
		}

		public Properties(TypeDef typedef)
		{
			_typedef = typedef;
			_aProperties = new ArrayList();
		}

		public void AddProperty(Property p)
		{
			// This goes TypeDef, then TypeDefs, then Assembly, then Idx. A null anywhere along
			// that chain throws before the list is changed.
			_typedef.TypeDefs.Assembly.Idx.IndexProperty(p);
			_aProperties.Add(p);
		}

		public Property LookupProperty(string sName)
		{
			foreach(Property p in _aProperties)
			{
				if (p.Name == sName)
				{
					return p;
				}
			}

			return null;
		}

		public Property LookupProperty(string sName, Type t)
		{
			foreach(Property p in _aProperties)
			{
				// Only the property type takes part, through IsEquivalent. Parameter lists are not
				// compared.
				if (p.Name == sName && p.PropertySig.Type.IsEquivalent(t))
				{
					return p;
				}
			}

			return null;
		}

		public Property LookupProperty(string sName, string sSignature, IRenderSig render)
		{
			foreach(Property p in _aProperties)
			{
				// Renders each candidate's signature and compares the text exactly, so sSignature
				// must come from the same renderer's format.
				if (p.Name == sName && sSignature == render.RenderPropertySig(p.PropertySig))
				{
					return p;
				}
			}

			return null;
		}

		public Property GetPropertyFromAccessor(Method methodAccessor)
		{
			foreach (Property p in _aProperties)
			{
				// The == here is a reference comparison, so only the same Method instance attached
				// through AddRelatedMethod matches.
				foreach (Method m in p.RelatedMethods)
				{
					if (m == methodAccessor)
					{
						return p;
					}
				}
			}

			return null;
		}

		public static uint GetPropertyTableRows(Assembly asm)
		{
			uint ulCount = 0;

			// Must visit TypeDefs and properties in the same order as WritePropertyTable so that
			// the counted rows equal the written rows.
			foreach(TypeDef t in asm.TypeDefs)
			{
				foreach (Property p in t.Properties)
				{
					ulCount++;
				}
			}

			return ulCount;
		}

		public static void WritePropertyTable(Assembly asm, MetadataTableLayout layout,
			StringHeap heapStrings, BlobHeap heapBlobs, TypeSpecs typespecs, BinaryWriter writer)
		{
			foreach(TypeDef t in asm.TypeDefs)
			{
				foreach (Property p in t.Properties)
				{
					p.Write(layout, heapStrings, heapBlobs, typespecs, writer);
				}
			}
		}

	}
}
