/*
 * Runs an action over items picked by a selector, one run at a time on a chained worker task while
 * holding a shared driver lock. After a successful run the next item is picked at once; after a
 * DeviceException a retry is delayed by a fixed interval, which WakeUp cancels and replaces with
 * an immediate run. When the selector returns null the loop idles until WakeUp. Wait triggers a
 * run and blocks until that item succeeds, no item is found, any error is raised, or the timeout
 * expires. The gate lock guards the disposed flag, the delay token source and the running flag.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.FrameworkHelpers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex
{
	public sealed class RecurringAction<TSource, TResult> : IDisposable
		where TSource: class, IWithId<long>
	{
		private readonly object gate = new object();
		private bool disposed;

		private readonly Func<TSource> selector;
		private readonly Func<TSource, TResult> action;
		private readonly TimeSpan repeatOnErrorInterval;
		private readonly object driverLock;

		/// <summary>
		/// Each run is chained with ContinueWith onto the previous one, so runs never overlap.
		/// </summary>
		private Task workerTask = Task.CompletedTask;
		/// <summary>
		/// Cancels a pending delayed retry; null when no retry is waiting.
		/// </summary>
		private CancellationTokenSource cts;
		/// <summary>
		/// While true, ScheduleAction queues nothing, because the finally block of the running
		/// action reschedules itself.
		/// </summary>
		private bool isTaskRunning;

		public event Action<TSource> OnSelected;
		public event Action<TSource, TResult> OnSucceded;
		public event Action<TSource, DeviceException> OnError;

		public RecurringAction(Func<TSource> selector, Func<TSource, TResult> action, object driverLock, TimeSpan repeatOnErrorInterval)
		{
			this.driverLock = driverLock;
			this.selector = selector;
			this.action = action;
			this.repeatOnErrorInterval = repeatOnErrorInterval;
		}

		public void WakeUp()
		{
			ScheduleAction();
		}

		private IDisposable Subscribe(Action<TSource> onSelected, Action<TSource, TResult> onSucceded,
			Action<TSource, DeviceException> onError)
		{
			OnSelected += onSelected;
			OnSucceded += onSucceded;
			OnError += onError;
			return Disposable.Create(() =>
			{
				OnSelected -= onSelected;
				OnSucceded -= onSucceded;
				OnError -= onError;
			});
		}

		/// <summary>
		/// Returns true when the selector found nothing or an item with the same Id succeeded,
		/// false on timeout; a DeviceException from any item is rethrown, and with a null source
		/// only no-data or error can end the wait early.
		/// </summary>
		public bool Wait(TSource source, TimeSpan timeout)
		{
			using var noDataEvent = new ManualResetEvent(false);
			using var successEvent = new ManualResetEvent(false);
			using var errorEvent = new ManualResetEvent(false);

			DeviceException deviceExceiption = null;
			var lockObj = new object();
			var signaled = false;
			using (Subscribe(item =>
			{
				lock (lockObj)
				{
					// The first signal wins; later notifications are ignored under lockObj.
					if (!signaled && item == null)
					{
						noDataEvent.Set();
						signaled = true;
					}
				}
			}, (item, result) =>
			{
				lock (lockObj)
				{
					if (!signaled && source != null && item.Id == source.Id)
					{
						successEvent.Set();
						signaled = true;
					}
				}
			}, (item, exception) =>
			{
				lock (lockObj)
				{
					if (!signaled)
					{
						deviceExceiption = exception;
						errorEvent.Set();
						signaled = true;
					}
				}
			}))
			{
				WakeUp();
				var waitHandles = new WaitHandle[] {noDataEvent, successEvent, errorEvent};
				var index = WaitHandle.WaitAny(waitHandles, timeout);
				// A handler still running after a timeout sets no event once they are disposed.
				lock (lockObj)
					signaled = true;
				if (index == waitHandles.IndexOf(errorEvent))
					throw ExceptionHelper.PrepareForRethrow(deviceExceiption);
				return index != WaitHandle.WaitTimeout;
			}
		}

		public void Dispose()
		{
			lock (gate)
			{
				cts?.Dispose();
				disposed = true;
			}
		}

		private void ScheduleAction()
		{
			lock(gate)
			{
				if(disposed)
					return;
				cts?.Cancel();
				cts = null;
				if(isTaskRunning)
					return;

				workerTask = workerTask.ContinueWith(_ => DoAction());
			}
		}

		/// <summary>
		/// NotOnCanceled means a delay cancelled by WakeUp or a new run schedules nothing.
		/// </summary>
		private void ScheduleAction(TimeSpan interval)
		{
			lock(gate)
			{
				if (disposed)
					return;
				if(cts == null)
					cts = new CancellationTokenSource();
			}

			Task.Delay(interval, cts.Token).ContinueWith(_ => ScheduleAction(), TaskContinuationOptions.NotOnCanceled);
		}

		/// <summary>
		/// The driver lock is held across selector and action, serializing them with every other
		/// holder of the same lock object.
		/// </summary>
		private void DoAction()
		{
			lock (driverLock)
				DoActionInternal();
		}

		private void DoActionInternal()
		{
			var succeded = false;
			TSource source = null;
			lock(gate)
			{
				if(disposed)
					return;

				// This run supersedes any pending delayed retry.
				cts?.Cancel();
				cts = null;
			}

			try
			{
				source = selector?.Invoke();
				OnSelected?.Invoke(source);
				// No item: return without rescheduling, so the loop waits for the next WakeUp.
				if(source == null)
					return;
				isTaskRunning = true;
				var result = action(source);
				OnSucceded?.Invoke(source, result);
				succeded = true;
			}
			catch (DeviceException ex)
			{
				PluginContext.Log.Error("Failed with error: " + ex.Message);
				OnError?.Invoke(source, ex);
			}
			finally
			{
				if (source != null)
				{
					lock (gate)
					{
						isTaskRunning = false;
						// Success moves straight on to the next selected item; a failure waits
						// repeatOnErrorInterval unless WakeUp cuts it short.
						if (succeded)
							ScheduleAction();
						else
							ScheduleAction(repeatOnErrorInterval);
					}
				}
			}
		}
	}
}
