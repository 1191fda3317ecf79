using UnityEngine;

public class ForegroundTracker : MonoBehaviour
{
    [SerializeField] float pollInterval = 0.1f; // 100 ms
    float t;

    void Update()
    {
        // Unscaled time keeps polling even when Time.timeScale is zero.
        t += Time.unscaledDeltaTime;
        if (t < pollInterval) return;
        t = 0f;

        PasteService.UpdateForeground();
    }
}
