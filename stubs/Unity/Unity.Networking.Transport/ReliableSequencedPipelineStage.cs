// Stand-in for Unity Transport: the reliable sequenced pipeline stage, named to CreatePipeline.
namespace Unity.Networking.Transport
{
    /// <summary>
    /// Marks a pipeline whose messages are resent until acknowledged and delivered once and in order.
    /// </summary>
    public struct ReliableSequencedPipelineStage
    {
    }
}
