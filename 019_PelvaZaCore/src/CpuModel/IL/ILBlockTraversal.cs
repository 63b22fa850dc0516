namespace PelvaZa.Core.CpuModel.IL
{
	/// <summary>
	/// ILBlockTraversal
	/// 
	/// Performs consistent structural traversal of an ILBlock hierarchy and invokes a delegate at each IL instruction.
	/// </summary>
	public class ILBlockTraversal
	{
		ILBlockTraversalDelegate _delTraversal;

		public ILBlockTraversal(ILBlockTraversalDelegate delTraversal)
		{
			_delTraversal = delTraversal;
		}

		/// <summary>
		/// Visits instructions in list order, descending into nested blocks, and passes the owning
		/// block and index so the delegate can edit that level.
		/// </summary>
		public void Traverse(ILBlock ilb)
		{
			for (int i = 0; i < ilb.Length; i++)
			{
				object o = ilb.GetAt(i);

				if (o is ILInstruction)
				{
					_delTraversal(ilb, i);
				}
				else if (o is ILBlock)
				{
					Traverse((ILBlock)o);
				}
			}
		}
	}
}
