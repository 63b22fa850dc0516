/*
 * A control that holds other controls and can walk its whole subtree.
 */
using System.Collections.Generic;

namespace TelvoVex.CaptureSuccess.Controls
{
    /// <summary>
    /// Container
    /// </summary>
    public class Container : Control
    {

        public List<Control> Children { get; set; } = new List<Control>();

        public Container()
        {
        }

        /// <summary>
        /// Walks the tree lazily and depth-first, yielding each child before that child's own
        /// descendants: Children [A, C], where A holds B, yield A, B, C.
        /// </summary>
        public IEnumerable<Control> GetAllChildren()
        {
            foreach (var ctl in this.Children)
            {
                yield return ctl;

                if (ctl is Container cc)
                {
                    foreach (var c in cc.GetAllChildren())
                    {
                        yield return c;
                    }
                }
            }
        }
    }
}
