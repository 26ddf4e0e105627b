using System;
using System.Threading;

public partial class WorkerPool
{
	/// <summary>
	/// Queues the task and starts workers up to MaxThreads. The task keeps this pool, so Requeue
	/// sends it back here.
	/// </summary>
	public void Enqueue(ApiRequest task)
	{
		task.requestQueue = this;
		lock (queue)
		{
			queue.Enqueue(task);
		}
		StartWorkers();
	}

	/// <summary>
	/// Takes queued tasks until the queue is empty, then leaves the pool; Enqueue starts workers
	/// again. A task is taken and counted in activeCount under one lock, so QueuedCount == 0 with
	/// IsIdle true means the queue is empty and no task runs.
	/// </summary>
	private void WorkerLoop()
	{
		while (true)
		{
			ApiRequest task;
			// The worker leaves the list under the same lock StartWorkers takes, so a task queued
			// after the empty check always finds a free place for a new worker.
			lock (workers)
			{
				lock (queue)
				{
					if (queue.Count == 0)
					{
						workers.Remove(Thread.CurrentThread);
						return;
					}
					task = queue.Dequeue();
					activeCount++;
				}
			}
			// The task is still counted while its handlers run, so a task they queue keeps the
			// pool from being drained.
			try
			{
				RaiseTask(ProcessTask(task) ? TaskCompleted : TaskFailed, task);
			}
			catch (Exception ex)
			{
				AppLogger.Instance.Warning(ex.ToString());
			}
			bool drained;
			lock (queue)
			{
				activeCount--;
				drained = queue.Count == 0 && activeCount == 0;
			}
			if (drained)
			{
				IdleHandler handler = Drained;
				if (handler != null)
				{
					handler();
				}
			}
		}
	}
}
