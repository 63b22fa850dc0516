/*
 * Builds a control-flow graph over a method's tree of IL blocks, then walks it breadth-first to
 * find the reachable nodes and the evaluation stack state on entry to each. Instructions become
 * instruction nodes and blocks become entry nodes typed by their SEH context, both kept in one
 * table keyed by the instruction or block. The constructor's order matters: block entry nodes are
 * registered before edges are built so that branches into a block land on its entry, and the root
 * must exist before the walk. A method with no body gets no root and no reachable nodes.
 */
using System.Collections;
using PelvaZa.Core.CpuModel.IL;
using PelvaZa.Core.Metadata;

namespace PelvaZa.Core.CpuModel.StackMachine
{
	public class FlowGraph
	{
		/// <summary>
		/// _hashFlow maps each ILInstruction or ILBlock to its single node, so repeated lookups
		/// share one node.
		/// </summary>
		protected Hashtable _hashFlow;
		protected Hashtable _hashPaths;
		/// <summary>
		/// _hashEntryNodes maps the first instruction of a block to that block's entry node;
		/// _hashPaths marks the nodes reached by the walk.
		/// </summary>
		protected Hashtable _hashEntryNodes;
		/// <summary>
		/// The configuration stored per node is the stack state before that node is applied.
		/// </summary>
		protected Hashtable _hashStackConfigs;
		protected FlowGraphNode _nodeRoot;

		public FlowGraphNode		RootNode
		{
			get { return _nodeRoot; }
		}
	
		public FlowGraph(Method m)
		{
			_hashFlow = new Hashtable();
			_hashPaths = new Hashtable();
			_hashEntryNodes = new Hashtable();
			_hashStackConfigs = new Hashtable();

			if (m.MethodBody != null) 
			{
				_ComputeEntryNodes(m.MethodBody.ILBlock);
				_ConstructFlowGraph(m.MethodBody.ILBlock);
				_nodeRoot = _CheckAddMetaNode(m.MethodBody.ILBlock);
				_ConstructPaths(_hashPaths, m);
			}
		}
		
		public bool Reachable(FlowGraphNode node)
		{
			return (_hashPaths[node] != null);
		}

		public FlowGraphNode InstructionToNode(ILInstruction il)
		{
			return (FlowGraphNode)_hashFlow[il];
		}

		/// <summary>
		/// Follows ReferNode links from the target back to the root, then reverses them so index 0
		/// is the root and the last element is the target. The target must be reachable, since only
		/// reached nodes have a chain ending at the root.
		/// </summary>
		public FlowGraphNode[] GetPath(FlowGraphNode nodeTarget)
		{
			ArrayList 	path;
			FlowGraphNode[]	pathnodes;
			FlowGraphNode	node;
			int			i;

			path = new ArrayList();
			node = nodeTarget;

			while (true)
			{
				path.Add(node);

				if (node == _nodeRoot) 
				{
					break;
				}

				node = node.ReferNode;
			}

			pathnodes = new FlowGraphNode[path.Count];

			for (i = 0; i < path.Count; i++)
			{
				pathnodes[i] = (FlowGraphNode)path[path.Count - i - 1];
			}
			
			return pathnodes;
		}
		
		public StackConfiguration GetStackConfiguration(FlowGraphNode node, Method m)
		{
			StackConfiguration	config;

			// Unreachable nodes get a new empty configuration instead of a stored one.
			if (!Reachable(node)) 
			{
				return new StackConfiguration();
			}

			config = (StackConfiguration)_hashStackConfigs[node];

			return config;
		}
		
		public bool VerifyStackConfiguration(Method m)
		{
			IEnumerator			iter;
			FlowGraphNode		node;
			
			iter = _hashPaths.Keys.GetEnumerator();

			while (iter.MoveNext()) 
			{
				node = (FlowGraphNode)iter.Current;
				GetStackConfiguration(node, m);
			}

			return true;
		}
		
		private void _ComputeEntryNodes(ILBlock ilb)
		{
			ILInstruction	il;
			int				i;
			
			if (ilb.Length == 0) 
			{
				return;
			}
			
			// Blocks are visited outer first, so when nested blocks share a first instruction, the
			// outermost block's entry node keeps it.
			il = ilb.GetFirstInstruction(0);
			
			if (il != null) 
			{
				if (_hashEntryNodes[il] == null) 
				{
					_hashEntryNodes[il] = _CheckAddMetaNode(ilb);
				}
			}
			
			for (i = 0; i < ilb.Length; i++) 
			{
				if (ilb.GetAt(i) is ILBlock) 
				{
					_ComputeEntryNodes((ILBlock)ilb.GetAt(i));
				}
			}
		}

