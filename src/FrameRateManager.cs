/*
 * Disables vsync on Awake so the 60 fps target applies.
 */
using UnityEngine;

public class FrameRateManager : MonoBehaviour
{
    public float TargetFrameRate = 60.0f;

    void Awake()
    {
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = 60;
    }
}
