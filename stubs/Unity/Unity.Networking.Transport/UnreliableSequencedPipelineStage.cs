// Stand-in for Unity Transport: the unreliable sequenced pipeline stage, named to CreatePipeline.
namespace Unity.Networking.Transport
{
    /// <summary>
    /// Marks a pipeline that sends once and drops any message older than the newest one received.
    /// </summary>
    public struct UnreliableSequencedPipelineStage
    {
    }
}
