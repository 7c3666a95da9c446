/*
 * An asset holding addresses for six panel textures. ApplyTo looks each address up through
 * VisualAssetService in the UI theme scope and binds the texture to the matching shader property
 * id from UIPanelShaderIds.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "IxleTor/UI Panel Map Set", fileName = "UI_Panel_MapSet")]
public sealed class UIPanelMapSet : ScriptableObject
{
    [SerializeField] private string coreMaskPackTexAddress;
    [SerializeField] private string effectsMaskPackTexAddress;
    [SerializeField] private string circuitLinesTexAddress;
    [SerializeField] private string gridDotsTexAddress;
    [SerializeField] private string scanlinesTexAddress;
    [SerializeField] private string glassNoiseTexAddress;

    public void ApplyTo(Material material)
    {
        // Unity's bool check also treats a destroyed material as missing.
        if (!material)
        {
            return;
        }

        SetTextureIfAssigned(material, UIPanelShaderIds.CoreMaskPackTex, coreMaskPackTexAddress);
        SetTextureIfAssigned(material, UIPanelShaderIds.EffectsMaskPackTex, effectsMaskPackTexAddress);
        SetTextureIfAssigned(material, UIPanelShaderIds.CircuitLinesTex, circuitLinesTexAddress);
        SetTextureIfAssigned(material, UIPanelShaderIds.GridDotsTex, gridDotsTexAddress);
        SetTextureIfAssigned(material, UIPanelShaderIds.ScanlinesTex, scanlinesTexAddress);
        SetTextureIfAssigned(material, UIPanelShaderIds.GlassNoiseTex, glassNoiseTexAddress);
    }

    private static void SetTextureIfAssigned(Material material, int propertyId, string textureAddress)
    {
        // A blank address leaves the material's current texture in that slot unchanged.
        if (string.IsNullOrWhiteSpace(textureAddress))
        {
            return;
        }

        Texture2D texture = VisualAssetService.GetTexture(textureAddress, VisualAssetScope.UiTheme);

        // A failed lookup also keeps the existing texture instead of clearing the slot.
        if (!texture)
        {
            return;
        }

        material.SetTexture(propertyId, texture);
    }
}
