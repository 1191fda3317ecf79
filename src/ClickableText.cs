/*
 * Colours a UI Text with clickedColor when it is clicked, but only if it has text. The colour
 * never goes back to defaultColor after that, and each click is logged.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ClickableText : MonoBehaviour, IPointerClickHandler
{
    private Text textComponent;
    public Color defaultColor = Color.white;
    public Color clickedColor = Color.red;

    void Start()
    {
        textComponent = GetComponent<Text>();
        textComponent.color = defaultColor;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!string.IsNullOrEmpty(textComponent.text))
        {
            textComponent.color = clickedColor;
        }
        Debug.Log("Text clicked!");
    }
}
