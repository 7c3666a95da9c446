/*
 * Exposes an assigned AppEnvironmentConfig to other components. It validates the config once in
 * Awake and again on every Config read, so a missing asset or invalid settings throw both at
 * startup and at each access.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class AppEnvironmentProvider : MonoBehaviour
{
    [SerializeField]
    private AppEnvironmentConfig config;

    public AppEnvironmentConfig Config
    {
        get
        {
            if (config == null)
            {
                throw new InvalidOperationException("App environment config has not been assigned.");
            }

            config.ValidateOrThrow();
            return config;
        }
    }

    private void Awake()
    {
        if (config == null)
        {
            throw new InvalidOperationException("App environment config has not been assigned.");
        }

        config.ValidateOrThrow();
    }
}
