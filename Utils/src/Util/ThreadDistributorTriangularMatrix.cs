using System;

namespace Utils.Util
{
	/// <summary>
	/// Runs a job for each pair (i, j) with j &lt; i &lt; n, the lower triangle of an n by n matrix,
	/// on up to nthreads threads; Start returns when all are done.
	/// </summary>
	public class ThreadDistributorTriangularMatrix
	{
		private readonly ThreadDistributor distributor;

		public ThreadDistributorTriangularMatrix(int nthreads, int n, Action<int, int> job)
		{
			distributor = new ThreadDistributor(nthreads, n, i =>
			{
				for (int j = 0; j < i; j++) job(i, j);
			});
		}

		public void Start()
		{
			distributor.Start();
		}
	}
}
