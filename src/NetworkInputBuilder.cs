/*
 * Converts between NetworkInputSample and its packed wire form NetworkInputPacket through
 * NetworkPacker. BuildPacket packs each field, and ReadPacket applies the matching unpack to the
 * same packet field. A new input field therefore needs a pack call here, an unpack call below and
 * a packet field.
 */
using UnityEngine;

public static class NetworkInputBuilder
{
    /// <summary>
    /// Only sourceTick travels as a tick, and the sample's tick and playerSlot are not sent. The
    /// four buttons share one flags value, and each is read back by its own unpack call.
    /// </summary>
    public static NetworkInputPacket BuildPacket(NetworkInputSample sample)
    {
        return new NetworkInputPacket
        {
            sourceTick = sample.sourceTick,
            moveInput = NetworkPacker.PackNormalizedInput(sample.moveInput),
            aimX = NetworkPacker.PackNormalizedInput(sample.aimInput.x),
            aimY = NetworkPacker.PackNormalizedInput(sample.aimInput.y),
            pointerPositionX = NetworkPacker.PackScreenSpace(sample.pointerPosition.x),
            pointerPositionY = NetworkPacker.PackScreenSpace(sample.pointerPosition.y),
            swipeX = NetworkPacker.PackScreenSpace(sample.swipeVector.x),
            swipeY = NetworkPacker.PackScreenSpace(sample.swipeVector.y),
            paddlePositionX = NetworkPacker.PackPosition(sample.paddlePositionX),
            paddleVelocityX = NetworkPacker.PackVelocity(sample.paddleVelocityX),
            flags = NetworkPacker.PackInputFlags(
                sample.launchPressed,
                sample.pointerPressed,
                sample.swipeCompleted,
                sample.abilityPressed)
        };
    }

    /// <summary>
    /// The packet carries neither a tick nor a slot, so tick 0 and slot None are placeholders here
    /// rather than received values. Each remaining field goes through the unpack function that
    /// matches the pack function BuildPacket used for it.
    /// </summary>
    public static NetworkInputSample ReadPacket(NetworkInputPacket packet)
    {
        return new NetworkInputSample
        {
            tick = 0,
            sourceTick = packet.sourceTick,
            playerSlot = NetworkPlayerSlot.None,
            moveInput = NetworkPacker.UnpackNormalizedInput(packet.moveInput),
            aimInput = new Vector2(
                NetworkPacker.UnpackNormalizedInput(packet.aimX),
                NetworkPacker.UnpackNormalizedInput(packet.aimY)),
            launchPressed = NetworkPacker.UnpackInputLaunchPressed(packet.flags),
            pointerPressed = NetworkPacker.UnpackInputPointerPressed(packet.flags),
            swipeCompleted = NetworkPacker.UnpackInputSwipeCompleted(packet.flags),
            abilityPressed = NetworkPacker.UnpackInputAbilityPressed(packet.flags),
            pointerPosition = new Vector2(
                NetworkPacker.UnpackScreenSpace(packet.pointerPositionX),
                NetworkPacker.UnpackScreenSpace(packet.pointerPositionY)),
            swipeVector = new Vector2(
                NetworkPacker.UnpackScreenSpace(packet.swipeX),
                NetworkPacker.UnpackScreenSpace(packet.swipeY)),
            paddlePositionX = NetworkPacker.UnpackPosition(packet.paddlePositionX),
            paddleVelocityX = NetworkPacker.UnpackVelocity(packet.paddleVelocityX)
        };
    }
}
