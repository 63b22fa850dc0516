using System;

namespace  PelvaZa.Core.Metadata
{
    /// <summary>
    /// Contains the type attributes as specified in the metadata.
    /// </summary>
    public class TypeAttributes
    {
        //#region Types
        /// <summary>
        /// Visibilities.
        /// </summary>
        public enum Visibilities
        {
            /// <summary>
            /// The <see cref="Visibilities"/> mask.
            /// </summary>
            VisibilitiesMask = 0x0007,
            /// <summary>
            /// Not public.
            /// </summary>
            NotPublic = 0x0000,
            /// <summary>
            /// Public.
            /// </summary>
            Public = 0x0001,
            /// <summary>
            /// Nested public.
            /// </summary>
            NestedPublic = 0x0002,
            /// <summary>
            /// Nested private.
            /// </summary>
            NestedPrivate = 0x0003,
            /// <summary>
            /// Nested family.
            /// </summary>
            NestedFamily = 0x0004,
            /// <summary>
            /// Nested assembly.
            /// </summary>
            NestedAssembly = 0x0005,
            /// <summary>
            /// Nested family and assembly.
            /// </summary>
            NestedFamAndAssem = 0x0006,
            /// <summary>
            /// Nested family or assm.
            /// </summary>
            NestedFamOrAssem = 0x0007
        }

        /// <summary>
        /// Class layouts.
        /// </summary>
        public enum ClassLayouts
        {
            /// <summary>
            /// The <see cref="ClassLayouts"/> mask.
            /// </summary>
            ClassLayoutsMask = 0x0018,
            /// <summary>
            /// Auto layout.
            /// </summary>
            AutoLayout = 0x0000,
            /// <summary>
            /// Sequential layout.
            /// </summary>
            SequentialLayout = 0x0008,
            /// <summary>
            /// Explicit layout.
            /// </summary>
            ExplicitLayout = 0x0010
        }

        /// <summary>
        /// Semantic attributes.
        /// </summary>
        public enum SemanticAttributes
        {
            /// <summary>
            /// The <see cref="SemanticAttributes"/> mask.
            /// </summary>
            SemanticAttributesMask = 0x0020,
            /// <summary>
            /// Class.
            /// </summary>
            Class = 0x0000,
            /// <summary>
            /// Interface.
            /// </summary>
            Interface = 0x0020
        }

        /// <summary>
        /// Special semantic attributes.
        /// </summary>
        public enum SpecialSemanticAttributes
        {
            /// <summary>
            /// Special semantic attributes mask.
            /// </summary>
            SpecialSemanticAttributesMask = 0x0580,
            /// <summary>
            /// Abstract.
            /// </summary>
            Abstract = 0x0080,
            /// <summary>
            /// Sealed.
            /// </summary>
            Sealed = 0x0100,
            /// <summary>
            /// Special name.
            /// </summary>
            SpecialName = 0x0400
        }

        /// <summary>
        /// Implementations.
        /// </summary>
        public enum Implementations
        {
            /// <summary>
            /// The <see cref="Implementations"/> mask.
            /// </summary>
            ImplementationsMask = 0x3000,
            /// <summary>
            /// Import.
            /// </summary>
            Import = 0x1000,
            /// <summary>
            /// Serialiable.
            /// </summary>
            Serializable = 0x2000
        }

        /// <summary>
        /// String formattings.
        /// </summary>
        public enum StringFormattings
        {
            /// <summary>
            /// String formattings mask.
            /// </summary>
            StringFormattingsMask = 0x30000,
            /// <summary>
            /// ANSI class.
            /// </summary>
            AnsiClass = 0x0000,
            /// <summary>
            /// Unicode class.
            /// </summary>
            UnicodeClass = 0x10000,
            /// <summary>
            /// Auto class.
            /// </summary>
            AutoClass = 0x20000
        }

        /// <summary>
        /// Class initializations.
        /// </summary>
        public enum ClassInitializations
        {
            /// <summary>
            /// The <see cref="ClassInitializations"/> mask.
            /// </summary>
            ClassInitializationsMask = 0x100000,
            /// <summary>
            /// Before field init.
            /// </summary>
            BeforeFieldInit = 0x100000
        }

        /// <summary>
        /// Additional flag attributes.
        /// </summary>
        public enum AdditionalFlagAttributes
        {
            /// <summary>
            /// The <see cref="AdditionalFlagAttributes"/> mask.
            /// </summary>
            AdditionaFlagAttributesMask = 0x0040800,
            /// <summary>
            /// Runtime special name.
            /// </summary>
            RtSpecialName = 0x0000800,
            /// <summary>
            /// Has security.
            /// </summary>
            HasSecurity = 0x00040000
        }
        //#endregion
       
        //#region Fields
        protected UInt32 _ulFlags;

