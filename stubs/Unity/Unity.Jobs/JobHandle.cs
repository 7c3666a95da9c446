// Stand-in for Unity.Jobs: the handle of a scheduled job.
namespace Unity.Jobs
{
    /// <summary>
    /// The stand-in's jobs run when they are scheduled, so completing one has nothing left to wait for.
    /// </summary>
    public struct JobHandle
    {
        public void Complete()
        {
        }
    }
}
