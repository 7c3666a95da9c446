/*
 * Unity-serialized pairing of a mission family id with a title template that displays the
 * mission's target count.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class MissionPresentationDefinition
{
    [SerializeField] private string familyId;
    [SerializeField] private string titleTemplate;

    public string FamilyId => familyId;
    public string TitleTemplate => titleTemplate;

    /// <summary>
    /// Both fields must be non-blank. Check this before calling FormatTitle, which calls Replace on
    /// the template.
    /// </summary>
    public bool IsValid
    {
        get
        {
            return !string.IsNullOrWhiteSpace(familyId)
                && !string.IsNullOrWhiteSpace(titleTemplate);
        }
    }

    public MissionPresentationDefinition(string familyId, string titleTemplate)
    {
        this.familyId = familyId;
        this.titleTemplate = titleTemplate;
    }

    public string FormatTitle(int target)
    {
        // Negative targets display as 0. "N0" uses the current culture's digit grouping, so 12500
        // becomes "12,500" under en-US, and every "{target}" in the template is replaced.
        string formattedTarget = Mathf.Max(0, target).ToString("N0");
        return titleTemplate.Replace("{target}", formattedTarget);
    }
}
