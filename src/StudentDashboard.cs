/*
 * Builds a week view of the student's lectures from GetLectures' current response. Ongoing and
 * completed lectures are parsed, kept if their local start date falls in the Monday-to-Sunday week
 * around the selected date, sorted by start time and instantiated as cards under one column per
 * weekday. Each card gets its time, title with word count, class name and status colour. Its
 * PerviousLecture component receives the data it needs on click. The view is rebuilt on enable and
 * on date selection, and the class also handles logout.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class StudentDashboard : MonoBehaviour
{
    [Header("UI References")]
    public Transform mondayParent;
    public Transform tuesdayParent;
    public Transform wednesdayParent;
    public Transform thursdayParent;
    public Transform fridayParent;
    public GameObject lectureItemPrefab;

    [Header("Colors")]
    public Color ongoingColor = Color.yellow;
    public Color completedColor = Color.green;

    [Header("Icons")]
    public Sprite[] statusSprites;

    private Dictionary<System.DayOfWeek, Transform> dayParents = new Dictionary<System.DayOfWeek, Transform>();
    private System.DateTime selectedDate;
    public  GameObject prmotScreen;
    public static StudentDashboard instance;

    private void Awake()
    {
        instance = this;
        InitializeDayParents();
    }

    private void InitializeDayParents()
    {
        dayParents[System.DayOfWeek.Monday] = mondayParent;
        dayParents[System.DayOfWeek.Tuesday] = tuesdayParent;
        dayParents[System.DayOfWeek.Wednesday] = wednesdayParent;
        dayParents[System.DayOfWeek.Thursday] = thursdayParent;
        dayParents[System.DayOfWeek.Friday] = fridayParent;
        // Weekend lectures land in the Friday column, after Friday's own cards, because
        // DisplayEventsForWeek visits Saturday and Sunday last.
        dayParents[System.DayOfWeek.Saturday] = fridayParent;
        dayParents[System.DayOfWeek.Sunday] = fridayParent;
    }

    void OnEnable()
    {
        // Resets to today each time the dashboard is shown, discarding any earlier OnDateSelected
        // choice.
        selectedDate = System.DateTime.UtcNow.ToLocalTime(); // current date in local time
        UpdateUIForSelectedDateAndUser();
    }

    public void OnDateSelected(System.DateTime newDate)
    {
        selectedDate = newDate;
        UpdateUIForSelectedDateAndUser();
    }

    public void UpdateUIForSelectedDateAndUser()
    {
        ClearAllParents();
        FilterAndDisplayEventsByDate(selectedDate);
    }

    void ClearAllParents()
    {
        foreach (Transform parent in dayParents.Values)
        {
            ClearChildren(parent);
        }
    }

    void ClearChildren(Transform parent)
    {
        if (parent == null) return;
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Destroy(parent.GetChild(i).gameObject);
        }
    }

    void FilterAndDisplayEventsByDate(System.DateTime date)
    {
        // Without a loaded response the columns stay empty, since they were already cleared.
        if (GetLectures.instance == null || GetLectures.instance.currentResponse == null)
        {
            Debug.LogWarning("No lecture data available");
            return;
        }

        System.DateTime startOfWeek = GetStartOfWeek(date);
        // startOfWeek is a Monday at midnight, so endOfWeek is the following Sunday.
        // ShouldDisplayEvent compares whole dates, so any time on that Sunday still counts.
        System.DateTime endOfWeek = startOfWeek.AddDays(6);
        Dictionary<System.DayOfWeek, List<LectureData>> weekEvents = new Dictionary<System.DayOfWeek, List<LectureData>>();

        // Initialize all days
        foreach (System.DayOfWeek day in System.Enum.GetValues(typeof(System.DayOfWeek)))
        {
            // Every day gets a list up front, so the ContainsKey check below always succeeds and
            // DisplayEventsForWeek finds each day.
            weekEvents[day] = new List<LectureData>();
        }

        // Get current user
        int currentUserId = APIHandler.instance.loginResponse.user.id;

        // --- Use direct properties for ongoing and completed lectures ---
        List<LectureData> allLectures = new List<LectureData>();
        if (GetLectures.instance.currentResponse.ongoing_lectures != null)
            allLectures.AddRange(GetLectures.instance.currentResponse.ongoing_lectures);
        if (GetLectures.instance.currentResponse.completed_lectures != null)
            allLectures.AddRange(GetLectures.instance.currentResponse.completed_lectures);

        foreach (LectureData lecture in allLectures)
        {
            if (lecture == null) continue;
            // Lectures whose start_date does not parse are logged and dropped, which also keeps
            // them out of the Parse calls in the sort below.
            if (System.DateTime.TryParse(lecture.start_date, out System.DateTime eventStartDate))
            {
                // Convert to local time
                eventStartDate = eventStartDate.ToLocalTime();

                if (!ShouldDisplayEvent(lecture, eventStartDate, startOfWeek, endOfWeek, currentUserId))
                    continue;

                System.DayOfWeek eventDay = eventStartDate.DayOfWeek;

                if (weekEvents.ContainsKey(eventDay))
                {
                    weekEvents[eventDay].Add(lecture);
                }
            }
            else
            {
                Debug.LogWarning($"Failed to parse start_date for lecture: {lecture.title}");
            }
        }

        // Sort events within each day by time
        foreach (var day in weekEvents.Keys)
        {
            weekEvents[day].Sort((a, b) => System.DateTime.Parse(a.start_date).CompareTo(System.DateTime.Parse(b.start_date)));
        }

        DisplayEventsForWeek(weekEvents);
    }

    bool ShouldDisplayEvent(LectureData lecture, System.DateTime eventStartDate, System.DateTime startOfWeek, System.DateTime endOfWeek, int currentUserId)
    {
        return eventStartDate.Date >= startOfWeek.Date && eventStartDate.Date <= endOfWeek.Date;
    }

    System.DateTime GetStartOfWeek(System.DateTime date)
    {
        // Counts days since Monday. Sunday (0) gives (7+0-1)%7 = 6, so it steps back six days;
        // Wednesday (3) gives 2; Monday gives 0.
        int diff = (7 + (int)date.DayOfWeek - (int)System.DayOfWeek.Monday) % 7;
        return date.AddDays(-1 * diff).Date;
    }

    void DisplayEventsForWeek(Dictionary<System.DayOfWeek, List<LectureData>> dayEvents)
    {
        // Monday first and Sunday last, so the weekend follows Friday in the shared column.
        for (int i = 1; i <= 7; i++)
        {
            // i % 7 turns 1 to 6 into Monday to Saturday, and turns 7 into Sunday's value 0.
            System.DayOfWeek day = (System.DayOfWeek)(i % 7);
            if (dayEvents.TryGetValue(day, out List<LectureData> events))
            {
                foreach (LectureData lecture in events)
                {
                    CreateLectureItem(lecture, day, false);
                }
            }
        }
    }

    void CreateLectureItem(LectureData lecture, System.DayOfWeek day, bool isFirst)
    {
        Transform parent = GetDayParent(day);
        if (parent == null || lectureItemPrefab == null) return;

        GameObject item = Instantiate(lectureItemPrefab, parent);
        System.DateTime start = System.DateTime.Parse(lecture.start_date).ToLocalTime();
        System.DateTime now = System.DateTime.UtcNow.ToLocalTime();

        if (lecture.status == "ongoing")
        {
            // Moves ongoing cards to the top of their column; with several ongoing lectures on one
            // day, the last one created ends up first.
            item.transform.SetAsFirstSibling();
        }

        SetupLectureItemUI(item, lecture, start, now);
    }

    void SetupLectureItemUI(GameObject item, LectureData lecture, System.DateTime start, System.DateTime now)
    {
        // Time
        string timeText = "Tid : " + start.ToString("HH:mm");
        if (!string.IsNullOrEmpty(lecture.end_date) && System.DateTime.TryParse(lecture.end_date, out System.DateTime eventEndDate))
        {
            timeText += " - " + eventEndDate.ToLocalTime().ToString("HH:mm");
        }
        else if (lecture.status == "ongoing")
        {
            timeText += " - Nu";
        }
        // Relies on the prefab's child order: 0 is the time, 1 the class name, 2 the title and 3
        // the status image. The root also needs an Image.
        item.transform.GetChild(0).GetComponent<TMP_Text>().text = timeText;

        // Lecture Title - count words instead of characters
        string title = string.IsNullOrEmpty(lecture.title) ? "Forelæsning" : lecture.title;
        int wordCount = 0;
        if (!string.IsNullOrEmpty(lecture.description))
        {
            // Counts whitespace-separated words: "Intro  to\nsets" gives 3, since empty entries
            // between repeated separators are dropped.
            string[] words = lecture.description.Split(new[] { ' ', '\n', '\r', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            wordCount = words.Length;
        }
        item.transform.GetChild(2).GetComponent<TMP_Text>().text = $"Fag : {title} ({wordCount} ord)";

        // Status Image & Background Color
        Image statusImage = item.transform.GetChild(3).GetComponent<Image>();
        Image itemBg = item.GetComponent<Image>();

        System.DateTime parsedEndDate;
        if (!System.DateTime.TryParse(lecture.end_date, out parsedEndDate))
        {
            // A missing or unparseable end date is treated as 24 hours after the start for the
            // time-window checks below.
            parsedEndDate = start.AddHours(24);
        }
        System.DateTime endDate = parsedEndDate.ToLocalTime();

        // An explicit "ongoing" or "completed" status wins; only other statuses fall back to
        // comparing now against start and end. A lecture starting in the future matches no branch
        // and keeps the prefab's colour and sprite. statusSprites needs at least two entries: 0
        // for ongoing and 1 for completed.
        if (lecture.status == "ongoing")
        {
            itemBg.color = ongoingColor;
            statusImage.sprite = statusSprites[0];
        }
        else if (lecture.status == "completed")
        {
            itemBg.color = completedColor;
            statusImage.sprite = statusSprites[1];
        }
        else if (start <= now && now <= endDate)
        {
            itemBg.color = ongoingColor;
            statusImage.sprite = statusSprites[0];
        }
        else if (endDate < now)
        {
            itemBg.color = completedColor;
            statusImage.sprite = statusSprites[1];
        }

        // Class Name
        item.transform.GetChild(1).GetComponent<TMP_Text>().text = "Klasse : " + (lecture.@class != null ? lecture.@class.name : "(Ingen klasse)");

        statusImage.enabled = true;

        // Pass Data to PerviousLecture script
        PerviousLecture pl = item.GetComponent<PerviousLecture>();
        if (pl != null)
        {
            // The card's PerviousLecture reads these fields on click; prmotScreen is shared by
            // every card.
            pl.descreption = lecture.description;
            pl.prmotScreen = prmotScreen;
            pl.classId = lecture.class_id;
            pl.lectureId = lecture.id;
            pl.nameOfClass = lecture.@class?.name;

            if (lecture.status == "ongoing")
            {
                // Only ever set to true here; other cards keep whatever ongoing value the prefab
                // holds.
                pl.ongoing = true;
            } 
        }
    }

    Transform GetDayParent(System.DayOfWeek day)
    {
        if (dayParents.TryGetValue(day, out Transform parent))
            return parent;
        return null;
    }

    public void LogOutClick()
    {

        // Starts the coroutine by its method name, so renaming Logout requires changing this
        // string.
        StartCoroutine("Logout");
    }

    private void OnApplicationQuit()
    {
        // Logs out on quit only when the remember-me flag is unset (0 or absent).
        if (PlayerPrefs.GetInt("RememberMeFlag", 0) == 0)
        {
            LogOutClick();

        }
    }

    public IEnumerator Logout()
    {
        string url = Service.baseUri + "logout";
        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            // Sends an empty body; the bearer token is attached only when one exists.
            request.uploadHandler = new UploadHandlerRaw(new byte[] { });
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");

            if (!string.IsNullOrEmpty(APIHandler.instance.loginResponse?.token))
            {
                request.SetRequestHeader("Authorization", "Bearer " + APIHandler.instance.loginResponse.token);
            }

            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                Debug.Log(" Successfully logged out: " + request.downloadHandler.text);
                Connection.isLogout = true;
                // Clears every saved preference, including RememberMeFlag, before reloading the
                // first scene in the build.
                PlayerPrefs.DeleteAll();
                SceneManager.LoadScene(0);
            }
            else
            {
                // On failure nothing local is cleared and the scene stays loaded.
                Debug.LogWarning(" Logout request failed: " + request.error + " - " + request.downloadHandler.text);
            }
        }
    }
}
