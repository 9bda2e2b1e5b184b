using System;
using System.Threading;

namespace Utils.Util
{
	/// <summary>
	/// Runs a job for each index 0 to n - 1 on up to nthreads threads; Start returns when all are done.
	/// Each thread takes the next index not yet taken.
	/// </summary>
	public class ThreadDistributor
	{
		private readonly int nthreads;
		private readonly int n;
		private readonly Action<int> job;
		private int next = -1;

		public ThreadDistributor(int nthreads, int n, Action<int> job)
		{
			this.nthreads = Math.Max(1, Math.Min(nthreads, n));
			this.n = n;
			this.job = job;
		}

		public void Start()
		{
			Exception error = null;
			Thread[] threads = new Thread[nthreads];
			for (int t = 0; t < threads.Length; t++)
			{
				threads[t] = new Thread(() =>
				{
					try
					{
						int i;
						while ((i = Interlocked.Increment(ref next)) < n) job(i);
					}
					catch (Exception e)
					{
						error = e;
					}
				});
				threads[t].Start();
			}
			foreach (Thread thread in threads) thread.Join();
			if (error != null) throw new Exception("A job failed: " + error.Message, error);
		}
	}
}
