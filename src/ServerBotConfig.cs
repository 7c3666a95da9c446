/*
 * Describes one bot player: its slot, id, fixed rating, rank, behaviour version, warden choices
 * and behaviour tuning.
 */
using System;

[Serializable]
public struct ServerBotConfig
{
    public NetworkPlayerSlot playerSlot;
    public string playerId;
    public int fixedElo;
    public string rankId;
    public string behaviourVersion;
    public string wardenId;
    public string wardenSkinId;
    public ServerBotBehaviourSettings behaviour;

    public bool IsAssigned
    {
        get
        {
            // A slot other than Bottom or Top, or a null, empty or whitespace-only id, leaves the
            // bot unassigned.
            return (playerSlot == NetworkPlayerSlot.Bottom || playerSlot == NetworkPlayerSlot.Top) &&
                !string.IsNullOrWhiteSpace(playerId);
        }
    }
}
