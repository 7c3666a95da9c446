/*
 * Turns server gameplay events carried in snapshots into client effects, presenting each event at
 * most once. Apply walks a snapshot's events in array order, skips any whose id is not above the
 * highest id already presented, and passes new ones to Present. Present notifies the bound ball,
 * then routes paddle and brick kinds to helpers that find their target and unpack fields through
 * NetworkPacker. After Reset, ids are compared from zero again.
 */
using UnityEngine;

/// <summary>Replays server fact events exactly once through existing client presentation APIs.</summary>
public sealed class NetworkGameplayEventPresenter
{
  /// <summary>
  /// Highest event id presented so far; because the check is strictly greater, an event with id 0
  /// is never presented.
  /// </summary>
  private uint lastPresentedEventId;

  public void Reset()
  {
    lastPresentedEventId = 0;
  }

  public void Apply(NetworkSnapshot snapshot, NetworkSnapshotObjectBindings bindings)
  {
    if (snapshot.gameplayEvents == null || bindings == null)
      return;

    for (int i = 0; i < snapshot.gameplayEvents.Length; i++)
    {
      NetworkGameplayEventState gameplayEvent = snapshot.gameplayEvents[i];
      // Events are compared against a running maximum, so one repeated from an earlier snapshot,
      // or listed after a higher id, is dropped.
      if (gameplayEvent.eventId <= lastPresentedEventId)
        continue;

      lastPresentedEventId = gameplayEvent.eventId;
      Present(gameplayEvent, bindings);
    }
  }

  private static void Present(NetworkGameplayEventState gameplayEvent, NetworkSnapshotObjectBindings bindings)
  {
    var kind = (NetworkGameplayEventKind)gameplayEvent.eventKind;
    Ball ball = ResolveBall(bindings.balls, gameplayEvent.ballId);
    // Any kind with a resolvable ball, including None, reaches the ball before kind-specific
    // handling.
    if (ball)
      ball.PlayAuthoritativeGameplayEvent(kind);

    switch (kind)
    {
      case NetworkGameplayEventKind.PaddleHit:
        PresentPaddleHit(gameplayEvent, bindings.paddles);
        break;
      case NetworkGameplayEventKind.BrickDamaged:
      case NetworkGameplayEventKind.BrickHealed:
      case NetworkGameplayEventKind.BrickConverted:
        PresentBrickHit(gameplayEvent, bindings.bricks);
        break;
    }
  }

  private static void PresentPaddleHit(NetworkGameplayEventState gameplayEvent, Paddle[] paddles)
  {
    // Subject 2 selects the second paddle; any other subject value maps to the first.
    int paddleIndex = gameplayEvent.subjectId == 2 ? 1 : 0;
    if (paddles == null || paddleIndex >= paddles.Length || !paddles[paddleIndex])
      return;

    // The amount is divided by 1000 and clamped, so 500 gives 0.5 and 1500 gives 1.
    float intensity = Mathf.Clamp01(gameplayEvent.amount / 1000f);
    paddles[paddleIndex].PlayAuthoritativeImpact(intensity);
  }

  private static void PresentBrickHit(NetworkGameplayEventState gameplayEvent, Brick[] bricks)
  {
    BrickLocation location = NetworkPacker.UnpackBrickLocation(gameplayEvent.subjectId);
    Brick brick = FindBrick(bricks, location);
    if (!brick)
      return;

    Vector2 center = new(
      NetworkPacker.UnpackPosition(gameplayEvent.positionX),
      NetworkPacker.UnpackPosition(gameplayEvent.positionY));
    Vector2 normal = new(
      NetworkPacker.UnpackVelocity(gameplayEvent.normalX),
      NetworkPacker.UnpackVelocity(gameplayEvent.normalY));
    // BrickHealed plays the impact without audio; damage and conversion play it with audio.
    brick.PlayAuthoritativeImpact(
      NetworkPacker.UnpackHealth(gameplayEvent.amount),
      center,
      normal,
      playAudio: gameplayEvent.eventKind != (byte)NetworkGameplayEventKind.BrickHealed);
  }

  private static Ball ResolveBall(Ball[] balls, byte ballId)
  {
    // A ball id outside the array yields null, so no ball effect plays.
    return balls != null && ballId < balls.Length ? balls[ballId] : null;
  }

  private static Brick FindBrick(Brick[] bricks, BrickLocation location)
  {
    if (bricks == null)
      return null;

    // Linear scan; the first live brick whose location equals the unpacked one is used.
    foreach (Brick brick in bricks)
    {
      if (brick && brick.Location.Equals(location))
        return brick;
    }

    return null;
  }
}
