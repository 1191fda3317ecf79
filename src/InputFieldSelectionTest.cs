using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using OneNoteHelperNamespace;

/// <summary>
/// Turns clicks and selections in the TMP input field into the ElevenLabs popup and sends the
/// chosen text to the editor CheckAvailableDoc reports.
/// </summary>
public class InputFieldSelectionTest : MonoBehaviour
{
    public TMP_InputField inputField;
    public TMP_Text inputFieldText;

    private TestElevenLabsUI testElevenLabsUI;

    // Debounce: prevent duplicate pastes from rapid SelectionChange + ActiveView change
    private const float PASTE_COOLDOWN = 0.3f; // seconds
    private float _lastPasteTime = -1f;

    // A double-click in any Word-family editor always produces a word selection.
    // This threshold lets GetSelectedText take the double-click path for those clicks.
    private const float DOUBLE_CLICK_THRESHOLD = 0.4f; // seconds
    private float _lastClickTime = -1f;

    private void Start()
    {
        // Needs a scene object named "ElevenLabs" with a TestElevenLabsUI. Without it, Find
        // returns null and this line throws.
        testElevenLabsUI = GameObject.Find("ElevenLabs").GetComponent<TestElevenLabsUI>();
    }


    /// <summary>
    /// Saves a clicked sentence/selection to the active document (OneNote, GoogleDocs, or Word).
    /// Now used for single-word, single-sentence, and short selections (SelectionChange in Word).
    /// </summary>
    public void CallGetSelectedText()
    {
        Debug.Log("[Integration] Save-to-notes triggered (sentence selection)");

        float now = Time.time;
        // On the first call _lastClickTime is -1, so the gap is at least 1 s and never counts as a
        // double click.
        bool isDoubleClick = (now - _lastClickTime) < DOUBLE_CLICK_THRESHOLD;
        _lastClickTime = now;

        // Double clicks bypass the cooldown. Example: clicks at 2.00 s and 2.25 s: the second is a
        // double click and still runs.
        if (!isDoubleClick && (Time.time - _lastPasteTime) < PASTE_COOLDOWN)
        {
            Debug.Log($"[Integration] Debounced — ignoring duplicate paste trigger ({Time.time - _lastPasteTime:F2}s since last)");
            return;
        }
        _lastPasteTime = Time.time;

        // Hide previous UI immediately so the user sees the popup flip on instantly.
        testElevenLabsUI.speekPannel.SetActive(false);
        testElevenLabsUI.suggestionPopup.SetActive(false);
        testElevenLabsUI.tryAgainButton.gameObject.SetActive(false);

        // Cancels a GetSelectedText still waiting from an earlier click, so only the latest click
        // inserts text.
        this.StopAllCoroutines();
        StartCoroutine(GetSelectedText(isDoubleClick));
    }


    // On Change Value Layout Update
    public void onValueChangeLayout()
    {
        // Toggling the LayoutElement off and on forces the layout to rebuild for the new text.
        inputField.GetComponent<LayoutElement>().enabled = false;
        inputField.GetComponent<LayoutElement>().enabled = true;
    }