        /// <summary>
        /// Each field holds only the bits under its mask, and the masks do not overlap. This lets
        /// Flags OR the fields together without one field corrupting another.
        /// </summary>
        protected Visibilities _visibility;
        protected ClassLayouts _layout;
        protected SemanticAttributes _semantics;
        protected SpecialSemanticAttributes _specialsemantics;
        protected Implementations _implementation;
        protected StringFormattings _stringformatting;
        protected ClassInitializations _classinitialization;
        protected AdditionalFlagAttributes _addlflags;
        //#endregion

        //#region Properties

        /// <summary>
        /// Gets the flags.
        /// </summary>
        /// <value>The flags.</value>
        public UInt32 Flags
        {
            get
            {
                // The flag value is rebuilt by OR-ing the fields back together. Bits outside every
                // mask were dropped by the constructor and do not come back. For example,
                // 0x00100101 splits into Public 0x1, Sealed 0x100 and BeforeFieldInit 0x100000,
                // and ORs back to 0x00100101.
                return ((UInt32)this._visibility) | ((UInt32)this._layout) | ((UInt32)this._semantics) |
                       ((UInt32)this._specialsemantics) | ((UInt32)this._implementation) |
                       ((UInt32)this._stringformatting) | ((UInt32)this._classinitialization) |
                       ((UInt32)this._addlflags);
            }
        }

        /// <summary>
        /// Gets or sets the visibility.
        /// </summary>
        /// <value>The visibility.</value>
        public Visibilities Visibility
        {
            get { return _visibility; }
            set { _visibility = value; }
        }

        /// <summary>
        /// Gets the layout.
        /// </summary>
        /// <value>The layout.</value>
        public ClassLayouts Layout
        {
            // Layout is read-only; it can be set only through the constructor that takes a flag
            // value.
            get { return _layout; }
        }

        /// <summary>
        /// Gets or sets the semantics.
        /// </summary>
        /// <value>The semantics.</value>
        public SemanticAttributes Semantics
        {
            get { return _semantics; }
            set { _semantics = value; }
        }

        /// <summary>
        /// Gets or sets the special semantics.
        /// </summary>
        /// <value>The special semantics.</value>
        public SpecialSemanticAttributes SpecialSemantics
        {
            get { return _specialsemantics; }
            set { _specialsemantics = value; }
        }

        /// <summary>
        /// Gets or sets the implementation.
        /// </summary>
        /// <value>The implementation.</value>
        public Implementations Implementation
        {
            get { return _implementation; }
            set { _implementation = value; }
        }

        /// <summary>
        /// Gets or sets the string formatting.
        /// </summary>
        /// <value>The string formatting.</value>
        public StringFormattings StringFormatting
        {
            get { return _stringformatting; }
            set { _stringformatting = value; }
        }

        /// <summary>
        /// Gets or sets the class initialization.
        /// </summary>
        /// <value>The class initialization.</value>
        public ClassInitializations ClassInitialization
        {
            get { return _classinitialization; }
            set { _classinitialization = value; }
        }

        /// <summary>
        /// Gets or sets the additional flags.
        /// </summary>
        /// <value>The additional flags.</value>
        public AdditionalFlagAttributes AdditionalFlags
        {
            get { return _addlflags; }
            set { _addlflags = value; }
        }

        //#endregion

        //#region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TypeAttributes"/> class.
        /// </summary>
        public TypeAttributes()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TypeAttributes"/> class from a value from the metadata.
        /// </summary>
        /// <param name="ulFlags">The flags value from the metadata.</param>
        public TypeAttributes(UInt32 ulFlags)
        {
            // Each field keeps only the bits under its own mask, so a field may hold a value that
            // is not a named member. For example, special semantics 0x0180 is Abstract together
            // with Sealed.
            _visibility = (Visibilities)(ulFlags & (UInt32)Visibilities.VisibilitiesMask);
            _layout = (ClassLayouts)(ulFlags & (UInt32)ClassLayouts.ClassLayoutsMask);
            _semantics = (SemanticAttributes)(ulFlags & (UInt32)SemanticAttributes.SemanticAttributesMask);
            // The special semantics mask covers Abstract, Sealed and SpecialName together, so any
            // combination of them survives the split.
            _specialsemantics = (SpecialSemanticAttributes)(ulFlags & (UInt32)SpecialSemanticAttributes.SpecialSemanticAttributesMask);
            _implementation = (Implementations)(ulFlags & (UInt32)Implementations.ImplementationsMask);
            _stringformatting = (StringFormattings)(ulFlags & (UInt32)StringFormattings.StringFormattingsMask);
            _classinitialization = (ClassInitializations)(ulFlags & (UInt32)ClassInitializations.ClassInitializationsMask);
            // The additional mask covers RtSpecialName 0x800 and HasSecurity 0x40000; the two bits
            // combine to 0x40800.
            _addlflags = (AdditionalFlagAttributes)(ulFlags & (UInt32)AdditionalFlagAttributes.AdditionaFlagAttributesMask);
        }
        //#endregion
    }
}
