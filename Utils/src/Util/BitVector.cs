/*
 * Holds a fixed number of bits packed into 64-bit words, where index / 64 picks the word and index
 * % 64 the bit inside it.
 */
using System.Text;

namespace Utils.Util {
    public class BitVector
    {
        private readonly long n;
        private readonly ulong[] data;

        public BitVector(long n)
        {
            this.n = n;
            // Always one word more than n / 64, so n = 64 gets two words and n = 0 gets one.
            long m = n / 64 + 1;
            data = new ulong[m];
        }

        public long Count => n;

        public void Set(long index, bool value)
        {
            if (value)
            {
                this.Set(index);
            }
            else
            {
                this.Clear(index);
            }
        }

        public void Set(long index)
        {
            long arrayIndex = index / 64;
            int bitOffset = (int)(index % 64);

            // OR sets only this bit; Clear uses AND with the inverted mask to drop it.
            data[arrayIndex] |= (1UL << bitOffset);
        }

        public bool Get(long index)
        {
            long arrayIndex = index / 64;
            int bitOffset = (int)(index % 64);

            // Shifting 1L by 63 gives the sign bit, still non-zero after the AND, so the test
            // works for the top bit too.
            return ((long)data[arrayIndex] & (1L << bitOffset)) != 0;
        }

        public void Clear(long index)
        {
            long arrayIndex = index / 64;
            int bitOffset = (int)(index % 64);

            data[arrayIndex] &= ~(1UL << bitOffset);
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            for (int i = 0; i < n; i++)
            {
                // One character per bit, index 0 first.
                builder.Append(this.Get(i) ? "1" : "0");
            }
            return builder.ToString();
        }
    }
}
