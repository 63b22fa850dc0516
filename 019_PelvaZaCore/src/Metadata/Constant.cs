namespace PelvaZa.Core.Metadata
{
	using System.Text;

	//=========================================================================
	//
	//	Constant Class
	//		
	/// <summary>
	/// The <c>Constant</c> class represents a constant value in the Constant 
	/// MetaData table.
	/// </summary>
	public class Constant
	{
		//---------------------------------------------------------------------
		//	Members
		//---------------------------------------------------------------------
		#region Members
		/// <summary>
		///  Data type of the constant.
		/// </summary>
		protected ElementType.ElementTypes _eltype;
		/// <summary>
		///  Data value.
		/// </summary>
		protected byte[] _abValue;
		#endregion
		
		#region Properties

		#region public ElementType.ElementTypes ElementType { get;set;}
		/// <summary>
		///  Gets the <see cref="ElementType.ElementTypes"/> of this Constant.
		///  instance.
		/// </summary>
		/// <value>The element type of this constant.</value>
		public ElementType.ElementTypes ElementType
		{
			get
			{
				return(_eltype);
			}
			set
			{
				_eltype = value;
			}
		}
		#endregion
		#region public byte[] Value { get;set;}
		/// <summary>
		/// Gets the constant value.  Note that the value will have to be
		/// processed per the <see cref="ElementType.ElementTypes"/>.  For instance,
		/// strings should be sent to <see cref="Encoding.Unicode"/>'s decoder.
		/// </summary>
		/// <value>The constant value.</value>
		public byte[] Value
		{
			get
			{
				return(_abValue);
			}
			set
			{
				_abValue = value;
			}
		}

		/// <summary>
		/// Strings convert as UTF-16 with no trailing flag byte, unlike the #US blobs in BlobHeap.
		/// </summary>
		public string StringVal
		{
			get
			{
				if (_abValue == null)
				{
					return (null);
				}
				// A null value returns null; an empty array returns an empty string.
				return(System.Text.Encoding.Unicode.GetString(_abValue));
			}
			set
			{
				if (value == null)
				{
					_abValue = null;
					return;
				}
				_abValue = System.Text.Encoding.Unicode.GetBytes(value);
			}
		}
		#endregion

		#endregion

		//---------------------------------------------------------------------
		//	Construction
		//---------------------------------------------------------------------
		#region Constructors

		#region public Constant(ElementType.ElementTypes eltype, byte[] abValue)
		/// <summary>
		///  Inits a new <see cref="Constant"/> instance.
		/// </summary>
		/// <param name="eltype">The data type of the value.</param>
		/// <param name="abValue">The raw bytes of the value.</param>
		public Constant(ElementType.ElementTypes eltype, byte[] abValue)
		{
			_eltype = eltype;
			_abValue = abValue;
		}
		#endregion

		#endregion
	}
}
