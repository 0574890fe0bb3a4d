/*
 * Holds one already-completed task with default(T) per type argument, reused on every access.
 */
using System.Threading.Tasks;

namespace HydraShared
{
    public static class Empty<T>
    {
        private static readonly Task<T> _task = System.Threading.Tasks.Task.FromResult<T>(default(T));

        public static Task<T> Task
        {
            get { return _task; }
        }
    }
}
