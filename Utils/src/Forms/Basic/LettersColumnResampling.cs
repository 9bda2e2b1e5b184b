namespace Utils.Forms.Basic
{
	public partial class Letters
	{
		/// <summary>
		/// Widens each column of the mask to dy rows by linear interpolation between neighbouring
		/// rows, as InterpolateRows does across columns.
		/// </summary>
		private static byte[,] InterpolateCols(byte[,] bytes, int dy)
		{
			var nx = bytes.GetLength(0);
			var result = new byte[nx, dy];
			for (var j = 0; j < dy; ++j)
			{
				var p = j / (double)(dy - 1) * (dimy - 1);
				var p1 = (int)System.Math.Floor(p + 1e-6);
				var p2 = p1 + 1;
				for (var i = 0; i < nx; ++i)
				{
					result[i, j] = p2 == dimy ? bytes[i, p1] : Weight(bytes[i, p1], bytes[i, p2], p1, p2, p);
				}
			}
			return result;
		}

		/// <summary>
		/// Shrinks each column of the mask to dy rows, each the mean of the source rows it covers.
		/// </summary>
		private static byte[,] AverageCols(byte[,] bytes, int dy)
		{
			var nx = bytes.GetLength(0);
			var result = new byte[nx, dy];
			for (var j = 0; j < dy; ++j)
			{
				var from = j * dimy / dy;
				var to = System.Math.Max(from + 1, (j + 1) * dimy / dy);
				for (var i = 0; i < nx; ++i)
				{
					var sum = 0;
					for (var k = from; k < to; ++k)
					{
						sum += bytes[i, k];
					}
					result[i, j] = (byte)(sum / (to - from));
				}
			}
			return result;
		}
	}
}
