/*
 * Animates one float shader property on a UI Graphic's material, ramping it from restingValue up
 * to pulsePeak and back when PlayPulse is called. Values are written through GetRuntimeMaterial,
 * which copies the graphic's current material into a component-owned clone and assigns it. The
 * original is remembered so that OnDestroy can restore it and destroy the clone. Timing uses
 * unscaled time, so a pulse runs even when the game is paused.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class UIMaterialPulseController : MonoBehaviour
{
    [Header("Target")]
    [SerializeField] private Graphic targetGraphic;
    [SerializeField] private float restingValue;

    [Header("Pulse")]
    [SerializeField] private string pulsePropertyName = "_Burst";
    [SerializeField] private float pulsePeak = 1f;
    [SerializeField] private float pulseInDuration = 0.08f;
    [SerializeField] private float pulseOutDuration = 0.35f;

    private Material runtimeMaterial;
    private Material sourceMaterial;
    /// <summary>
    /// The clone this component owns and destroys; sourceMaterial is the material it was copied
    /// from.
    /// </summary>
    private Material instanceMaterial;
    private int pulsePropertyId;
    private Coroutine pulseRoutine;

    private void Reset()
    {
        targetGraphic = GetComponent<Graphic>();
    }

    private void OnEnable()
    {
        ResolvePropertyId();
        // OnEnable reads targetGraphic, so it has to be assigned by then.
        runtimeMaterial = targetGraphic.material;
        SetPulseValue(restingValue);
    }

    private void OnDisable()
    {
        StopPulseRoutine();
        SetPulseValue(restingValue);
    }

    private void OnValidate()
    {
        ResolvePropertyId();
    }

    private void OnDestroy()
    {
        if (instanceMaterial)
        {
            if (targetGraphic && targetGraphic.material == instanceMaterial)
            {
                targetGraphic.material = sourceMaterial;
            }

            Destroy(instanceMaterial);
            instanceMaterial = null;
        }
    }

    private Material GetRuntimeMaterial()
    {
        Material current = targetGraphic.material;

        // A graphic that already shows the clone reuses it; if another material was assigned
        // since, the old clone is destroyed and the new material is cloned.
        if (!current || current == instanceMaterial)
        {
            return current;
        }

        if (instanceMaterial)
        {
            Destroy(instanceMaterial);
        }

        sourceMaterial = current;
        instanceMaterial = new Material(current);
        targetGraphic.material = instanceMaterial;
        return instanceMaterial;
    }

    public void PlayPulse()
    {
        runtimeMaterial = targetGraphic.material;

        if (!runtimeMaterial)
        {
            return;
        }

        StopPulseRoutine();
        // Resetting first means an interrupted pulse restarts from the resting value instead of
        // from its current height.
        SetPulseValue(restingValue);
        pulseRoutine = StartCoroutine(PulseRoutine());
    }

    private void SetPulseValue(float value)
    {
        runtimeMaterial = GetRuntimeMaterial();

        if (!runtimeMaterial)
        {
            return;
        }

        if (!runtimeMaterial.HasProperty(pulsePropertyId))
        {
            return;
        }

        runtimeMaterial.SetFloat(pulsePropertyId, value);
    }

    private IEnumerator PulseRoutine()
    {
        yield return LerpPulseValue(restingValue, pulsePeak, pulseInDuration);
        yield return LerpPulseValue(pulsePeak, restingValue, pulseOutDuration);

        pulseRoutine = null;
    }

    private IEnumerator LerpPulseValue(float from, float to, float duration)
    {
        // The 1 ms floor avoids dividing by zero; a 0 duration reaches its end value in one frame.
        duration = Mathf.Max(0.001f, duration);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            // For example, an elapsed time of 0.04 over a duration of 0.08 gives t = 0.5, the
            // midpoint between from and to.
            float t = Mathf.Clamp01(elapsed / duration);
            SetPulseValue(Mathf.Lerp(from, to, t));
            yield return null;
        }

        // Writes the exact end value after the last frame's clamped step.
        SetPulseValue(to);
    }

    private void ResolvePropertyId()
    {
        pulsePropertyId = Shader.PropertyToID(pulsePropertyName);
    }

    private void StopPulseRoutine()
    {
        if (pulseRoutine != null)
        {
            StopCoroutine(pulseRoutine);
        }

        pulseRoutine = null;
    }
}
