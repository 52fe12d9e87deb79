// Stand-in for Silverlight's UI thread: one queue of work, a SynchronizationContext over it and timers on a clock that the host moves.
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Windows.Threading
{
	public class Dispatcher : SynchronizationContext
	{
		private static readonly Queue<Action> queue = new Queue<Action>();
		private static int pending;
		private static bool ended;
		internal static readonly List<DispatcherTimer> Timers = new List<DispatcherTimer>();
		internal static long Now;
		internal static bool Dirty;
		internal static Action<Exception> Ended;
		internal static Action After;

		internal static void Begin()
		{
			lock (queue) { queue.Clear(); pending = 0; }
			Timers.Clear();
			Now = 0;
			ended = false;
			SetSynchronizationContext(new Dispatcher());
		}

		public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));
		public override void OperationStarted() => Interlocked.Increment(ref pending);
		public override void OperationCompleted() { lock (queue) { pending--; Monitor.PulseAll(queue); } }

		internal static void Post(Action work)
		{
			lock (queue) { queue.Enqueue(work); Monitor.PulseAll(queue); }
		}

		/// <summary>Runs queued work until none is left and no request of the app is still open.</summary>
		internal static void RunUntilQuiet()
		{
			while (true)
			{
				Action work;
				lock (queue)
				{
					if (queue.Count == 0)
					{
						if (pending == 0 || !Monitor.Wait(queue, 30000)) return;
						continue;
					}
					work = queue.Dequeue();
				}
				Run(work);
			}
		}

		/// <summary>Lets MS milliseconds pass on the clock, ticking each timer that falls due.</summary>
		internal static void Wait(long ms)
		{
			long end = Now + ms;
			while (true)
			{
				RunUntilQuiet();
				DispatcherTimer next = Timers.OrderBy(t => t.Due).FirstOrDefault();
				if (next == null || next.Due > end) break;
				Now = next.Due;
				next.Due += Math.Max(1, (long)next.Interval.TotalMilliseconds);
				Run(next.RaiseTick);
			}
			Now = end;
		}

		/// <summary>
		/// An exception that escapes raises Application.UnhandledException and, unless handled, ends
		/// the app: no work runs after that. After the work, the shown page is laid out again if
		/// anything changed in it.
		/// </summary>
		internal static void Run(Action work)
		{
			if (ended) return;
			try
			{
				work();
				for (int i = 0; Dirty && i < 100; i++)
				{
					Dirty = false;
					var root = Application.Current?.RootVisual as FrameworkElement;
					if (root == null) break;
					root.Measure();
					root.RaiseTree("LayoutUpdated", EventArgs.Empty);
				}
			}
			catch (Exception ex)
			{
				if (Application.Current?.RaiseUnhandled(ex) != true) { ended = true; Ended?.Invoke(ex); }
			}
			After?.Invoke();
		}
	}

	public class DispatcherTimer
	{
		internal long Due;
		public TimeSpan Interval { get; set; }
		public event EventHandler Tick;

		public void Start()
		{
			Due = Dispatcher.Now + Math.Max(1, (long)Interval.TotalMilliseconds);
			if (!Dispatcher.Timers.Contains(this)) Dispatcher.Timers.Add(this);
		}

		public void Stop() => Dispatcher.Timers.Remove(this);
		internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
	}
}
