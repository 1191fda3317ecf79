using System.Threading.Tasks;
using UnityEngine;
using TMPro;
using System.IO;
using UnityEngine.UI;

public class GenerateText : MonoBehaviour
{
    InputFieldSelectionTest inputFieldSelectionTest;
    public GameObject textItem;
    public GameObject tempParent;
    public GameObject parent;
    public Color[] colors;
    int count = 0;
    public bool isTest;
    LectureData data;
    public static GenerateText instance;
    private float fontsize = 60.0f;
    private void Awake()
    {
        instance = this;
    }

    public async Task GenerateAsync(string str)
    {
        await Task.Yield();
        GameObject obj = Instantiate(textItem, tempParent.transform);
        inputFieldSelectionTest = obj.GetComponent<InputFieldSelectionTest>();
        inputFieldSelectionTest.inputField.text = string.Empty;
        inputFieldSelectionTest.inputField.text = str;
        inputFieldSelectionTest.inputFieldText.fontSize = fontsize;
        obj.transform.SetParent(parent.transform);
        // Each new block takes the next of the first three colors in turn, so colors needs at
        // least three entries.
        if (count == 0)
        {
            inputFieldSelectionTest.inputFieldText.color = colors[0];
        }
        else if (count == 1)
        {
            inputFieldSelectionTest.inputFieldText.color = colors[1];
        }
        else
        {
            inputFieldSelectionTest.inputFieldText.color = colors[2];
            // Set to -1 so the increment below wraps the counter back to 0.
            count = -1;
        }
        count++;
        // Waits 100 ms before reading the parent's sizeDelta so the value can include the newly
        // added block.
        await Task.Delay(100);
        RectTransform parentRect = parent.GetComponent<RectTransform>();
        parentRect.anchoredPosition = new Vector2(0, parentRect.sizeDelta.y);
    }

    private string jsonPath;
    public void DestroyPerviousData()
    {
        for (int i = 0; i < parent.transform.childCount; i++)
        {
            Destroy(parent.transform.GetChild(i).gameObject);
        }
    }

    private async void Start()
    {
        if (isTest)
        {
            jsonPath = Application.streamingAssetsPath + "/TestJSON.json";
            // The file is read on a worker thread; data is only loaded when isTest is set.
            data = JsonUtility.FromJson<LectureData>(await Task.Run(() => { return File.ReadAllText(jsonPath); }));
        }
    }

    public void SetText(string message)
    {
        GenerateAsync(message);
    }

    public void Generate(string message)
    {
        GenerateAsync(message);
    }

    public void IncreaseFontSize()
    {
        if (parent.transform.childCount > 0)
        {
            // The current size is read from the first block, on the assumption that all blocks
            // share it. With no blocks, nothing changes.
            fontsize = parent.transform.GetChild(0).GetComponent<InputFieldSelectionTest>().inputFieldText.fontSize;
            // Steps one point per call and stops at 100.
            if (fontsize < 100)
            {
                fontsize++;
                for (int i = 0; i < parent.transform.childCount; i++)
                {
                    parent.transform.GetChild(i).GetComponent<InputFieldSelectionTest>().inputFieldText.fontSize = fontsize;
                    parent.transform.GetChild(i).GetComponent<InputFieldSelectionTest>().onValueChangeLayout();
                }
            }
        }
    }

    public void DecreaseFontSize()
    {
        if (parent.transform.childCount > 0)
        {
            fontsize = parent.transform.GetChild(0).GetComponent<InputFieldSelectionTest>().inputFieldText.fontSize;
            // Steps one point per call and never goes below 50.
            if (fontsize > 50)
            {
                fontsize--;
                for (int i = 0; i < parent.transform.childCount; i++)
                {
                    parent.transform.GetChild(i).GetComponent<InputFieldSelectionTest>().inputFieldText.fontSize = fontsize;
                    parent.transform.GetChild(i).GetComponent<InputFieldSelectionTest>().onValueChangeLayout();
                }
            }
        }
    }
}
