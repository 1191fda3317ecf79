using UnityEngine;

public class WindowResizer : MonoBehaviour
{
    private int originalWidth;
    private int originalHeight;
    
    void Awake()
    {
        // Get the monitor's resolution
        originalWidth = Display.main.systemWidth;
        originalHeight = Display.main.systemHeight;
        
        // Set the window to match the monitor's resolution and maintain it
        Screen.SetResolution(originalWidth, originalHeight, FullScreenMode.Windowed);
    }
    
    /// <summary>
    /// Reapplies the monitor size read in Awake. The window size before launch is never recorded.
    /// </summary>
    void OnApplicationQuit()
    {
        // Restore the original resolution when the application exits
        Screen.SetResolution(originalWidth, originalHeight, FullScreenMode.Windowed);
    }
}
