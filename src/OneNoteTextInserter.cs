using System;
using System.Runtime.InteropServices;

namespace OneNoteHelperLibrary
{
    /// <summary>
    /// Types keystrokes into the foreground window through the Windows API. The keys use SendKeys
    /// notation: '^' holds Ctrl, '+' Shift and '%' Alt for the next character, so "^v" pastes.
    /// Any other character is typed as it is.
    /// </summary>
    public static class OneNoteTextInserter
    {
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        [DllImport("user32.dll")]
        private static extern short VkKeyScan(char ch);

        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const byte VK_SHIFT = 0x10;
        private const byte VK_CONTROL = 0x11;
        private const byte VK_MENU = 0x12;

        public static void InsertTextAtCaret(string keys)
        {
            byte? modifier = null;
            foreach (char c in keys)
            {
                if (modifier == null && (c == '^' || c == '+' || c == '%'))
                {
                    modifier = c == '^' ? VK_CONTROL : c == '+' ? VK_SHIFT : VK_MENU;
                    continue;
                }

                short scan = VkKeyScan(c);
                // The high byte of VkKeyScan says whether Shift is needed for this character.
                bool shift = (scan & 0x100) != 0;
                byte vk = (byte)(scan & 0xFF);

                if (modifier != null) keybd_event(modifier.Value, 0, 0, UIntPtr.Zero);
                if (shift) keybd_event(VK_SHIFT, 0, 0, UIntPtr.Zero);
                keybd_event(vk, 0, 0, UIntPtr.Zero);
                keybd_event(vk, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                if (shift) keybd_event(VK_SHIFT, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                if (modifier != null) keybd_event(modifier.Value, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                modifier = null;
            }
        }
    }
}
