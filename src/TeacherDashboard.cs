using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Lists the teacher's lectures as LectureItem cards, ongoing first; GetLectures refreshes it while
/// the dashboard is shown.
/// </summary>
public class TeacherDashboard : MonoBehaviour
{
    [Header("UI References")]
    public Transform parent;
    public GameObject lectureItemPrefab;
    public GameObject prmotScreen;
    public TMP_InputField descriptionInputField;
    public TMP_Text descreptionText;

    [Header("Colors")]
    public Color[] colors;

    void OnEnable()
    {
        UpdateUIForSelectedDateAndUser();
    }

    public void UpdateUIForSelectedDateAndUser()
    {
        // Iterates backwards so indices stay valid while children are removed.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Destroy(parent.GetChild(i).gameObject);
        }

        if (GetLectures.instance == null || GetLectures.instance.currentResponse == null)
        {
            Debug.LogWarning("No lecture data available");
            return;
        }

        List<LectureData> lectures = new List<LectureData>();
        if (GetLectures.instance.currentResponse.ongoing_lectures != null)
            lectures.AddRange(GetLectures.instance.currentResponse.ongoing_lectures);
        if (GetLectures.instance.currentResponse.completed_lectures != null)
            lectures.AddRange(GetLectures.instance.currentResponse.completed_lectures);

        foreach (LectureData lecture in lectures)
        {
            if (lecture == null) continue;
            CreateLectureItem(lecture);
        }
    }

    void CreateLectureItem(LectureData lecture)
    {
        GameObject item = Instantiate(lectureItemPrefab, parent);
        bool ongoing = lecture.status == "ongoing";

        string start = System.DateTime.TryParse(lecture.start_date, out System.DateTime startDate)
            ? startDate.ToLocalTime().ToString("dd-MM HH:mm") : "";
        string title = string.IsNullOrEmpty(lecture.title) ? "Forelæsning" : lecture.title;
        string className = lecture.@class != null ? lecture.@class.name : "(Ingen klasse)";
        item.GetComponentInChildren<TMP_Text>().text = $"{start} {className} : {title}" + (ongoing ? " (i gang)" : "");

        LectureItem card = item.GetComponent<LectureItem>();
        card.descreption = lecture.description ?? "";
        card.prmotScreen = prmotScreen;
        card.isCurrent = ongoing;
        card.descriptionInputField = descriptionInputField;
        card.colors = colors;
        card.descreptionText = descreptionText;
        card.lectureID = lecture.id.ToString();
    }
}
