/*
 * One player's input for a tick in full-precision form. It holds a tick and a sourceTick, the
 * slot, move and aim axes, and four button bools. It also holds pointer and swipe vectors, plus
 * paddle position and velocity.
 */
using System;
using UnityEngine;

[Serializable]
public struct NetworkInputSample
{
    public ushort tick;
    public ushort sourceTick;
    public NetworkPlayerSlot playerSlot;
    public float moveInput;
    public Vector2 aimInput;
    public bool launchPressed;
    public bool pointerPressed;
    public bool swipeCompleted;
    public bool abilityPressed;
    public Vector2 pointerPosition;
    public Vector2 swipeVector;
    public float paddlePositionX;
    public float paddleVelocityX;
}
