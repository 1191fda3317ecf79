/*
 * Handles a click on a lecture list entry. It records the lecture id in APIHandler. It then shows
 * the transcript screen for the current lecture, or, for a past one, a prompt screen with its
 * description split into colored sentences.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LectureItem : MonoBehaviour
{
    public string descreption;
    public GameObject prmotScreen;
    public bool isCurrent;
    public TMP_InputField descriptionInputField; // Assign in inspector
    public Color[] colors; // Array of colors to cycle through
    public TMP_Text descreptionText;
    public string lectureID;
    // Start is called before the first frame update
    public void Start()
    {
        GetComponent<Button>().onClick.AddListener(() => {
            GoToPromotScreen();
        });
    }

    /// <summary>
    /// colors must hold at least one entry and descreption must be set whenever
    /// descriptionInputField is assigned. Example: "A. B." splits into "A", " B" and "", which
    /// gives two lines in colors[0] and colors[1]; the empty tail is skipped.
    /// </summary>
    private void GoToPromotScreen()
    {
        APIHandler.instance.lectureID = lectureID;
        if (!isCurrent)
        {
            if (prmotScreen != null)
            {
                prmotScreen.SetActive(true);
            }

            if (descriptionInputField != null)
            {
                descriptionInputField.text = string.Empty;

                // Split descreption on '.' and add each chunk back with a '.' and a rotating color
                string[] parts = descreption.Split(new char[] { '.' }, System.StringSplitOptions.None);

                string coloredText = "";
                int colorIndex = 0;
                for (int i = 0; i < parts.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(parts[i]))
                        continue;

                    string colorHex = ColorUtility.ToHtmlStringRGB(colors[colorIndex]);
                    // Every kept chunk gets a period back, so "A.B" also becomes two lines, each
                    // ending in a period.
                    coloredText += $"<color=#{colorHex}>{parts[i].Trim()}.</color>\n";

                    colorIndex++;
                    if (colorIndex >= colors.Length)
                        colorIndex = 0;
                }

                descriptionInputField.text = coloredText;


                descriptionInputField.interactable = false;
                descreptionText.fontSize = 55;

            }
        }
        else
        {
            APIHandler.instance.transscriptScreen.SetActive(true);
            APIHandler.instance.dashboardScreen.SetActive(false);
        }
        // ClosePanel runs on both paths, after the screen switch.
        APIHandler.instance.ClosePanel();

    }

}
