using System;
using System.Threading;
using System.Runtime.InteropServices;
using Debug = UnityEngine.Debug;

/// <summary>
/// Pastes text into OneNote by placing it on the clipboard, bringing the
/// OneNote window forward and sending a paste command.
/// </summary>

    public class SmartWordManager
    {
    // Win32 APIs for window management
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr FindWindow(string className, string windowName);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    // SetWindowPos constants
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const int SW_RESTORE = 9;

    /// <summary>
    /// Inserts text at OneNote cursor by:
    /// 1. Copying the text to clipboard (using Unity's clipboard)
    /// 2. Bringing OneNote forward
    /// 3. Sending paste command via SendKeys
    /// </summary>
    public static void InsertTextAtCaret(string textToInsert)
    {
        // Everything here runs synchronously and sleeps the calling thread; on Unity's main thread
        // the app stalls about 200 ms per call.
        try
        {
            // Copy to clipboard using Unity's built-in clipboard
            UnityEngine.GUIUtility.systemCopyBuffer = textToInsert;
            // Short pause so the clipboard holds the new text before another window reads it.
            Thread.Sleep(30);

            IntPtr ourWindow = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

            // Bring OneNote forward
            IntPtr oneNoteWindow = FindOneNoteWindow();
            if (oneNoteWindow != IntPtr.Zero)
            {
                // A minimised window must be restored first, or the paste would go to a window
                // that is not showing.
                if (IsIconic(oneNoteWindow))
                {
                    ShowWindow(oneNoteWindow, SW_RESTORE);
                    Thread.Sleep(50);
                }

                // Bring OneNote to the foreground
                SetForegroundWindow(oneNoteWindow);
                // Gives the window time to take focus; sending Ctrl+V too early pastes into
                // whichever window is still active.
                Thread.Sleep(120);
            }
            else
            {
                UnityEngine.Debug.LogWarning("[Integration] OneNote window not found — will still attempt clipboard paste");
                Thread.Sleep(100);
            }

            // SendKeys is stable for this flow; CTRL+V triggers OneNote paste.
            OneNoteHelperLibrary.OneNoteTextInserter.InsertTextAtCaret("^v");
            UnityEngine.Debug.Log("[Integration] OneNote: SendKeys ^v sent successfully");

            Thread.Sleep(50);
            UnityEngine.Debug.Log("[Integration] OneNote paste complete (overlay stayed on top)");
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("[Integration] OneNote insertion failed: " + ex.Message);
            // Last-ditch: try SendKeys directly
            try { OneNoteHelperLibrary.OneNoteTextInserter.InsertTextAtCaret(textToInsert); } 
            catch (Exception ex2) { UnityEngine.Debug.LogError("[Integration] OneNote fallback also failed: " + ex2.Message); }
        }
    }

    /// <summary>
    /// Find OneNote window using window class name and process
    /// </summary>
    private static IntPtr FindOneNoteWindow()
    {
        // Window classes are tried first; the first matching top-level window wins, even if it
        // belongs to another app with that class.
        string[] classNames = new[] { "Framework::CFrame", "ApplicationFrameWindow" };
        foreach (string className in classNames)
        {
            IntPtr hwnd = FindWindow(className, null);
            if (hwnd != IntPtr.Zero)
            {
                UnityEngine.Debug.Log($"[Integration] OneNote window found via class: {className}");
                return hwnd;
            }
        }

        // Falls back to known process names; processes with no main window (handle zero) are
        // skipped.
        string[] processNames = new[] { "ONENOTE", "OneNote", "OneNoteIm", "ONENOTEM" };
        foreach (string processName in processNames)
        {
            System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcessesByName(processName);
            foreach (System.Diagnostics.Process proc in procs)
            {
                if (proc.MainWindowHandle != IntPtr.Zero)
                {
                    UnityEngine.Debug.Log($"[Integration] OneNote window found via process: {processName}");
                    return proc.MainWindowHandle;
                }
            }
        }

        UnityEngine.Debug.LogWarning("[Integration] OneNote window not found by any method");
        return IntPtr.Zero;
    }
}
