/*
 * Splits a 16-bit method flag word into visibility, attribute, additional and interop groups by
 * masking, and Flags ORs the groups back into one word.
 */
using System;
 
namespace PelvaZa.Core.Metadata
{
    public class MethodAttributes
    {
		public enum Visibilities {
			VisibilityMask      =  0x0007,
			CompilerControlled  =  0x0000,
			Private             =  0x0001,
			FamAndAssem         =  0x0002,
			Assem               =  0x0003,
			Family              =  0x0004,
			FamOrAssem          =  0x0005,
			Public              =  0x0006
        }

		public enum AttributeFlags {
            /// <summary>
            /// Within this group, ReuseSlot and NewSlot are the two values of the VTableLayoutMask
            /// bit, so test them through the mask; ReuseSlot is zero.
            /// </summary>
            AttributesMask      =  0x0FF0,
			Static				=  0x0010,
			Final				=  0x0020,
			Virtual				=  0x0040,
			HideBySig			=  0x0080,
			VTableLayoutMask    =  0x0100,
			ReuseSlot			=  0x0000,
            NewSlot             =  0x0100,
			Abstract			=  0x0400,
            SpecialName         =  0x0800
        }

		public enum InteropAttributeFlags {
			InteropAttributeFlagsMask = 0x2008,
            PInvokeImpl         =  0x2000,
			UnmanagedExport		=  0x0008
		}

		public enum AdditionalFlagAttributes {
            AdditionalFlagAttributesMask = 0xd000,
            RtSpecialName        = 0x1000,
            HasSecurity          = 0x4000,
            RequireSecObject     = 0x8000
        }

        protected Visibilities				_visibility;
        protected AttributeFlags			_attribs;
        protected AdditionalFlagAttributes   _addlattribs;
		protected InteropAttributeFlags		_interopattribs;

        /// <summary>
        /// Every group is zero, which means CompilerControlled visibility and a Flags value of 0.
        /// </summary>
        public MethodAttributes()
        {}

		public MethodAttributes(ushort uiFlags)
	    {
            // The four masks together cover each of the 16 bits exactly once, so Flags returns the
            // constructor's input unchanged. Example: 0x0086 gives Visibility Public (0x6) and
            // Attributes HideBySig (0x80).
            _visibility     = (Visibilities)            (uiFlags & (ushort)Visibilities.VisibilityMask);
			_attribs        = (AttributeFlags)           (uiFlags & (ushort)AttributeFlags.AttributesMask);
			_addlattribs    = (AdditionalFlagAttributes) (uiFlags & (ushort)AdditionalFlagAttributes.AdditionalFlagAttributesMask);
			_interopattribs = (InteropAttributeFlags)    (uiFlags & (ushort)InteropAttributeFlags.InteropAttributeFlagsMask);
	    }

		#region Public Properties
		
		public ushort Flags
		{
		  get { return (ushort) ((ushort) _visibility | (ushort) _attribs | (ushort) _interopattribs | (ushort) _addlattribs); }
		}

		public Visibilities Visibility
        {
		    get { return _visibility;}
		    set { _visibility=value;}
		}

		public AttributeFlags Attributes
        {
		    get { return _attribs;}
		    set { _attribs=value;}
		}

		public AdditionalFlagAttributes AdditionalAttributes
        {
		    get { return _addlattribs;}
		    set { _addlattribs=value;}
		}

		public InteropAttributeFlags InteropAttributes
        {
		    get { return _interopattribs;}
		    set { _interopattribs=value;}
		}
		#endregion
	}
}
