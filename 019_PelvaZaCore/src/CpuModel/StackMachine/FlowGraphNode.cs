/*
 * A flow-graph node is either an instruction or the entry of a block of a given type, holding its
 * outgoing edges; ReferNode holds the predecessor on the first path that reached it.
 */
using System;
using System.Collections;
using PelvaZa.Core.CpuModel.IL;

namespace PelvaZa.Core.CpuModel.StackMachine
{
	public class FlowGraphNode
	{
		protected FlowGraphNodeType 	_type;
		public ILInstruction			Instruction;
		protected ArrayList				_aNextNodes;
		public FlowGraphNode			ReferNode;

		public FlowGraphNodeType		Type
		{
			get { return _type; }
		}

		public IEnumerable				Edges
		{
			get { return _aNextNodes; }
		}
		
		private FlowGraphNode()
		{
			_aNextNodes = new ArrayList();
		}
		
		public FlowGraphNode(ILInstruction i) : this()
		{
			_type = FlowGraphNodeType.Instruction;
			Instruction = i;
		}

		public FlowGraphNode(FlowGraphNodeType type) : this()
		{
			_type = type;
		}
		
		public void AddNext(FlowGraphNode node)
		{
			// Adding the same successor twice keeps only one edge.
			if (!_aNextNodes.Contains(node)) 
			{
				_aNextNodes.Add(node);
			}
		}
	}
}
