/*
 * Turns a clicked lecture card into the prompt screen's content. For a live lecture it switches
 * the shared Connection into ongoing mode and starts its active-class coroutine. For a finished
 * lecture it splits the description into sentences and writes them through GenerateText. Both
 * paths clear the existing cards first and end with a screen resize.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PerviousLecture : MonoBehaviour
{
    public string descreption;
    public GameObject prmotScreen;
    public bool ongoing;
    public int classId;
    public int lectureId;
    public string nameOfClass;

    public void Start()
    {
        // Needs a Button on the same GameObject; the listener is added once per Start.
        GetComponent<Button>().onClick.AddListener(()=> {

            GoToPromotScreen();
        
        });

    }

    void GoToPromotScreen()
    {
        prmotScreen.SetActive(true);

        if (ongoing)
        {
            // Clear any previously generated lecture cards before starting a new ongoing lecture
            for (int i = 0; i < GenerateText.instance.parent.transform.childCount; i++)
            {
                // Destroy is deferred to the end of the frame, so childCount stays fixed during
                // this forward loop and every card is removed.
                Destroy(GenerateText.instance.parent.transform.GetChild(i).gameObject);
            }

            Connection.instance.isOngoing = true;
            Connection.instance.SetTrackedLecture(lectureId);
            
            // Reset polling state if switching to a different class
            if (Connection.instance.subsCibedID != classId)
            {
                // Runs before GetActiveClass so that polling for a new class does not start with
                // state left from the previous class.
                Connection.instance.ResetPollingState();
            }
            
            StartCoroutine(Connection.instance.GetActiveClass(classId));
            
            // Show initial text while waiting for the first transcription
            if (GenerateText.instance != null)
            {
                GenerateText.instance.Generate("[LIVE] Venter på transskription...");
            }
        }
        else
        {
            Connection.instance.isOngoing = false;
            // Example: "Intro. Part two." gives "Intro", " Part two" and an empty piece; the blank
            // piece is skipped below, and leading spaces stay.
            string[] sentences=descreption.Split( '.');

            for (int i = 0; i < GenerateText.instance.parent.transform.childCount; i++)
            {
                Destroy(GenerateText.instance.parent.transform.GetChild(i).gameObject); 
            }

            
            foreach (var item in sentences)
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    GenerateText.instance.SetText(item);
                }
            }
        }
        TestElevenLabsUI.instance.ResizeScreen();
    }

}
