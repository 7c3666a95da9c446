/*
 * ScriptableObject holding sprite and material-template addresses for three brick tiers under one
 * skin id. TryResolveTier loads a tier's pair from the BattleBricks scope, and OnValidate keeps
 * the stored strings tidy in the editor.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "BrickVisualMap", menuName = "IxleTor/Visuals/Brick Visual Map")]
public sealed class BrickVisualMap : ScriptableObject
{
    [Header("Identity")]
    [SerializeField] private string skinId = "default";

    [Header("Tier 1")]
    [SerializeField] private string tier1SpriteAddress;
    [SerializeField] private string tier1MaterialTemplateAddress;

    [Header("Tier 2")]
    [SerializeField] private string tier2SpriteAddress;
    [SerializeField] private string tier2MaterialTemplateAddress;

    [Header("Tier 3")]
    [SerializeField] private string tier3SpriteAddress;
    [SerializeField] private string tier3MaterialTemplateAddress;

    public string SkinId => skinId;

    public bool TryResolveTier(BrickTier tier, out Sprite sprite, out Material materialTemplate)
    {
        string spriteAddress;
        string materialAddress;

        switch (tier)
        {
            case BrickTier.Tier1:
                spriteAddress = tier1SpriteAddress;
                materialAddress = tier1MaterialTemplateAddress;
                break;
            case BrickTier.Tier2:
                spriteAddress = tier2SpriteAddress;
                materialAddress = tier2MaterialTemplateAddress;
                break;
            // Any tier other than Tier1 or Tier2 uses the Tier 3 addresses.
            default:
                spriteAddress = tier3SpriteAddress;
                materialAddress = tier3MaterialTemplateAddress;
                break;
        }

        sprite = VisualAssetService.GetSprite(spriteAddress, VisualAssetScope.BattleBricks);
        materialTemplate = VisualAssetService.GetMaterial(materialAddress, VisualAssetScope.BattleBricks);
        // Succeeds only when both assets loaded; the out sprite may still be set when only the
        // material failed.
        return sprite != null && materialTemplate != null;
    }

    private void OnValidate()
    {
        // Blank skin ids become "default", and blank addresses become empty strings; other values
        // are trimmed.
        skinId = string.IsNullOrWhiteSpace(skinId) ? "default" : skinId.Trim();
        tier1SpriteAddress = NormalizeAddress(tier1SpriteAddress);
        tier1MaterialTemplateAddress = NormalizeAddress(tier1MaterialTemplateAddress);
        tier2SpriteAddress = NormalizeAddress(tier2SpriteAddress);
        tier2MaterialTemplateAddress = NormalizeAddress(tier2MaterialTemplateAddress);
        tier3SpriteAddress = NormalizeAddress(tier3SpriteAddress);
        tier3MaterialTemplateAddress = NormalizeAddress(tier3MaterialTemplateAddress);
    }

    private static string NormalizeAddress(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}
