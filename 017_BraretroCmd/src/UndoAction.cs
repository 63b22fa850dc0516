/*
 * Runs a rollback delegate on Dispose unless Commit was called first, so a using block undoes its
 * work when it exits without committing. A null delegate does nothing, and exceptions from the
 * undo are logged rather than thrown.
 */
using System;
using Braretro.Common.Logging;

namespace Braretro.Cmd
{
	public class UndoAction
		: IDisposable
	{
		private Action _undoAction;
		private bool _commited;

		public UndoAction(Action undoAction)
		{
			_undoAction = undoAction;
		}

		public virtual void Commit()
		{
			_commited = true;
		}

		public virtual void Dispose()
		{
			if (!_commited)
			{
				try
				{
					if (_undoAction != null)
						_undoAction();
				}
				catch (Exception e)
				{
					LogManager.Current.Trace(LogManager.TraceLevel.Info, "Failed to execute undo action: {0}", e);
				}
			}
		}
	}
}
