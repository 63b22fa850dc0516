/*
 * Tests that while a HostProgress scope is open, ProgressWindow's dialog calls hand their caption,
 * task and cancellation source to the installed IProgressHost instead of showing a window. The
 * Host double records each caption and blocks until the task finishes, so every test runs without
 * UI. The tests cover the expected results: true on completion, the task's own exception rethrown,
 * false on cancellation, and the previous host restored when a nested scope is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI.Tests
{
	[TestClass]
	public class ProgressWindowHostTests
	{
		// A host that records the captions it was asked to show and waits for the work,
		// so the tests stay headless.
		class Host : IProgressHost
		{
			/// <summary>
			/// Captions are appended in call order, so a test can check both which calls reached
			/// this host and how many did.
			/// </summary>
			public List<string> Captions = new List<string>();
			public bool CancelOffered;

			/// <summary>
			/// Blocking on the task's wait handle means DoAsyncDialog returns only after the work
			/// has ended, which the assertions that follow depend on.
			/// </summary>
			public void Wait(string caption, Task task, CancellationTokenSource cancellationTokenSource)
			{
				Captions.Add(caption);
				// This is overwritten on each call, so it reflects only the most recent dialog.
				CancelOffered = cancellationTokenSource != null;
				((IAsyncResult)task).AsyncWaitHandle.WaitOne();
			}
		}

		[TestMethod]
		public void Hosted_ShowsCaptionInHostAndReturnsCompleted()
		{
			var host = new Host();
			using (ProgressWindow.HostProgress(host))
			{
				var ran = false;
				var work = Task.Run(() => ran = true);

				Assert.IsTrue(ProgressWindow.DoAsyncDialog(null, "Exporting image...", null, ProgressType.Marquee, work));
				// Passing shows the host waited for the work rather than returning early.
				Assert.IsTrue(ran);
			}

			CollectionAssert.AreEqual(new[] { "Exporting image..." }, host.Captions);
			Assert.IsFalse(host.CancelOffered);
		}

		[TestMethod]
		public void Hosted_ThrowsTheTasksException()
		{
			using (ProgressWindow.HostProgress(new Host()))
			{
				var task = Task.Run(() => throw new InvalidOperationException("export failed"));

				// Expects the task's InvalidOperationException itself, not an AggregateException
				// wrapping it.
				var ex = Assert.ThrowsException<InvalidOperationException>(() =>
					ProgressWindow.DoAsyncDialog(null, "Exporting configuration...", null,
						ProgressType.Marquee, task));
				Assert.AreEqual("export failed", ex.Message);
			}
		}

		[TestMethod]
		public void Hosted_CancelledReturnsFalse()
		{
			var host = new Host();
			using (var cancel = new CancellationTokenSource())
			using (ProgressWindow.HostProgress(host))
			{
				// The token is cancelled before Task.Run, so the task ends up Canceled and
				// DoAsyncDialog is expected to return false.
				cancel.Cancel();
				var work = Task.Run(() => cancel.Token.ThrowIfCancellationRequested(), cancel.Token);

				Assert.IsFalse(ProgressWindow.DoAsyncDialog(null, "Importing configuration...", null,
					ProgressType.Marquee, work, cancel));
				Assert.IsTrue(host.CancelOffered);
			}
		}

		[TestMethod]
		public void Hosted_NoThrowAlsoUsesHost()
		{
			var host = new Host();
			using (ProgressWindow.HostProgress(host))
			{
				Assert.IsTrue(ProgressWindow.DoAsyncDialogNoThrow(null, "Loading...", null,
					ProgressType.Marquee, Task.Run(() => { })));
			}

			CollectionAssert.AreEqual(new[] { "Loading..." }, host.Captions);
		}

		[TestMethod]
		public void Hosted_WaitDialogUsesHost()
		{
			var host = new Host();
			using (ProgressWindow.HostProgress(host))
			{
				// A task that only completes after a short delay.
				var finish = new TaskCompletionSource<bool>();
				var work = finish.Task;
				// The task completes only after 500 ms, so a host that did not wait would see it
				// still pending.
				Task.Delay(500).ContinueWith(_ => finish.SetResult(true));

				Assert.IsTrue(ProgressWindow.WaitDialog(null, "Checking the login...", work));
			}

			CollectionAssert.AreEqual(new[] { "Checking the login..." }, host.Captions);
		}

		[TestMethod]
		public void EndingAScope_RestoresTheHostBeforeIt()
		{
			var outer = new Host();
			var inner = new Host();

			using (ProgressWindow.HostProgress(outer))
			{
				using (ProgressWindow.HostProgress(inner))
				{
					ProgressWindow.DoAsyncDialog(null, "inner", null, ProgressType.Marquee, Task.Run(() => { }));
				}
				// The inner scope has ended - progress again lands in the outer host.
				ProgressWindow.DoAsyncDialog(null, "outer", null, ProgressType.Marquee, Task.Run(() => { }));
			}

			CollectionAssert.AreEqual(new[] { "inner" }, inner.Captions);
			CollectionAssert.AreEqual(new[] { "outer" }, outer.Captions);
		}
	}
}