		private void _ConstructFlowGraph(ILBlock ilb)
		{
			FlowGraphNode		ilnode, ilnode2, ilnodeblock;
			int					i, j;

			ilnode = _CheckAddMetaNode(ilb);

			// First node(s)
			
			if (ilb.Length > 0) 
			{
				if (ilb.GetAt(0) is ILInstruction) 
				{
					// A block's entry node links to its first element, whether that is an
					// instruction or a nested block.
					ilnode.AddNext(_CheckAddNode((ILInstruction)ilb.GetAt(0), false));
				}
				else if (ilb.GetAt(0) is ILBlock) 
				{
					ilnode.AddNext(_CheckAddMetaNode((ILBlock)ilb.GetAt(0)));
				}
			}

			// Subsequent nodes

			for (i = 0; i < ilb.Length; i++) 
			{
				// Build graph (recursively for subblocks)

				if (ilb.GetAt(i) is ILInstruction) 
				{
					ILInstruction	il;
					
					il = (ILInstruction)ilb.GetAt(i);
					ilnode = _CheckAddNode(il, false);
						
					// Handle branches

					if (il.OpCode.OperandType == OperandType.InlineBrTarget 
						|| il.OpCode.OperandType == OperandType.ShortInlineBrTarget) 
					{
						if (il.BranchTarget != null) 
						{
							// Passing true sends a branch into the start of a block to that
							// block's entry node instead of straight to the instruction.
							ilnode2 = _CheckAddNode(il.BranchTarget, true);
							ilnode.AddNext(ilnode2);
						}
					}
					else if (il.OpCode.OperandType == OperandType.InlineSwitch) 
					{
						foreach (ILInstruction ilBranchTarget in il.BranchTargets) 
						{
							if (ilBranchTarget != null) 
							{
								ilnode2 = _CheckAddNode(ilBranchTarget, true);
								ilnode.AddNext(ilnode2);
							}
						}
					}

					// Non-branching instructions must add their next instruction to the flow nodes
					//  (but acutal empty blocks are actually the next node)

					switch (il.OpCode.FlowControl) 
					{
						// Only these kinds fall through; other flow kinds such as Branch, Return
						// and Throw add no fall-through edge. Nothing is linked after the last
						// element, because flow beyond a block is linked from the block's entry
						// node.
						case FlowControl.Next :
						case FlowControl.Call :
						case FlowControl.Cond_Branch :
						case FlowControl.Meta :
						{
							// Add the flow to the next instruction or block. There is nothing to
							//  add after the last instruction in the block.
					
							ilnode2 = null;

							if (i < ilb.Length - 1) 
							{
								if (ilb.GetAt(i+1) is ILInstruction) 
								{
									ilnode2 = _CheckAddNode((ILInstruction)ilb.GetAt(i+1), false);
								} 
								else if (ilb.GetAt(i+1) is ILBlock) 
								{
									ilnode2 = _CheckAddMetaNode((ILBlock)ilb.GetAt(i+1));
								}

								ilnode.AddNext(ilnode2);
							}

							break;
						}
					}
				} 
				else if (ilb.GetAt(i) is ILBlock) 
				{
					ILBlock	ilb2;
						
					ilb2 = (ILBlock)ilb.GetAt(i);
					ilnodeblock = _CheckAddMetaNode(ilb2);
					
					_ConstructFlowGraph(ilb2);
					
					// SEH instructions have an extra path to the protect block, which may need
					// adding if the protected block is empty

					if (ilb2.SEHContext != null && ilb2.SEHContext.ProtectedBlock != null) 
					{
						FlowGraphNode	ilblockprotected;
						
						// Each handler block is reached from its protected block's entry node,
						// which also covers an empty protected block.
						ilblockprotected = _CheckAddMetaNode(ilb2.SEHContext.ProtectedBlock);
						ilblockprotected.AddNext(ilnodeblock);
					}

					// Subblocks following a proceedure block are not linked from this block so
					//  find the next thing and link it (this code assumes all contiguity is okay
					//  to be executed, so watch out if there is obfuscated junk)
					
					if (ilb2.SEHContext == null || ilb2.SEHContext.Context == SEHContext.Contexts.Null) 
					{
						for (j = i + 1; j < ilb.Length; j++) 
						{
							if (!(ilb.GetAt(j) is ILBlock)) 
							{
								ilnodeblock.AddNext(_CheckAddNode((ILInstruction)ilb.GetAt(j), false));
								break;
							} 
							else if (((ILBlock)ilb.GetAt(j)).SEHContext == null || ((ILBlock)ilb.GetAt(j)).SEHContext.ProtectedBlock != ilb2) 
							{
								ilnodeblock.AddNext(_CheckAddMetaNode((ILBlock)ilb.GetAt(j)));
								break;
							}
						}
					}
				}
			}
		}

