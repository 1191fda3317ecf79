using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The panels around the lecture text on the student screen: the suggestion popup shown when text
/// is sent to the notes document, and the text that was chosen.
/// </summary>
public class TestElevenLabsUI : MonoBehaviour
{
    public static TestElevenLabsUI instance;

    public GameObject speekPannel;
    public GameObject suggestionPopup;
    public Button tryAgainButton;
    public string selectedText;
    public string perviousText;
    public SpeechClip tts = new SpeechClip();
    public RectTransform lectureScreen;

    [System.Serializable]
    public class SpeechClip
    {
        // Holds the audio made for perviousText; InputFieldSelectionTest offers "try again" once it exists.
        public AudioClip audioClip;
    }

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Sizes the lecture screen to the text blocks just queued by GenerateText.
    /// </summary>
    public void ResizeScreen()
    {
        StartCoroutine(ResizeAfterQueue());
    }

    private IEnumerator ResizeAfterQueue()
    {
        // GenerateText adds its blocks after a Task.Yield, so they stand one frame later.
        yield return null;
        float height = 0f;
        foreach (Transform child in GenerateText.instance.parent.transform)
        {
            InputFieldSelectionTest item = child.GetComponent<InputFieldSelectionTest>();
            if (item != null)
            {
                height += item.inputFieldText.preferredHeight;
            }
        }
        lectureScreen.sizeDelta = new Vector2(lectureScreen.sizeDelta.x, height);
    }
}
