using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// On the teacher registration screen, shows the classes of the chosen school as buttons; each
/// click adds or removes the class in APIHandler.selectedClasses.
/// </summary>
public class TeacherRegistrationUI : MonoBehaviour
{
    public static TeacherRegistrationUI instance;
    public GameObject classButtonPrefab;
    public Transform classParent;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// index is the school dropdown's value; 0 is the placeholder, so school index - 1 is used.
    /// </summary>
    public void OnSchoolSelected(int index)
    {
        for (int i = classParent.childCount - 1; i >= 0; i--)
        {
            Destroy(classParent.GetChild(i).gameObject);
        }
        // Classes of the school chosen before are not this school's, so the choice starts over.
        APIHandler.instance.selectedClasses.Clear();

        SchoolsResponse schools = APIHandler.instance.schoolsResponse;
        if (index <= 0 || schools == null || schools.data == null || index > schools.data.Count) return;

        School school = schools.data[index - 1];
        if (school.classes == null) return;

        foreach (ClassesName schoolClass in school.classes)
        {
            GameObject buttonObj = Instantiate(classButtonPrefab, classParent);
            buttonObj.GetComponentInChildren<Text>(true).text = schoolClass.class_number;
            string classId = schoolClass.id.ToString();
            Transform tick = buttonObj.transform.Find("TickImage");
            if (tick != null) tick.gameObject.SetActive(false);

            buttonObj.GetComponent<Button>().onClick.AddListener(() =>
            {
                bool selected = !APIHandler.instance.selectedClasses.Remove(classId);
                if (selected) APIHandler.instance.selectedClasses.Add(classId);
                if (tick != null) tick.gameObject.SetActive(selected);
            });
        }
    }
}
