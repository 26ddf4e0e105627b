/*
 * Runs ApiRequest tasks on a pool of background threads, each running WorkerLoop, and retries each
 * task until it succeeds, is stopped or uses up its attempts. The thread list and the task queue
 * are each guarded by locking the collection itself. StartWorkers grows the pool up to maxThreads,
 * and Stop clears the queue and then joins or aborts every thread. ProcessTask drives a single
 * task through its retries and sets its final state, and PurgeFinished drops Cancelled and Failed
 * tasks from the queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;

public partial class WorkerPool
{
	public delegate void TaskHandler(ApiRequest task);

	public delegate void IdleHandler();

	/// <summary>
	/// Grown only by StartWorkers and emptied only by Stop, both while holding this list's lock.
	/// </summary>
	private List<Thread> workers = new List<Thread>();

	/// <summary>
	/// QueuedCount, Stop and PurgeFinished all lock this same queue object.
	/// </summary>
	private Queue<ApiRequest> queue = new Queue<ApiRequest>();

	private int maxThreads;

	private int activeCount;

	public int MaxThreads
	{
		get
		{
			return maxThreads;
		}
		set
		{
			// Starts any missing threads at once; lowering the value stops none, because
			// StartWorkers returns when the pool is already at or above the limit.
			maxThreads = value;
			StartWorkers();
		}
	}

	public long QueuedCount
	{
		get
		{
			lock (queue)
			{
				return queue.Count;
			}
		}
	}

	/// <summary>
	/// True while activeCount is zero or negative.
	/// </summary>
	public bool IsIdle => activeCount <= 0;

	public event TaskHandler TaskCompleted;

	public event TaskHandler TaskFailed;

	public event IdleHandler Drained;

	/// <summary>
	/// Calls the handler only when it has at least one subscriber.
	/// </summary>
	private static void RaiseTask(TaskHandler handler, ApiRequest task)
	{
		if (handler != null)
		{
			handler(task);
		}
	}

	/// <summary>
	/// Only stores the limit; no thread runs until StartWorkers is called or MaxThreads is set.
	/// </summary>
	public WorkerPool(int threadCount)
	{
		maxThreads = threadCount;
	}

	public void StartWorkers()
	{
		lock (workers)
		{
			if (workers.Count >= maxThreads)
			{
				return;
			}
			// For example, with maxThreads 4 and one running worker, three threads are started.
			int missing = maxThreads - workers.Count;
			int started = 0;
			while (started < missing)
			{
				// Background threads do not keep the process alive after the foreground threads
				// end.
				Thread thread = new Thread(WorkerLoop)
				{
					IsBackground = true
				};
				thread.Start();
				workers.Add(thread);
				started++;
			}
		}
	}

	/// <summary>
	/// Returns true only when Do returns true without throwing. If Attempts starts at 0 and
	/// RetryLimit is 2, Do is tried at most three times.
	/// </summary>
	public static bool ProcessTask(ApiRequest task)
	{
		bool result = false;
		// Retries until Attempts passes RetryLimit, a call succeeds, or the task is stopped.
		while (task.Attempts <= task.RetryLimit && !result && !task.isStopped)
		{
			if (task.Attempts > 0)
			{
				// The first try is never delayed; each retry waits the configured level in
				// seconds.
				Thread.Sleep(AppSettings.Instance.Level.Value * 1000);
			}
			try
			{
				task.State = OperationResult.Receiving;
				// A false result counts as one attempt, and CheckFatalError may end the loop
				// early.
				if (!task.Do())
				{
					CheckFatalError(task);
					task.Attempts++;
					continue;
				}
			}
			catch (WebException ex)
			{
				task.FailureMessage = ex.Message;
				WebResponse response = ex.Response;
				// With no response there is nothing to parse, so the error is logged and retried.
				if (response == null)
				{
					AppLogger.Instance.Warning(ex.ToString() + StringTable.a(50850) + task.Sequence);
					task.Attempts++;
					continue;
				}
				HttpWebResponse httpResponse = response as HttpWebResponse;
				if (httpResponse != null)
				{
					task.FailureCode = httpResponse.StatusCode.ToString();
				}
				string body = string.Empty;
				using (Stream stream = response.GetResponseStream())
				{
					body = new StreamReader(stream).ReadToEnd();
				}
				// A body whose content type does not match is logged, and its fields are never
				// read.
				if (!response.ContentType.Contains(StringTable.a(50856)))
				{
					AppLogger.Instance.Warning(ex.ToString() + StringTable.a(50850) + task.Sequence);
					task.Attempts++;
					continue;
				}
				AppLogger.Instance.Warning(body);
				if (!string.IsNullOrEmpty(body))
				{
					// A body that is no JSON object carries no code or message.
					Dictionary<string, object> json = null;
					try
					{
						json = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
					}
					catch (ArgumentException)
					{
					}
					if (json != null && json.ContainsKey(StringTable.a(50770)) && json[StringTable.a(50770)] != null)
					{
						task.FailureCode = json[StringTable.a(50770)].ToString();
					}
					if (json != null && json.ContainsKey(StringTable.a(50773)) && json[StringTable.a(50773)] != null)
					{
						task.FailureMessage = json[StringTable.a(50773)].ToString();
					}
				}
				bool otherCode = StringTable.a(50781) != task.FailureCode;
				// Marks the task failed only on its last allowed attempt and only for codes other
				// than the one compared above.
				if (otherCode && task.Attempts == task.RetryLimit)
				{
					AppLogger.Instance.Warning(task.FailureCode + StringTable.a(50811) + task.FailureMessage + StringTable.a(50850) + task.Sequence);
					task.SetFailed(task.FailureCode);
				}
				else
				{
					AppLogger.Instance.Info(task.FailureCode + StringTable.a(50811) + task.FailureMessage + StringTable.a(50850) + task.Sequence);
				}
				// For one specific code, the time reference is set from a header of the response.
				if (StringTable.a(50808) == task.FailureCode && response.Headers[StringTable.a(50710)] != null)
				{
					TimeOffsetHelper.SetReferenceTime(response.Headers[StringTable.a(50710)]);
				}
				CheckFatalError(task);
				// Setting Finished here lets the final state check keep this state.
				if (otherCode && !task.isStopped)
				{
					task.State = OperationResult.Finished;
				}
				task.Attempts++;
				continue;
			}
			catch (ThreadAbortException)
			{
				task.Attempts++;
				continue;
			}
			catch (Exception ex)
			{
				task.FailureCode = ex.GetType().ToString();
				task.FailureMessage = ex.Message;
				AppLogger.Instance.Warning(ex.ToString() + StringTable.a(50850) + task.Sequence);
				task.Attempts++;
				continue;
			}
			result = true;
		}
		// Only a task still in progress (Starting, Sending or Receiving) gets its final state here;
		// one already marked Finished, Failed or Cancelled keeps it, and a stopped one is Cancelled.
		if (OperationResult.Receiving == task.State || OperationResult.Sending == task.State || OperationResult.Starting == task.State)
		{
			// A task that ran out of attempts or was stopped ends up Cancelled.
			task.State = ((!result || task.isStopped) ? OperationResult.Cancelled : OperationResult.Succeeded);
		}
		// Runs once, after the loop, whatever the outcome.
		task.Finally();
		return result;
	}

	private static void CheckFatalError(ApiRequest task)
	{
		string failureCode = task.FailureCode;
		if (failureCode == StringTable.a(50713) || failureCode == StringTable.a(50739) || failureCode == StringTable.a(50729))
		{
			// Sets one below int.MaxValue so the increment after this call lands exactly on
			// int.MaxValue without wrapping negative; the loop then ends unless RetryLimit is
			// int.MaxValue.
			task.Attempts = int.MaxValue - 1;
		}
	}

	/// <summary>
	/// The queue is cleared first, so no pending task is left. Each thread then gets 100 ms to end
	/// before it is aborted.
	/// </summary>
	public void Stop()
	{
		lock (queue)
		{
			queue.Clear();
		}
		lock (workers)
		{
			foreach (Thread item in workers)
			{
				if (!item.Join(100))
				{
					item.Abort();
				}
			}
			workers.Clear();
		}
		AppLogger.Instance.Reserved(StringTable.a(51147));
	}

	public void PurgeFinished()
	{
		lock (queue)
		{
			int count = queue.Count;
			if (count == 0)
			{
				return;
			}
			ApiRequest[] array = queue.ToArray();
			// Refilled in place, so every thread keeps locking the same object.
			queue.Clear();
			for (int n = 0; n < array.Length; n++)
			{
				ApiRequest task = array[n];
				// Keeps tasks in every other state, in their original order.
				if (OperationResult.Cancelled != task.State && OperationResult.Failed != task.State)
				{
					queue.Enqueue(task);
				}
			}
		}
	}
}
