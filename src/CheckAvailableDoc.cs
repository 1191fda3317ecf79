/*
 * Lets the user choose which document editor to work with, saves that choice in PlayerPrefs and
 * restores it on later launches. Start shows the selection panel while the FirstTime flag is 0.
 * Otherwise it hides the panel, casts the stored integer back into the enum and, for Google Docs
 * only, starts the Google Docs session again. Each button handler sets the static availableEditor,
 * hides the panel and calls SaveAvailableEditor, which also sets FirstTime to 1 so the panel is
 * skipped next time. ShowErrorMessage shows a timed message panel, and one coroutine handle makes
 * a new message restart the timer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using OneNoteHelperNamespace;

public class CheckAvailableDoc : MonoBehaviour
{
    /// <summary>
    /// Current editor choice, set in Start from PlayerPrefs or by a button handler; being static,
    /// it is one value shared by every instance.
    /// </summary>
    public static AvailableDocumentEditor availableEditor;
    public static string className;

    [Header("UI References")]
    public Button wordButton;
    public Button oneNoteButton;
    public Button googleDocsButton;
    public Button pdfButton;
    public Button powerPointButton;
    public GameObject errorPanel;
    public Text errorMessageText;

    public GameObject docPannel;

    public float errorDisplayTime = 3f;
    private Coroutine errorCoroutine;

    void Start()
    {
        // \uc800\uc7a5\ub41c \uc5d0\ub514\ud130 \ubd88\ub7ec\uc624\uae30
        if (PlayerPrefs.GetInt("FirstTime", 0) == 0)
        {
            // FirstTime stays 0 until SaveAvailableEditor runs, so the panel keeps reappearing on
            // every launch until a button is chosen.
            docPannel.SetActive(true);
        }

        else
        {
            docPannel.SetActive(false);

            int savedEditor = PlayerPrefs.GetInt("AvailableEditor", 0);
            // With no stored key the default 0 is cast; a number matching no enum member passes
            // through the switch below without any action.
            availableEditor = (AvailableDocumentEditor)savedEditor;

            UnityEngine.Debug.Log("Restored last used editor: " + availableEditor.ToString());

            switch (availableEditor)
            {
                case AvailableDocumentEditor.MicrosoftWord:
                    break;
                case AvailableDocumentEditor.OneNote:
                    break;
                case AvailableDocumentEditor.GoogleDocs:
                    // Only the Google Docs choice does work at launch; Word and OneNote do nothing
                    // here, while PDF and PowerPoint only log.
                    GoogleDocsOAuth.instance.StartGoogleDoc();
                    break;
                case AvailableDocumentEditor.PDF:
                    UnityEngine.Debug.Log("PDF selected - waiting for user to open PDF file");
                    break;
                case AvailableDocumentEditor.PowerPoint:
                    UnityEngine.Debug.Log("PowerPoint selected - waiting for user to open PowerPoint file");
                    break;
            }
        }

        // button listener setup
        if (wordButton != null)
        {
            // Buttons are optional; Start runs once per component, so each listener is added a
            // single time.
            wordButton.onClick.AddListener(OnWordButtonClick);
        }

        if (oneNoteButton != null)
        {
            oneNoteButton.onClick.AddListener(OnOneNoteButtonClick);
        }

        if (googleDocsButton != null)
        {
            googleDocsButton.onClick.AddListener(OnGoogleDocsButtonClick);
        }

        if (pdfButton != null)
        {
            pdfButton.onClick.AddListener(OnPDFButtonClick);
        }

        if (powerPointButton != null)
        {
            powerPointButton.onClick.AddListener(OnPowerPointButtonClick);
        }

        if (errorPanel != null)
        {
            // The panel starts hidden so that it only appears through ShowErrorMessage.
            errorPanel.SetActive(false);
        }
    }

    // Word (WordPadFX) 클릭
    public void OnWordButtonClick()
    {
        UnityEngine.Debug.Log("word click");
        availableEditor = AvailableDocumentEditor.MicrosoftWord;
        SaveAvailableEditor(availableEditor);
        docPannel.SetActive(false);
    }

    // OneNote 클릭
    public void OnOneNoteButtonClick()
    {
        UnityEngine.Debug.Log("onenote click");
        availableEditor = AvailableDocumentEditor.OneNote;
        SaveAvailableEditor(availableEditor);
        docPannel.SetActive(false);
    }

    // Google Docs 열기
    public void OnGoogleDocsButtonClick()
    {
        try
        {
            // Open Google Docs editor
            GoogleDocsOAuth.instance.StartGoogleDoc();
            // StartGoogleDoc runs first, so if it throws, the choice is neither stored nor saved,
            // the panel stays open and a timed message is shown instead.
            availableEditor = AvailableDocumentEditor.GoogleDocs;
            docPannel.SetActive(false);
            SaveAvailableEditor(availableEditor);
        }
        catch (Exception ex)
        {
            ShowErrorMessage("Cannot access Google Docs. Please check your internet connection and try again.");
            UnityEngine.Debug.LogError("Error opening Google Docs: " + ex.Message);
        }
    }

    // PDF 선택
    public void OnPDFButtonClick()
    {
        UnityEngine.Debug.Log("PDF click");
        availableEditor = AvailableDocumentEditor.PDF;
        SaveAvailableEditor(availableEditor);
        docPannel.SetActive(false);
        // The timed message panel is reused here for an instruction, which is also written to the
        // log as an error.
        ShowErrorMessage("Open your PDF file now. Text will be pasted at cursor position.");
    }

    // PowerPoint 선택
    public void OnPowerPointButtonClick()
    {
        UnityEngine.Debug.Log("PowerPoint click");
        availableEditor = AvailableDocumentEditor.PowerPoint;
        SaveAvailableEditor(availableEditor);
        docPannel.SetActive(false);
        ShowErrorMessage("Open your PowerPoint file now. Text will be pasted at cursor position.");
    }

    // 에러 메시지 표시
    private void ShowErrorMessage(string message)
    {
        if (errorPanel != null)
        {
            // Stopping the earlier hide timer gives each message its full errorDisplayTime. For
            // example, with 3 seconds, a message at t=0 and another at t=2: without this stop, the
            // first timer would hide the second message at t=3 instead of t=5.
            if (errorCoroutine != null)
            {
                StopCoroutine(errorCoroutine);
            }

            errorPanel.SetActive(true);
            if (errorMessageText != null)
            {
                errorMessageText.text = message;
            }

            errorCoroutine = StartCoroutine(HideErrorAfterDelay());
        }
        UnityEngine.Debug.LogError(message);
    }

    // 에러 메시지 숨기기 코루틴
    private IEnumerator HideErrorAfterDelay()
    {
        yield return new WaitForSeconds(errorDisplayTime);
        if (errorPanel != null)
        {
            errorPanel.SetActive(false);
        }
        // Setting this to null marks that no hide is pending once the panel has closed on its own.
        errorCoroutine = null;
    }

    // OneNote 실행 중인지 확인
    private bool IsOneNoteRunning()
    {
        // OneNote 프로세스 확인
        string[] oneNoteProcesses = { "ONENOTE", "ONENOTEM", "ONENOTEIM", "ONENOTE.EXE" };
        
        // A running process under any of these names counts first. Otherwise a OneNote executable
        // at one of the fixed Office16 paths also returns true, even if it is not running.
        foreach (string processName in oneNoteProcesses)
        {
            if (Process.GetProcessesByName(processName).Length > 0)
            {
                return true;
            }
        }
        
        // OneNote 실행 파일 존재 확인
        string[] oneNotePaths = new string[]
        {
            @"C:\Program Files\Microsoft Office\root\Office16\ONENOTE.EXE",
                @"C:\Program Files (x86)\Microsoft Office\root\Office16\ONENOTE.EXE",
                @"C:\Program Files\Microsoft Office\Office16\ONENOTE.EXE",
                @"C:\Program Files (x86)\Microsoft Office\Office16\ONENOTE.EXE"
        };
        
        foreach (string path in oneNotePaths)
        {
            if (File.Exists(path))
            {
                return true;
            }
        }
        
        return false;
    }
    
    // WordPad 확인
    private bool IsWordPadAvailable()
    {
        try
        {
            // WordPad는 Windows\System32 폴더에 write.exe로 설치됨
            string system32Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "write.exe");
            
            // Any failure while building the path is caught and reported as not available.
            return File.Exists(system32Path);
        }
        catch
        {
            return false;
        }
    }
    
    // Word(Microsoft Word) 경로 찾기
    private string GetWordPath()
    {
        try
        {
            // 일반적인 Word 설치 경로들 (버전별)
            string[] commonPaths = new string[]
            {
                @"Microsoft Office\root\Office16\WINWORD.EXE",
                    @"Microsoft Office\Office16\WINWORD.EXE",
                    @"Microsoft Office\root\Office15\WINWORD.EXE",
                    @"Microsoft Office\Office15\WINWORD.EXE",
                    @"Microsoft Office\root\Office14\WINWORD.EXE",
                    @"Microsoft Office\Office14\WINWORD.EXE"
            };

            string[] basePaths = new string[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
            };

            // Program Files is searched before the x86 folder, and Office16 before 15 and 14, so
            // the first existing match wins. Null is returned if nothing matches or any exception
            // occurs.
            foreach (string basePath in basePaths)
            {
                foreach (string commonPath in commonPaths)
                {
                    string fullPath = Path.Combine(basePath, commonPath);
                    if (File.Exists(fullPath))
                    {
                        return fullPath;
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    // 사용 가능한 에디터 저장
    private void SaveAvailableEditor(AvailableDocumentEditor editor)
    {
        availableEditor = editor;

        // Player prefs 저장
        PlayerPrefs.SetInt("AvailableEditor", (int)editor);
        // Marks that a choice exists, so the next Start skips the selection panel and restores
        // this editor.
        PlayerPrefs.SetInt("FirstTime", 1);
        // Writes the preferences immediately rather than leaving them to be saved when the
        // application quits.
        PlayerPrefs.Save();
    }
}
