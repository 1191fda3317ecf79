using TMPro;
using UnityEngine;

/// <summary>
/// Expects a TMP_InputField on the same GameObject; Awake reads it without a null check, so a
/// missing field throws here.
/// </summary>
public class ColorTagLiveEditor : MonoBehaviour
{
    private TMP_InputField inputField;
    private TMP_Text overlayText;

    // Hex color codes per line, you can change these at runtime
    [Header("Color settings")]
    public string[] colorCodes;

    void Awake()
    {
        inputField = GetComponent<TMP_InputField>();

        // Create overlay text
        GameObject overlayObj = new GameObject("OverlayText", typeof(RectTransform), typeof(TextMeshProUGUI));
        overlayObj.transform.SetParent(inputField.transform, false);
        overlayText = overlayObj.GetComponent<TMP_Text>();
        overlayText.font = inputField.textComponent.font;
        overlayText.fontSize = inputField.textComponent.fontSize;
        overlayText.alignment = inputField.textComponent.alignment;
        overlayText.raycastTarget = false;
        // The overlay shows the text, as the field's own text is made transparent below.
        overlayText.enabled = true;

        // Stretch overlay to input field
        RectTransform rt = overlayText.rectTransform;
        // Zero offsets with full anchors make the overlay cover the field's rect exactly, so
        // coloured lines sit over the hidden input text.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        // Make input text invisible
        inputField.textComponent.color = new Color(0, 0, 0, 0);

        // Update overlay while typing
        inputField.onValueChanged.AddListener(UpdateOverlayText);

        // Initial
        UpdateOverlayText(inputField.text);
    }

    /// <summary>
    /// Line i takes colorCodes[i]; lines past the array end fall back to white. Example: with two
    /// codes and "a\nb\nc", the third line becomes &lt;color=#FFFFFF&gt;c&lt;/color&gt;.
    /// </summary>
    void UpdateOverlayText(string text)
    {
        // An empty input still yields one empty line, so the result is a single empty color tag.
        string[] lines = text.Split('\n');
        string coloredText = "";

        for (int i = 0; i < lines.Length; i++)
        {
            string color = (i < colorCodes.Length) ? colorCodes[i] : "#FFFFFF";
            coloredText += $"<color={color}>{lines[i]}</color>";
            // The newline is added only between lines, so the output keeps the input's line count
            // without a trailing break.
            if (i < lines.Length - 1) coloredText += "\n";
        }

        overlayText.text = coloredText;
    }

    // Call this when you want to save/send final text
    public string GetFinalRichText()
    {
        return overlayText.text;
    }
}
