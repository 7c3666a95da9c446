/*
 * Finds a component of type T for a caller. An already assigned, non-destroyed reference is
 * returned as is. Otherwise the search walks from the context's transform up through each parent
 * and returns the first match, or null when none is found or the context is missing.
 */
using UnityEngine;

public static class ComponentResolver
{
    public static T ResolveFromSelfOrParents<T>(Component context, T current)
        where T : Component
    {
        return current ? current : GetComponentInSelfOrParents<T>(context);
    }

    private static T GetComponentInSelfOrParents<T>(Component context)
        where T : Component
    {
        if (!context)
        {
            return null;
        }

        Transform current = context.transform;
        while (current)
        {
            if (current.TryGetComponent(out T typedComponent))
            {
                return typedComponent;
            }

            current = current.parent;
        }

        return null;
    }
}
