/*
 * Empties the text of every assigned InputField each time this object is enabled.
 */
using UnityEngine;
using UnityEngine.UI;

public class ResetInputs : MonoBehaviour
{
    public InputField [] inputFields;

    private void OnEnable()
    {
        foreach (InputField inputField in inputFields)
        {
            inputField.text = string.Empty;
        }
    }
}
