/*
 * Returns increasing ids from one static counter by atomic increment; the first call returns 1.
 */
using System.Threading;

namespace Jalvivex.Workflows.Contracts.Services
{
    public static class IdGenerator
    {
        private static long _counter;
        public static long NextId()
        {
            return Interlocked.Increment(ref _counter); 
        }
    }
}