		private FlowGraphNode _CheckAddNode(ILInstruction il, bool fBranchTarget)
		{
			FlowGraphNode	node;

			if (fBranchTarget) 
			{
				if (_hashEntryNodes[il] != null) 
				{
					return (FlowGraphNode)_hashEntryNodes[il];
				}
			}
			
			// Fall-through edges use the instruction's own node, created once and then reused from
			// _hashFlow.
			node = (FlowGraphNode)_hashFlow[il];
			
			if (node != null) 
			{
				return node;
			}

			node = new FlowGraphNode(il);
			_hashFlow[il] = node;

			return node;
		}
		
		private FlowGraphNode _CheckAddMetaNode(ILBlock ilb)
		{
			FlowGraphNode		node;

			node = null;
			
			if (_hashFlow[ilb] != null) 
			{
				return (FlowGraphNode)_hashFlow[ilb];
			}
			
			// The entry node type follows the SEH context; a block with no context or a Null
			// context becomes a plain ProtectedEntry.
			if (ilb.SEHContext == null || ilb.SEHContext.Context == SEHContext.Contexts.Null) 
			{
				node = new FlowGraphNode(FlowGraphNodeType.ProtectedEntry);
			}
			else if (ilb.SEHContext.Context == SEHContext.Contexts.Catch) 
			{
				node = new FlowGraphNode(FlowGraphNodeType.CatchEntry);
			}
			else if (ilb.SEHContext.Context == SEHContext.Contexts.Fault) 
			{
				node = new FlowGraphNode(FlowGraphNodeType.FaultEntry);
			}
			else if (ilb.SEHContext.Context == SEHContext.Contexts.Filter) 
			{
				node = new FlowGraphNode(FlowGraphNodeType.FilterEntry);
			}
			else if (ilb.SEHContext.Context == SEHContext.Contexts.Finally) 
			{
				node = new FlowGraphNode(FlowGraphNodeType.FinallyEntry);
			}
			
			_hashFlow[ilb] = node;
			
			return node;
		}

		private void _ConstructPaths(IDictionary dictPaths, Method m)
		{
			FlowGraphNode		node;
			StackConfiguration	config;
			Queue		queue;
			
			queue = new Queue();

			// A root that is already marked means the walk has run, so it is not repeated.
			if (dictPaths[_nodeRoot] != null) 
			{
				return;
			}

			// Otherwise we bootstrap the visit with the root
			dictPaths[_nodeRoot] = true;
			queue.Enqueue(_nodeRoot);
			config = new StackConfiguration();
			_hashStackConfigs[_nodeRoot] = config;

			while (queue.Count != 0) 
			{
				// Get the node and a copy of its config

				node = (FlowGraphNode)queue.Dequeue();
				// Copying keeps Apply from changing the configuration stored as this node's entry
				// state, which is shared with its sibling successors.
				config = new StackConfiguration((StackConfiguration)_hashStackConfigs[node]);
				
				// Apply the node to the config

				config.Apply(node, 0, m, m.MethodSig, m.MethodBody.LocalVarSig);

				if (dictPaths[node] != null) 
				{
					// Add all unvisited edges, setting their path and the stack config

					foreach (FlowGraphNode node2 in node.Edges) 
					{
						// Each node is taken on its first visit only: its ReferNode and entry
						// stack come from the first breadth-first path, and later paths are not
						// compared with it.
						if (dictPaths[node2] == null) 
						{
							dictPaths[node2] = true;
							node2.ReferNode = node;
							queue.Enqueue(node2);
							_hashStackConfigs[node2] = config;
						}
					}
				}
			}
		}
	}
}
