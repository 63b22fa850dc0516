/*
 * Models one Property table row: its flags, name, parsed PropertySig, accessor methods and custom
 * attributes. The constructor parses the signature blob and splits the SpecialName and
 * RTSpecialName bits out of the flags. Write turns the row back into flags, a string heap offset
 * and a blob heap offset. The row holds no visibility of its own, so the Private through Public
 * getters derive it from the related accessor methods.
 */
using System;
using System.IO;
using System.Collections;
using PelvaZa.Core.Render;
using PelvaZa.Core.Util;

namespace PelvaZa.Core.Metadata
{
	public class Property : IMarkable, IHaveCustomAttribs, IHaveTypeDef
	{
		/// <summary>
		/// This is the owning collection. TypeDef and FullName are read through it, so it must not
		/// be null.
		/// </summary>
		protected Properties _properties;
		protected uint _ulRid;
		protected ushort _uiFlags;
		protected bool _fSpecialName;
		protected bool _fRTSpecialName;
		protected Constant _constant;
		protected string _sName;
		protected PropertySig _sig;
		/// <summary>
		/// Holds the accessor methods in the order they were added. Whether any exist decides how
		/// the visibility getters answer.
		/// </summary>
		protected ArrayList _aMethods;
		protected CustomAttributeList _attribs;
		protected byte _bMark;

		///
		public TypeDef TypeDef { get { return _properties.TypeDef; } }
		public Properties Properties { get { return _properties; } }
		public uint Rid { get { return _ulRid; } set { _ulRid=value; } }
		///

		///
		public bool SpecialName { get { return _fSpecialName; } }
		public bool RTSpecialName { get { return _fRTSpecialName; } }
		public Constant Constant { get { return _constant; } set { _constant=value; }}
		///

		///
		protected MethodAttributes.Visibilities _GetRelatedMethodVisibility()
		{
			// default to CompilerControlled for accessor methods
			// that fail to implement common code guidelines
			MethodAttributes.Visibilities vis = MethodAttributes.Visibilities.CompilerControlled;

			// Keeps the highest masked visibility value among the accessors. For example, a
			// Private getter and a Public setter yield Public, since Public has the higher value
			// in the standard visibility encoding.
			foreach (Method m in _aMethods)
			{
				if ((((int)m.Flags.Visibility) & ((int)MethodAttributes.Visibilities.VisibilityMask)) >
					(((int)vis) & ((int)MethodAttributes.Visibilities.VisibilityMask)))
				{
					vis = m.Flags.Visibility;
				}
			}

			return vis;
		}

		protected Method _GetRelatedMethod()
		{
			// Only used to test whether the property has any accessor at all. Which method comes
			// first does not matter to the callers.
			if (_aMethods.Count > 0) {
				return (Method)_aMethods[0];
			} else {
				return null;
			}
		}

		public bool Private {
			get { 
				// Is false when there are no accessors. The same holds for every visibility getter
				// except Public.
				return (_GetRelatedMethod() != null
					&& (_GetRelatedMethodVisibility() & MethodAttributes.Visibilities.VisibilityMask) == MethodAttributes.Visibilities.Private); }
		}
		public bool FamAndAssem {
			get {
				return (_GetRelatedMethod() != null
					&& (_GetRelatedMethodVisibility() & MethodAttributes.Visibilities.VisibilityMask) == MethodAttributes.Visibilities.FamAndAssem); }
		}
		public bool Assem {
			get {
				return (_GetRelatedMethod() != null
					&& (_GetRelatedMethodVisibility() & MethodAttributes.Visibilities.VisibilityMask) == MethodAttributes.Visibilities.Assem); }
		}
		public bool Family {
			get {
				return (_GetRelatedMethod() != null
					&& (_GetRelatedMethodVisibility() & MethodAttributes.Visibilities.VisibilityMask) == MethodAttributes.Visibilities.Family); }
		}
		public bool FamOrAssem {
			get {
				return (_GetRelatedMethod() != null
					&& (_GetRelatedMethodVisibility() & MethodAttributes.Visibilities.VisibilityMask) == MethodAttributes.Visibilities.FamOrAssem); }
		}
		/// <summary>
		/// Unlike the others, this answers true when there are no related methods, so a property
		/// without accessors counts as Public.
		/// </summary>
		public bool Public {
			get {
				return (_GetRelatedMethod() == null
					|| (_GetRelatedMethodVisibility() & MethodAttributes.Visibilities.VisibilityMask) == MethodAttributes.Visibilities.Public); }
		}
		///

		///
		public string Name { get { return _sName; } set { _sName=value; } }
		/// <summary>
		/// Joins the owning type's FullName and the property name with a dot, for example
		/// "Ns.Type.Count".
		/// </summary>
		public string FullName { get { return this.TypeDef.FullName + "." + _sName; } }
		public PropertySig PropertySig { get { return _sig; } set { _sig=value; } }
		public IEnumerable RelatedMethods { get { return _aMethods; } }
		public void AddRelatedMethod(Method m)
		{
			_aMethods.Add(m);
		}
		///

		///
		public CustomAttributeList CustomAttributeList { get { return _attribs; } }
		///

		///
		public byte Mark {get {return _bMark;} set {_bMark=value;}}
		///
		
		// create new from Property table (not yet applied)
		public Property(Properties properties, TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs,
			ushort uiFlags, string sName, byte[] abType)
		{
			// Rid is not assigned here. The caller sets it after construction, as PropertyMap does
			// with the table row it read.
			_properties = properties;
			_uiFlags = uiFlags;
			_sName = sName;

			// parse type signature
			_sig = new PropertySig(typedefs, typerefs, typespecs, abType);

			// initialize
			_aMethods = new ArrayList();
			_attribs = new CustomAttributeList();

			// now, parse the flags
			_ParseFlags();
		}

		// write back to table
		public void Write(MetadataTableLayout layout, StringHeap heapStrings, BlobHeap heapBlobs,
			TypeSpecs typespecs, BinaryWriter writer)
		{
			// Row values in column order: the flags as UInt16, the string heap offset of the name,
			// and the blob heap offset of the signature re-serialized through _sig.Write.
			// InsertString reuses the offset of an identical name.
			object[] o = { (UInt16)_uiFlags, heapStrings.InsertString(_sName), heapBlobs.InsertBlob(Util.Util.WriterToBlob(typespecs, new Util.Util.BinaryWriterDelegate(_sig.Write))) };
			layout.WriteRow(o, writer);
		}
		
		// Helpers

		protected void _ParseFlags()
		{
			// Each test compares the masked flags to the whole flag value, so a flag counts as set
			// only when all of its bits are present.
			_fSpecialName = ((_uiFlags & (ushort)PropertyAttributes.SpecialName) == (ushort)PropertyAttributes.SpecialName);
			_fRTSpecialName = ((_uiFlags & (ushort)PropertyAttributes.RTSpecialName) == (ushort)PropertyAttributes.RTSpecialName);
		}	
	}
}
