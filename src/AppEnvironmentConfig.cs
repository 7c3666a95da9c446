/*
 * Holds the per-environment endpoint settings as a Unity asset and checks them before they are
 * used. ValidateOrThrow normalizes both URLs and requires the publishable key. It then pulls the
 * project reference out of the Supabase host and compares it with the constant tied to the
 * selected environment. Every failure is raised as an exception rather than returned, so callers
 * either get a consistent configuration or stop.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "AppEnvironmentConfig", menuName = "Configuration/App Environment Config")]
public sealed class AppEnvironmentConfig : ScriptableObject
{
    /// <summary>
    /// ValidateProjectRef compares these constants with the subdomain parsed from the Supabase URL
    /// using ordinal comparison, so case must match exactly.
    /// </summary>
    private const string DevelopmentProjectRef = "your-development-project-ref";
    private const string BetaProjectRef = "your-beta-project-ref";

    [SerializeField]
    private AppEnvironment environment;

    [SerializeField]
    private string supabaseUrl = string.Empty;

    [SerializeField]
    private string supabasePublishableKey = string.Empty;

    [SerializeField]
    private string apiBaseUrl = string.Empty;

    public AppEnvironment Environment => environment;

    public string SupabaseUrl => supabaseUrl;

    public string SupabasePublishableKey => supabasePublishableKey;

    public string ApiBaseUrl => apiBaseUrl;

    /// <summary>
    /// Parses the raw serialized value on every read, not the normalized one. An empty or malformed
    /// URL throws from the Uri constructor before any of the checks in ExtractSupabaseProjectRef
    /// run.
    /// </summary>
    public string SupabaseProjectRef => ExtractSupabaseProjectRef(new Uri(SupabaseUrl));

    public void ValidateOrThrow()
    {
        // The API URL is normalized only for its validation checks, and its result is discarded.
        // The Supabase URL's normalized form is kept for parsing below.
        string normalizedSupabaseUrl = NormalizeRequiredUrl(supabaseUrl, nameof(supabaseUrl));
        NormalizeRequiredUrl(apiBaseUrl, nameof(apiBaseUrl));

        if (string.IsNullOrWhiteSpace(supabasePublishableKey))
        {
            throw new InvalidOperationException("Supabase publishable key is missing.");
        }

        string actualProjectRef = ExtractSupabaseProjectRef(new Uri(normalizedSupabaseUrl));
        // Any enum value other than Development and Beta reaches the default branch and throws, so
        // a new environment needs both a case here and its own constant.
        switch (environment)
        {
            case AppEnvironment.Development:
                ValidateProjectRef(actualProjectRef, DevelopmentProjectRef);
                break;
            case AppEnvironment.Beta:
                ValidateProjectRef(actualProjectRef, BetaProjectRef);
                break;
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(environment),
                    environment,
                    "Unsupported application environment.");
        }
    }

    private static string NormalizeRequiredUrl(string rawValue, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            throw new InvalidOperationException($"{fieldName} is missing.");
        }

        string trimmedValue = rawValue.Trim();
        // Requiring an absolute URI rejects relative strings such as "api/v1". The scheme check
        // after it accepts only https, compared case-insensitively.
        if (!Uri.TryCreate(trimmedValue, UriKind.Absolute, out Uri uri))
        {
            throw new InvalidOperationException($"{fieldName} must be an absolute URL.");
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"{fieldName} must use HTTPS.");
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidOperationException($"{fieldName} must not contain credentials.");
        }

        // Only trailing slashes are removed. A root URL still parses afterwards to AbsolutePath
        // "/", which ExtractSupabaseProjectRef requires.
        return trimmedValue.TrimEnd('/');
    }

    private static string ExtractSupabaseProjectRef(Uri uri)
    {
        const string suffix = ".supabase.co";
        string host = uri.Host;
        if (!host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Supabase URL must use a supabase.co project host.");
        }

        // A bare project URL has AbsolutePath "/", so any path segment, query string or fragment
        // is rejected.
        if (uri.AbsolutePath != "/" ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidOperationException("Supabase URL must be the bare project URL.");
        }

        // Removes the suffix, for example "abc.supabase.co" becomes "abc". If nothing usable
        // remains before the suffix, the check below throws.
        string projectRef = host.Substring(0, host.Length - suffix.Length);
        if (string.IsNullOrWhiteSpace(projectRef))
        {
            throw new InvalidOperationException("Supabase project reference could not be resolved.");
        }

        return projectRef;
    }

    private static void ValidateProjectRef(string actualProjectRef, string expectedProjectRef)
    {
        if (!string.Equals(actualProjectRef, expectedProjectRef, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Supabase project does not match the selected application environment.");
        }
    }
}
