using System;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config {
	// this class describes a virtual subsystem, which are for now Environment, FileSystem and Registry
	// Virtual subsystems contain virtual roots.

	public abstract class VirtualSubsystem : IDisposable {

		/// <summary>
		/// Gets the virtual roots of the virtual subsystem.
		/// </summary>
		public abstract IEnumerable<VirtualContainerNode> GetRoots();

		/// <summary>
		/// Gets a specified root given the root's name.
		/// </summary>
		/// <param name="name">The name of the root.</param>
		protected abstract VirtualContainerNode _GetRoot(string name);

		/// <summary>
		/// Stores a pointer back to our parent.
		/// </summary>
		protected Layer _layer;

		/// <summary>
		/// Gets the parent layer.
		/// </summary>
		public Layer Layer {
			get {
				return _layer;
			}
		}

		/// <summary>
		/// Gets the virtual nodes in a fuzzy manner given a path. If create is true, the return value must be non-null.
		/// </summary>
		public VirtualNode GetNode(string path, bool? wantItem = null, bool createIf = false, VirtualNodeIsolation? defaultIsolation = null) {
			string rootName;
			string pathRemainder;
			_ExtractFullPathParts(path, out rootName, out pathRemainder);
			var root = _GetRoot(rootName);
			if (root != null) {
				if (pathRemainder != null) {
					return root.GetNode(pathRemainder, wantItem: wantItem, createIf: createIf, defaultIsolation: defaultIsolation);
				} else {
					return root;
				}
			}
			return null;
		}

		protected static void _ExtractFullPathParts(string path, out string rootName, out string remainder) {
			// For example "HKLM\Software\X" splits into root "HKLM" and remainder "Software\X".
			var index = path.IndexOf('\\');
			rootName = (index == -1 ? path : path.Substring(0, index));
			remainder = (index == -1 ? null : path.Substring(index + 1));
		}

		/// <summary>
		/// Enumerates all virtual nodes.
		/// </summary>
		public IEnumerable<VirtualNode> All() {
			// Walks depth-first with an explicit stack, so deep trees cannot overflow the call
			// stack; every root is yielded before any child.
			var dirs = new Stack<VirtualContainerNode>();

			foreach (var root in GetRoots()) {
				yield return root;
				dirs.Push(root);
			}

			while (dirs.Count != 0) {
				var root = dirs.Pop();

				// Items of a container are yielded before its child containers.
				foreach (VirtualNode item in root.Items) {
					yield return item;
				}

				foreach (VirtualContainerNode child in root.Containers) {
					yield return child;
					dirs.Push(child);
				}
			}
		}

		public void Save(XmlTextWriter writer) {
			foreach (var root in GetRoots()) {
				root.Save(writer);
			}
		}

		public virtual void Dispose() {
		}
		
		public void Clear() {
			foreach (var root in GetRoots()) {
				root.Clear();
			}
		}
	}
}