    private System.Collections.IEnumerator GetSelectedText(bool isDoubleClick)
    {
        // On double-click, wait only briefly and skip the 0.5s wait below.
        if (isDoubleClick)
        {
            yield return new WaitForSeconds(0.1f);
        }

        // Capture selection indices and text immediately to avoid race conditions.
        int selectionStart = inputField.selectionAnchorPosition;
        int selectionEnd = inputField.selectionFocusPosition;
        string capturedText = inputField.text;

        // Never save LIVE placeholder text, whether clicked, double-clicked or selected.
        if (capturedText.StartsWith("[LIVE]"))
        {
            Debug.Log("[Integration] Blocked copy of LIVE placeholder text — not real content.");
            yield break;
        }

        // Double-click path: read the word directly from the selection indices.
        if (isDoubleClick && selectionStart != selectionEnd)
        {
            int wordStart = Mathf.Min(selectionStart, selectionEnd);
            int wordEnd = Mathf.Max(selectionStart, selectionEnd);
            // If the indices run past the text, the word path is abandoned and the normal path
            // below runs after its 0.5 s wait.
            if (wordEnd <= capturedText.Length)
            {
                string word = capturedText.Substring(wordStart, wordEnd - wordStart).Trim();
                if (!string.IsNullOrEmpty(word))
                {
                    Debug.Log($"[Integration] Double-click word: \"{word}\"");
                    testElevenLabsUI.selectedText = word;
                    testElevenLabsUI.speekPannel.SetActive(true);
                    testElevenLabsUI.tryAgainButton.gameObject.SetActive(false);
                    testElevenLabsUI.perviousText = word;
                    testElevenLabsUI.suggestionPopup.SetActive(true);
                    testElevenLabsUI.suggestionPopup.transform.position =
                        new Vector2(Input.mousePosition.x, Input.mousePosition.y);

                    switch (CheckAvailableDoc.availableEditor)
                    {
                        case AvailableDocumentEditor.OneNote:
                            SmartWordManager.InsertTextAtCaret(word);
                            break;
                        case AvailableDocumentEditor.GoogleDocs:
                            // The leading space keeps appended text apart from what the document
                            // already ends with.
                            GoogleDocsOAuth.instance.AddTextToPage(" " + word);
                            break;
                        case AvailableDocumentEditor.MicrosoftWord:
                        case AvailableDocumentEditor.PDF:
                        case AvailableDocumentEditor.PowerPoint:
                            PasteService.Insert(word, true);
                            break;
                        default:
                            Debug.LogWarning("[Integration] No document editor selected.");
                            break;
                    }

                    yield break;
                }
            }
        }

        // Wait for host app to dismiss its copy-tooltip
        yield return new WaitForSeconds(0.5f);

        // If user made an explicit selection, use it; otherwise send the full note/doc text.
        if (selectionStart != selectionEnd)
        {
            int start = Mathf.Min(selectionStart, selectionEnd);
            int end = Mathf.Max(selectionStart, selectionEnd);

            if (end > capturedText.Length)
            {
                // Text changed since we captured indices; nothing is saved.
                Debug.LogWarning($"[Integration] Selection out of bounds (text changed). start={start} end={end} textLen={capturedText.Length}");
                yield break;
            }

            testElevenLabsUI.selectedText = capturedText.Substring(start, end - start);

            Debug.Log($"[Integration] Selected text ({testElevenLabsUI.selectedText.Length} chars): \"{(testElevenLabsUI.selectedText.Length > 40 ? testElevenLabsUI.selectedText.Substring(0, 40) + "..." : testElevenLabsUI.selectedText)}\"");

            // Never save LIVE placeholder text.
            if (testElevenLabsUI.selectedText.StartsWith("[LIVE]"))
            {
                Debug.Log("[Integration] Blocked copy of LIVE placeholder text — not real content.");
                yield break;
            }

            // The same text again, with a clip already made, shows the try-again button instead of
            // the speak panel. perviousText changes only on the speak path.
            if (testElevenLabsUI.selectedText != testElevenLabsUI.perviousText || testElevenLabsUI.tts.audioClip == null)
            {
                testElevenLabsUI.speekPannel.SetActive(true);
                testElevenLabsUI.tryAgainButton.gameObject.SetActive(false);
                testElevenLabsUI.perviousText = testElevenLabsUI.selectedText;
            }
            else
            {
                testElevenLabsUI.speekPannel.SetActive(false);
                testElevenLabsUI.tryAgainButton.gameObject.SetActive(true);

            }

            testElevenLabsUI.suggestionPopup.SetActive(true);
            testElevenLabsUI.suggestionPopup.transform.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);

            switch (CheckAvailableDoc.availableEditor)
            {
                case AvailableDocumentEditor.OneNote:
                    SmartWordManager.InsertTextAtCaret(testElevenLabsUI.selectedText);
                    break;
                case AvailableDocumentEditor.GoogleDocs:
                    GoogleDocsOAuth.instance.AddTextToPage(" " + testElevenLabsUI.selectedText);
                    break;
                case AvailableDocumentEditor.MicrosoftWord:
                    PasteService.Insert(testElevenLabsUI.selectedText, true);
                    break;
                case AvailableDocumentEditor.PDF:
                    PasteService.Insert(testElevenLabsUI.selectedText, true);
                    break;
                case AvailableDocumentEditor.PowerPoint:
                    PasteService.Insert(testElevenLabsUI.selectedText, true);
                    break;
                default:
                    Debug.LogError("No available document editors found!");
                    break;
            }
        }
        else
        {
            // No explicit selection — send the whole note / Google Doc text.
            var fullText = capturedText.Trim();
            // Whitespace-only text trims to empty and only hides the popup.
            if (!string.IsNullOrEmpty(fullText))
            {
                testElevenLabsUI.selectedText = fullText;
                Debug.Log($"[Integration] No selection — sending full sentence to doc: {fullText}");
                switch (CheckAvailableDoc.availableEditor)
                {
                    case AvailableDocumentEditor.OneNote:
                        SmartWordManager.InsertTextAtCaret(fullText);
                        break;
                    case AvailableDocumentEditor.GoogleDocs:
                        GoogleDocsOAuth.instance.AddTextToPage(" " + fullText);
                        break;
                    case AvailableDocumentEditor.MicrosoftWord:
                    case AvailableDocumentEditor.PDF:
                    case AvailableDocumentEditor.PowerPoint:
                        PasteService.Insert(fullText, true);
                        break;
                    default:
                        Debug.LogWarning("[Integration] No document editor selected.");
                        break;
                }
            }
            else
            {
                // Nothing is inserted on this path, so the popup would otherwise stay open with no
                // content.
                testElevenLabsUI.suggestionPopup.SetActive(false);
                Debug.Log("[Integration] Click on empty sentence — ignored.");
            }
        }
    }

    // Call This To Deactive Suggestion Popop UI
    public void HideSuggestionPopup()
    {
        testElevenLabsUI.suggestionPopup.SetActive(false);
    }

    System.Collections.IEnumerator WriteString()
    {
        yield return new WaitForSeconds(0.2f);
        string path = Application.dataPath + "/StreamingAssets/test.txt";

        //Write some text to the test.txt file
        StreamWriter writer = new StreamWriter(path, true);
        writer.WriteLine(testElevenLabsUI.selectedText);
        writer.Close();

        //Print the text from the file
        StreamReader reader = new StreamReader(path);
        Debug.Log(reader.ReadToEnd());
        reader.Close();
    }

    public void ReadString()
    {
        //Path of the file
        string path = Application.dataPath + "/StreamingAssets/test.txt";

        //Read the text from directly from the test.txt file
        StreamReader reader = new StreamReader(path);
        Debug.Log(reader.ReadToEnd());
        reader.Close();
    }
}
