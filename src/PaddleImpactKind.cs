/// <summary>
/// Paddle impact zones: the beam, near a cap, or the extreme cap.
/// </summary>
public enum PaddleImpactKind : byte
{
    Beam = 0,
    NearCap = 1,
    ExtremeCap = 2
}
