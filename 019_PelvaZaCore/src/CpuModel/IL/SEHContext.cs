using PelvaZa.Core.Metadata;

namespace PelvaZa.Core.CpuModel.IL
{
	/// <summary>
	/// Describes the exception context of an instruction block: which kind of handler it is, the
	/// protected block it guards, and for a catch the exception type, held as exactly one of a
	/// TypeDef, TypeRef or TypeSpec.
	/// </summary>
	public class SEHContext
	{
		public enum Contexts
		{
			Null			= 0,			// Instruction block is not within any exception block
			Catch			= 1,			// Instruction block is within a managed exception handler
			Filter			= 2,			// Instruction block is within an exception filter
			Finally			= 3,			// Instruction block is within a finally non-exception handler
			Fault			= 4,			// Instruction block is within a fault non-exception handler
		};

		protected Contexts		 				_context;
		protected ILBlock						_ilbProtected;
		protected TypeDef						_typedef;
		protected TypeRef						_typeref;
		
		private Metadata.TypeSpec				_typespec;
		private ILBlock							_ilbFilter;
		
		public SEHContext.Contexts				Context
		{
			get { return _context; }
		}
		
		public ILBlock							ProtectedBlock
		{
			get { return _ilbProtected; }
		}

		public TypeDef							ExceptionTypeDef
		{
			get { return _typedef; }
			// Setting one exception type form clears the other two, so at most one is ever
			// non-null.
			set { _typedef = value; _typeref = null; _typespec = null; }
		}
		
		public TypeRef							ExceptionTypeRef
		{
			get { return _typeref; }
			set { _typeref = value; _typedef = null; _typespec = null; }
		}
		
		public TypeSpec							ExceptionTypeSpec
		{
			get { return _typespec; }
			set { _typespec = value; _typedef = null; _typeref = null; }
		}
		
		public ILBlock							FilterBlock
		{
			get { return _ilbFilter; }
		}
		
		/// <summary>
		/// Default context is Null, with no protected block, type or filter.
		/// </summary>
		public SEHContext()
		{
			_context = Contexts.Null;
		}
		
		public SEHContext(ILBlock ilb, TypeDef typedef)
		{
			_context = Contexts.Catch;
			_ilbProtected = ilb;
			_typedef = typedef;
		}
		
		public SEHContext(ILBlock ilb, TypeRef typeref)
		{
			_context = Contexts.Catch;
			_ilbProtected = ilb;
			_typeref = typeref;
		}
		
		public SEHContext(ILBlock ilb, TypeSpec typespec)
		{
			_context = Contexts.Catch;
			_ilbProtected = ilb;
			_typespec = typespec;
		}
		
		public SEHContext(ILBlock ilb, Contexts context)
		{
			_context = context;
			_ilbProtected = ilb;
		}
		
		/// <summary>
		/// A filter context keeps both the protected block and the block holding the filter code.
		/// </summary>
		public SEHContext(ILBlock ilbProtected, ILBlock ilbFilter)
		{
			_context = Contexts.Filter;
			_ilbProtected = ilbProtected;
			_ilbFilter = ilbFilter;
		}
	}
}
