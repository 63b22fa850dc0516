/*
 * Groups several undo actions so they are committed or undone together. Commit commits each child,
 * so its Dispose skips the undo, and Dispose disposes each child in enumeration order.
 */
using System.Collections.Generic;

namespace Braretro.Cmd
{
    public class ComposedUndoAction
        : UndoAction
    {
        IEnumerable<UndoAction> _actions;

        public ComposedUndoAction(IEnumerable<UndoAction> actions)
            : base(null)
        {
            _actions = actions;
        }

        public override void Commit()
        {
            foreach (var a in _actions)
            {
                a.Commit();
            }
            base.Commit();
        }

        public override void Dispose()
        {
            foreach (var a in _actions)
            {
                a.Dispose();
            }

            base.Dispose();
        }
    }
}
