/*
 * Fills a dropdown with the system's microphones and restores the last choice from PlayerPrefs. It
 * keeps APIHandler.selectedMicrophone and the saved choice in step with the dropdown. Every two
 * seconds it rebuilds the list when the device count changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MicrophonePicker : MonoBehaviour
{
    public Dropdown microphoneDropdown;
    private List<string> availableMicrophones = new List<string>();
    private string selectedMicKey = "SelectedMic";
    private string currentMic = "";

    // Start is called before the first frame update
    void Start()
    {
        RefreshMicrophones();
        // The listener is added after the first refresh, so setting the initial dropdown value
        // there does not call OnDropdownChanged.
        microphoneDropdown.onValueChanged.AddListener(OnDropdownChanged);

        // Start checking for microphone changes every 2 seconds
        InvokeRepeating("CheckForMicrophoneChange", 2f, 2f);
    }

    private void RefreshMicrophones()
    {
        availableMicrophones.Clear();
        microphoneDropdown.ClearOptions();

        // Add microphones dynamically
        foreach (string device in Microphone.devices)
        {
            availableMicrophones.Add(device);
        }

        microphoneDropdown.AddOptions(availableMicrophones);

        // Load last selected microphone
        LoadLastSelection();
    }

    /// <summary>
    /// A saved name that is no longer present falls back to the first device. With no devices,
    /// currentMic keeps its earlier value, which starts out empty, and that value is written back.
    /// </summary>
    private void LoadLastSelection()
    {
        string savedMic = PlayerPrefs.GetString(selectedMicKey, "");
        int savedIndex = availableMicrophones.IndexOf(savedMic);

        if (savedIndex < 0 && availableMicrophones.Count > 0)
        {
            currentMic = availableMicrophones[0];
            microphoneDropdown.value = 0; // Default to first option
        }
        else if (savedIndex >= 0)
        {
            currentMic = savedMic;
            microphoneDropdown.value = savedIndex;
        }
        APIHandler.instance.selectedMicrophone = currentMic;
        microphoneDropdown.RefreshShownValue();
        PlayerPrefs.SetString(selectedMicKey, currentMic);
        PlayerPrefs.Save();
    }

    public void OnDropdownChanged(int index)
    {
        if (index >= 0 && index < availableMicrophones.Count)
        {
            currentMic = availableMicrophones[index];

            // Save selection
            PlayerPrefs.SetString(selectedMicKey, currentMic);
            PlayerPrefs.Save();

            Debug.Log("Microphone changed to: " + currentMic);
            APIHandler.instance.selectedMicrophone = currentMic;
        }
    }

    private void CheckForMicrophoneChange()
    {
        // Only the count is compared, so swapping one device for another with the same total
        // leaves the list unchanged.
        if (Microphone.devices.Length != availableMicrophones.Count)
        {
            RefreshMicrophones();
        }
    }

    public string GetSelectedMicrophone()
    {
        return currentMic;
    }
}
