using System.Collections;
using UnityEngine;

namespace JupiterIncident;

/// <summary>
/// Runs the plug-in's coroutines on one hidden object that survives scene loads, so static code can wait.
/// </summary>
public class Runner : MonoBehaviour
{
    private static Runner instance;

    public static Coroutine Run(IEnumerator routine)
    {
        if (instance == null)
        {
            var go = new GameObject("JupiterIncidentRunner") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Runner>();
        }
        return instance.StartCoroutine(routine);
    }

    /// <summary>
    /// A null routine, or one from before the runner existed, is ignored.
    /// </summary>
    public static void Stop(Coroutine routine)
    {
        if (routine != null && instance != null) instance.StopCoroutine(routine);
    }
}
