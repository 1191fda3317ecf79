/*
 * Connects the app's screens to a REST backend. It covers login, forced login, logout, student and
 * teacher registration, password reset, the school and class lists, and the lecture calls that
 * start a lecture, broadcast messages, sync the description and save it. Each network step is a
 * coroutine around UnityWebRequest that builds its URL from Service and sends the bearer token
 * held in loginResponse; most public methods only start one of these from a UI event. A successful
 * login stores the response, passes user data and the token to Connection and GetLectures, and
 * starts a loop that signs in again shortly before the 24-hour token lifetime ends. SilentReLogin
 * is used by that loop and by the broadcast and sync calls, which retry once after a 401, while a
 * 404 there restarts the lecture before one retry. State shared between the steps includes the
 * static instance, the selection sets, lectureID and the flag that keeps two login requests from
 * overlapping.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using static UnityEngine.UI.InputField;


using UnityEngine.SceneManagement;
using Button = UnityEngine.UI.Button;


/// <summary>
/// One MonoBehaviour holds both the UI references and the HTTP coroutines, so every request runs
/// through this component's StartCoroutine and depends on it staying enabled while the request is
/// in flight.
/// </summary>
public class APIHandler : MonoBehaviour
{
    /// <summary>
    /// Login inputs read by Login and OnCLickForceFully. CheckRememberedUser fills them from
    /// PlayerPrefs, and SilentReLogin falls back to them when no in-memory credentials exist.
    /// </summary>
    public InputField loginEmailField, passwordField;
    /// <summary>
    /// Mirrors the "RememberMeFlag" pref. Start and Logout read it, and ToggleRememberMe flips it.
    /// It decides whether the login coroutines store or delete the remembered email and password
    /// before sending the request.
    /// </summary>
    bool rememberMe;
    /// <summary>
    /// Only switches the two registration checkbox sprites; neither registration request reads it.
    /// </summary>
    bool rememberMeReg;
    /// <summary>
    /// Index 0 is the checked sprite and index 1 the unchecked one; every remember-me image uses
    /// this pair.
    /// </summary>
    public Sprite[] remembermeSprite;
    /// <summary>
    /// Index 0 is shown while the password is readable and index 1 while it is masked.
    /// </summary>
    public Sprite[] passwordShowImage;
    public Image rememberme;
    public Image remembermeReg;
    public Image teacherremembermeReg;
    /// <summary>
    /// Prefab that LogMessage instantiates under parent to show a short on-screen message.
    /// </summary>
    public GameObject errorObj;
    public Transform parent;
    public InputField userNameField, emailField,
        passwordRegistField, confirmpasswordField,
        enrollmentField;

    /// <summary>
    /// Screens switched on and off by the login, registration, forgot-password and logout flows.
    /// </summary>
    public GameObject loginScreen, homeScreen,studentScreen,registerScreen,forgotScreen;
    public InputField foregtEmailField;
    /// <summary>
    /// Set by LoginResult, its token replaced by SilentReLogin, the whole object replaced by
    /// SubmitEditClasses, and set to null after logout. Almost every authorised request reads token
    /// and user from it, so those calls expect a completed login.
    /// </summary>
    public LoginResponse loginResponse;
    /// <summary>
    /// Points to the last APIHandler whose Awake ran; other components and some calls inside this
    /// class reach the handler through it.
    /// </summary>
    public static APIHandler instance;

    /// <summary>
    /// Every label in the array gets the logged-in user's name in LoginResult.
    /// </summary>
    public UnityEngine.UI.Text[] userName;
    /// <summary>
    /// Every label in the array gets the user's role string exactly as the server sent it.
    /// </summary>
    public UnityEngine.UI.Text[] userRole;
    public UnityEngine.UI.Text dateTimeText;

    /// <summary>
    /// Its selected index is used directly as an index into loginResponse.user.school_data.classes
    /// by StartLecture, RestartLectureOnTimeout and SendMessageToServer. Its option order must
    /// therefore match that list, which SubmitEditClasses keeps true when it refills the options.
    /// </summary>
    public Dropdown className;
    public string currentTime;

    /// <summary>
    /// Year-month-day with a 24-hour clock and seconds, used by SetDateTime for the on-screen
    /// clock.
    /// </summary>
    string format = "yyyy-MM-dd HH:mm:ss";
    public TextMeshProUGUI teacherName;
    /// <summary>
    /// Class ids stored as strings and read by GetSelectedClassesCSV for teacher registration.
    /// Because it is a HashSet, adding the same id twice keeps one entry.
    /// </summary>
    public HashSet<string> selectedClasses = new HashSet<string>();
    /// <summary>
    /// Ids toggled by the class buttons built in DisplayClasses and sent as ints by
    /// SubmitEditClasses. Entries survive a rebuild of the buttons.
    /// </summary>
    public HashSet<string> selectedTeacherClasses = new HashSet<string>();
    public HashSet<string> selectedGroups = new HashSet<string>();
    public HashSet<string> selectedSubjects = new HashSet<string>();
    
    // In-memory copy of credentials for proactive refresh
    private string _inMemoryEmail = "";
    /// <summary>
    /// First credential source tried by SilentReLogin. It stays empty until a login request
    /// succeeds.
    /// </summary>
    private string _inMemoryPassword = "";
    /// <summary>
    /// Joins the ids with commas in the set's enumeration order, for example "1","2","3" become
    /// "1,2,3". An empty set gives "", which SendAPIRegistrationRequestTeacher treats as no class
    /// chosen.
    /// </summary>
    public string GetSelectedClassesCSV()
    {
        return string.Join(",", selectedClasses);
    }

    /// <summary>
    /// Converts each stored id back to an int with int.Parse, so a non-numeric entry throws
    /// FormatException. Ids added by DisplayClasses come from SchoolClass.id.ToString() and parse
    /// back to the same numbers.
    /// </summary>
    public int[] GetSelectedClassesTeacherArray()
    {
        return selectedTeacherClasses.Select(id => int.Parse(id)).ToArray();
    }

    /// <summary>
    /// Same comma join as GetSelectedClassesCSV, applied to selectedGroups.
    /// </summary>
    public string GetSelectedGroupsCSV()
    {
        return string.Join(",", selectedGroups);
    }

    /// <summary>
    /// Same comma join as GetSelectedClassesCSV, applied to selectedSubjects.
    /// </summary>
    public string GetSelectedSubjectsCSV()
    {
        return string.Join(",", selectedSubjects);
    }
    /// <summary>
    /// Device name chosen through OnMicrophoneSelected.
    /// </summary>
    public string selectedMicrophone;
    public GameObject transscriptScreen,dashboardScreen,logoutScreen;
    /// <summary>
    /// Assigns the static instance during Awake. Unity runs Awake before any Start on objects
    /// loaded with the scene, so other components can use APIHandler.instance from their own Start.
    /// </summary>
    private void Awake()
    {
        instance = this;
    }
    /// <summary>
    /// Filled by GetSchool. Entry i of its data list appears at dropdown index i + 1, because index
    /// 0 is the placeholder option.
    /// </summary>
    public SchoolsResponse schoolsResponse;
    public TMP_Dropdown schoolName;
    public TMP_Dropdown schoolCode;

    public InputField teacherUserNameField, teacherEmailField,
       teacherpasswordRegistField, teacherconfirmpasswordField;

    /// <summary>
    /// Teacher-side copies of the school name and code dropdowns. GetSchool fills them with the
    /// same lists as the student ones.
    /// </summary>
    public Dropdown teacherschoolName;
    public TMP_Dropdown teacherschoolCode;
    public GameObject stopButton;
    public GameObject StartButton;
    public GameObject forceFullyScreen;
    public Button loginButton;
    /// <summary>
    /// Visibility of SubjectPannel, shared by onClickToggle, ClosePanel and SubmitEditClasses so
    /// the toggle stays consistent with the panel's real state.
    /// </summary>
    bool isActive = false;
    /// <summary>
    /// Set in Login and OnCLickForceFully, cleared through CompleteLoginRequest. While true, Login,
    /// OnCLickForceFully and CheckRememberedUser return without doing anything.
    /// </summary>
    private bool isLoginRequestInProgress = false;
    /// <summary>
    /// Fetches the school list without an auth header. On failure it only logs, so the dropdowns
    /// keep their old options. On success it builds two parallel lists so that index k in the name
    /// dropdown and index k in the code dropdown describe the same school.
    /// </summary>
    IEnumerator GetSchool()
    {
        string url = $"{Service.baseUri}{Service.schools}";
        Debug.Log("get class url = " + url);
        UnityWebRequest request = UnityWebRequest.Get(url);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Error fetching data: " + request.error);
        }
        else
        {

            string jsonResult = request.downloadHandler.text;
            // JsonUtility fills SchoolsResponse by field name. Its data list is walked in server
            // order.
            schoolsResponse = JsonUtility.FromJson<SchoolsResponse>(jsonResult);
            List<string> options = new List<string>();
            List<string> codeOptions = new List<string>();
            // Placeholder entries take index 0 in both lists. The registration checks reject a
            // school code caption that still contains the placeholder text.
            options.Add("Vælg skolens navn");
            codeOptions.Add("Vælg skolekode");
            foreach (School school in schoolsResponse.data)
            {
                options.Add(school.school_name);
                codeOptions.Add(school.school_code);
            }
            // Add options to the dropdowns
            schoolName.ClearOptions();
            schoolName.AddOptions(options);
            teacherschoolName.ClearOptions();
            teacherschoolName.AddOptions(options);

            schoolCode.ClearOptions();
            schoolCode.AddOptions(codeOptions);
            teacherschoolCode.ClearOptions();
            teacherschoolCode.AddOptions(codeOptions);

            //resetting
            schoolName.value = 0;
            schoolCode.value = 0;
            teacherschoolName.value = 0;
            teacherschoolCode.value = 0;

            //removing listners
            schoolName.onValueChanged.RemoveAllListeners();
            schoolCode.onValueChanged.RemoveAllListeners();
            teacherschoolName.onValueChanged.RemoveAllListeners();
            teacherschoolCode.onValueChanged.RemoveAllListeners();

            //Adding listners again
            schoolName.onValueChanged.AddListener(OnSchoolNameChanged);
            schoolCode.onValueChanged.AddListener(OnSchoolCodeChanged);

            teacherschoolName.onValueChanged.AddListener(OnSchoolNameChangedTeacher);
            teacherschoolCode.onValueChanged.AddListener(OnSchoolCodeChangedTeacher);



        }
    }

    public GameObject SubjectPannel;
    private void OnApplicationQuit()
    {
    }
    /// <summary>
    /// Flips the panel's visibility on each call.
    /// </summary>
    public void onClickToggle()
    {
        isActive = !isActive;
        Debug.Log("is active" + isActive);
        SubjectPannel.SetActive(isActive);
    }

    /// <summary>
    /// Always hides the panel and resets isActive, so the next toggle opens it.
    /// </summary>
    public void ClosePanel()
    {
        isActive = false;
        SubjectPannel.SetActive(false);
        Debug.Log("Closed panel by outside click");
    }
    /// <summary>
    /// Starts GetClass; the callback runs once the request ends, whether it succeeded or failed.
    /// </summary>
    public void GetAllClasses(System.Action value)
    {
        StartCoroutine(GetClass(value));
    }

    /// <summary>
    /// Each button built from classesPrefab needs a Button component, a Text in its children and,
    /// optionally, a child named "TickImage" for the selection mark.
    /// </summary>
    public GameObject classesPrefab;
    public Transform parents;
    /// <summary>
    /// Loads the current user's classes with the bearer token. The Ticks query value makes every
    /// URL different so a cached reply is not reused. Both loginResponse.user and token must
    /// already be set.
    /// </summary>
    IEnumerator GetClass(System.Action onComplete)
    {
        string url = $"{Service.baseUri}{Service.updateClassess}?user_id={loginResponse.user.id}&t={System.DateTime.UtcNow.Ticks}";
        Debug.Log($"Requesting classes from: {url}");
        UnityWebRequest request = UnityWebRequest.Get(url);
        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("Authorization", "Bearer " + loginResponse.token);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Error fetching class data: " + request.error);
        }
        else
        {
            string jsonResult = request.downloadHandler.text;
            ClassesResponse classesResponse = JsonUtility.FromJson<ClassesResponse>(jsonResult);
            DisplayClasses(classesResponse.school_classes);
        }
        // Called on both the success and the error path, so the caller always gets control back.
        onComplete?.Invoke();
    }

    /// <summary>
    /// Rebuilds the class buttons from the list. Destroy takes effect at the end of the frame, so
    /// old children are still present while the new ones are added.
    /// </summary>
    void DisplayClasses(List<SchoolClass> classList)
    {
        // Clear previous buttons
        foreach (Transform child in parents)
        {
            Destroy(child.gameObject);
        }

        // Generate buttons
        foreach (SchoolClass item in classList)
        {
            GameObject btnObj = Instantiate(classesPrefab, parents);
            btnObj.GetComponentInChildren<Text>().text = item.name;

            Button btn = btnObj.GetComponent<Button>();
            // Uses the same string form that GetSelectedClassesTeacherArray later parses back to
            // an int.
            string classIdKey = item.id.ToString();

            // Find TickImage
            Transform tick = btnObj.transform.Find("TickImage");
            // The tick is first hidden and then shown only if the id is already in
            // selectedTeacherClasses, so earlier choices stay visible after a rebuild.
            if (tick != null)
                tick.gameObject.SetActive(false);

            // Reset tick if already selected earlier (optional)
            if (tick != null)
                tick.gameObject.SetActive(selectedTeacherClasses.Contains(classIdKey));

            // classIdKey and tick are declared inside the loop, so each lambda captures its own
            // button's values. A tap adds the id or removes it and shows or hides the tick to
            // match.
            btn.onClick.AddListener(() =>
            {
                if (selectedTeacherClasses.Contains(classIdKey))
                {
                    // Already selected → un-tick + remove
                    selectedTeacherClasses.Remove(classIdKey);
                    if (tick != null)
                        tick.gameObject.SetActive(false);
                }
                else
                {
                    // Selecting → tick + add
                    selectedTeacherClasses.Add(classIdKey);
                    if (tick != null)
                        tick.gameObject.SetActive(true);
                }
            });
        }
    }


    /// <summary>
    /// SetValueWithoutNotify changes the other dropdown without firing its listener, which would
    /// otherwise call back into this one.
    /// </summary>
    private void OnSchoolNameChanged(int index)
    {
        // Sync the other dropdown
        schoolCode.SetValueWithoutNotify(index);
    }

    private void OnSchoolCodeChanged(int index)
    {
        // Sync the other dropdown
        schoolName.SetValueWithoutNotify(index);
    }


    /// <summary>
    /// Also passes the index, counting the placeholder at 0, to TeacherRegistrationUI so the
    /// teacher form can react to the school choice.
    /// </summary>
    private void OnSchoolNameChangedTeacher(int index)
    {
        // Sync the other dropdown
        teacherschoolCode.SetValueWithoutNotify(index);
        TeacherRegistrationUI.instance.OnSchoolSelected(index);
    }

    private void OnSchoolCodeChangedTeacher(int index)
    {
        // Sync the other dropdown
        teacherschoolName.SetValueWithoutNotify(index);
        TeacherRegistrationUI.instance.OnSchoolSelected(index);
    }
    /// <summary>
    /// Looks up the device name by dropdown index in Microphone.devices, so the dropdown order must
    /// match that array. An index outside it throws IndexOutOfRangeException. The name is stored on
    /// the static instance.
    /// </summary>
    public void OnMicrophoneSelected(int index)
    {
        string selectedDevice = Microphone.devices[index];
        instance.selectedMicrophone = selectedDevice;
        
        Debug.Log("Selected Microphone: '" + selectedDevice + "'");
    }
    /// <summary>
    /// Handle to the running TokenRefreshLoop, kept so StartTokenRefreshTimer and Logout can stop
    /// it.
    /// </summary>
    private Coroutine _tokenRefreshCoroutine;
    /// <summary>
    /// 24 × 60 × 60 = 86400 seconds. With the 300-second buffer the loop refreshes after 86100
    /// seconds.
    /// </summary>
    const float TOKEN_LIFETIME_SECONDS = 24 * 60 * 60; // 24 hours
    const float TOKEN_REFRESH_BUFFER = 300f; // refresh 5 minutes before expiry
    /// <summary>
    /// Time.realtimeSinceStartup at the last successful login or refresh. The 401 retry paths also
    /// reset it after a silent re-login.
    /// </summary>
    public float _tokenIssuedTime;
    /// <summary>
    /// Restores the remember-me sprite. A set "SessionExpired" pref only fills the fields, without
    /// logging in, and is cleared right away, so it blocks auto-login on a single start. The clock
    /// then updates every second after a one-second delay.
    /// </summary>
    void Start()
    {
        rememberMe = PlayerPrefs.GetInt("RememberMeFlag",0)==1;
        rememberme.sprite = rememberMe ? remembermeSprite[0] : remembermeSprite[1];

        // Check if logout was due to server session expiration (409).
        // In this case, don't auto-login — show login screen instead.
        if (PlayerPrefs.GetInt("SessionExpired", 0) == 1)
        {
            LogMessage("Session expired");
            PlayerPrefs.SetInt("SessionExpired", 0);
            PlayerPrefs.Save();
            CheckRememberedUser(autoLogin: false);
        }
        else
        {
            CheckRememberedUser();
        }
        // InvokeRepeating finds the method by its string name, so renaming SetDateTime would stop
        // the clock without a compile error.
        InvokeRepeating("SetDateTime", 1f, 1f);
        Debug.Log("current version"+Application.version);
    }

    /// <summary>
    /// The null check lets this run when no login button is assigned.
    /// </summary>
    private void SetLoginButtonInteractable(bool isEnabled)
    {
        if (loginButton != null)
        {
            loginButton.interactable = isEnabled;
        }
    }

    /// <summary>
    /// Every exit from both login coroutines has to pass through here. Otherwise
    /// isLoginRequestInProgress stays true and later logins are ignored.
    /// </summary>
    private void CompleteLoginRequest()
    {
        isLoginRequestInProgress = false;
        SetLoginButtonInteractable(true);
    }

    /// <summary>
    /// Starts Logout; the screen changes happen only if the server accepts the request.
    /// </summary>
    public void LogoutClick()
    {
        StartCoroutine(Logout());
    }
    void SetDateTime()
    {
        currentTime = System.DateTime.Now.ToString(format);
        dateTimeText.text = currentTime;
    }


    /// <summary>
    /// Parses the login JSON and passes the name, role, id and token to Connection, GetLectures and
    /// the labels. A role of "teacher", in any case, stays in this scene and shows the home and
    /// transcript screens. Any other role starts the socket and loads the "main" scene. LoadScene
    /// completes in a later frame, so the two SetActive calls after the branch still run.
    /// </summary>
    void LoginResult(string jsonString)
    {
        loginResponse = JsonUtility.FromJson<LoginResponse>(jsonString);
        Connection.isLogout = false;

        foreach (UnityEngine.UI.Text text in userName)
        {
            text.text = loginResponse.user.name;
        }
        teacherName.text = loginResponse.user.name;
        foreach (UnityEngine.UI.Text text in userRole)
        {
            text.text = loginResponse.user.role;
        }
        Connection.instance.studentName = loginResponse.user.name;
        GetLectures.instance.role = loginResponse.user.role.ToLower();
        GetLectures.instance.userId = loginResponse.user.id + "";
        Connection.instance.UserId = loginResponse.user.id;
        // instance.loginResponse is the object set just above whenever this component is the
        // static instance.
        Connection.instance.authToken = instance.loginResponse.token;
        // Called after role and userId have been assigned on GetLectures.
        GetLectures.instance.GetUserData();

        if (loginResponse.user.role.ToLower() == "teacher")
        {
            isLogin = true;
            homeScreen.SetActive(true);
            transscriptScreen.SetActive(true);
            homeScreen.GetComponent<AzureSpeechToText>().SetData();

        }
        else
        {
            Connection.instance.StartSocket();
            SceneManager.LoadScene("main");
        }

        loginScreen.SetActive(false);
        forceFullyScreen.SetActive(false);
    }

    /// <summary>
    /// Only the teacher branch of LoginResult sets it to true; each login coroutine clears it
    /// first.
    /// </summary>
    public bool isLogin;
    bool isPassword;
    bool isPasswordRegister;
    /// <summary>
    /// Flips between readable and masked text for the login password. ForceLabelUpdate redraws the
    /// field so the new content type shows at once. The image passed in gets the matching sprite.
    /// </summary>
    public void ShowLoginPassword(Image image)
    {
        isPassword = !isPassword;


        image.sprite = isPassword ? passwordShowImage[0] : passwordShowImage[1];
        if (isPassword)
        {
            passwordField.contentType = InputField.ContentType.Standard;
        }
        else
        {
            passwordField.contentType = InputField.ContentType.Password;
        }
        passwordField.ForceLabelUpdate();
    }

    /// <summary>
    /// One shared flag drives both the student and teacher registration password fields, so they
    /// always switch together; the confirm fields are not changed.
    /// </summary>
    public void ShowRegisterPassword(Image image)
    {
        isPasswordRegister = !isPasswordRegister;


        image.sprite = isPasswordRegister ? passwordShowImage[0] : passwordShowImage[1];
        if (isPasswordRegister)
        {
            passwordRegistField.contentType = InputField.ContentType.Standard;
            teacherpasswordRegistField.contentType = InputField.ContentType.Standard;
        }
        else
        {
            passwordRegistField.contentType = InputField.ContentType.Password;
            teacherpasswordRegistField.contentType = InputField.ContentType.Password;
        }
        passwordRegistField.ForceLabelUpdate();
        teacherpasswordRegistField.ForceLabelUpdate();
    }

    /// <summary>
    /// Switches both registration checkbox images to the new state together.
    /// </summary>
    public void ClickRegisterRe()
    {
        rememberMeReg = !rememberMeReg;
        remembermeReg.sprite = rememberMeReg ? remembermeSprite[0] : remembermeSprite[1];
        teacherremembermeReg.sprite = rememberMeReg ? remembermeSprite[0] : remembermeSprite[1];
    }
    /// <summary>
    /// Holds the single message object on screen. Unity's null check reports it as null again once
    /// the timed Destroy has run.
    /// </summary>
    GameObject errorText;
    /// <summary>
    /// Shows the text under parent at y = 130 for 3.5 seconds. While a message is still on screen,
    /// new ones are dropped rather than queued. The text is returned in both cases.
    /// </summary>
    public string LogMessage(string logText)
    {
        if (errorText == null)
        {
            errorText = Instantiate(errorObj);
            errorText.transform.SetParent(parent, false);
            RectTransform rect = errorText.GetComponent<RectTransform>();
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, 130);
            errorText.GetComponent<Text>().text = logText;
            Destroy(errorText, 3.5f);
        }
        return logText;
    }


    /// <summary>
    /// Fills the login fields only when the flag is 1 and both stored strings are non-empty, and
    /// auto-logs in unless autoLogin is false. It returns at once if a login is already in
    /// progress.
    /// </summary>
    public void CheckRememberedUser(bool autoLogin = true)
    {
        if (isLoginRequestInProgress)
        {
            return;
        }

        if (PlayerPrefs.GetInt("RememberMeFlag",0)==1)
        {
            string savedEmail = PlayerPrefs.GetString("RememberedEmail", null);
            string savedPassword = PlayerPrefs.GetString("RememberedPassword", null);

            if (!string.IsNullOrEmpty(savedEmail) && !string.IsNullOrEmpty(savedPassword))
            {
                // Autofill the fields

                loginEmailField.text = savedEmail;
                passwordField.text = savedPassword;

                if (autoLogin)
                {
                    // Auto-login (optional)
                    StartCoroutine(DelayedAutoLogin());
                }
            }
        }
    }
    /// <summary>
    /// Checks every 0.2 s for the version check, giving up after about 5 s (about 25 checks). For
    /// example, a check that finishes at 1.1 s is seen on the sixth check, when waited is 1.2.
    /// After that it logs in unless an update is required, even if the check never finished.
    /// </summary>
    private IEnumerator DelayedAutoLogin()
    {
        // Wait up to 5s for version check to complete before attempting auto-login.
        float waited = 0f;
        while (!UpdateVersion.versionCheckComplete && waited < 5f)
        {
            yield return new WaitForSeconds(0.2f);
            waited += 0.2f;
        }
        if (!UpdateVersion.updateRequired)
            Login();
        else
            Debug.Log("[Auth] Auto-login skipped — app update required.");
    }
    /// <summary>
    /// Refuses while a request is running or while an update is required. Otherwise it locks the
    /// button and sends the typed credentials, with LoginResult as the success callback.
    /// </summary>
    public void Login()
    {
        if (isLoginRequestInProgress)
            return;

        // Hard block: do not hit /login if a forced update is required.
        if (UpdateVersion.updateRequired)
        {
            Debug.Log("[Auth] Login blocked — app update required.");
            LogMessage("Opdater venligst appen først!");
            return;
        }
        isLoginRequestInProgress = true;
        SetLoginButtonInteractable(false);
        StartCoroutine(SendAPILoginRequest(loginEmailField.text, passwordField.text, LoginResult));
    }

    /// <summary>
    /// Same locking as Login, but sends a login that carries the force flag, used to take over an
    /// existing session. This path does not check UpdateVersion.
    /// </summary>
    public void OnCLickForceFully()
    {
        if (isLoginRequestInProgress)
            return;

        isLoginRequestInProgress = true;
        SetLoginButtonInteractable(false);
        StartCoroutine(SendAPILoginRequestForceFully(loginEmailField.text, passwordField.text, LoginResult));
    }
    /// <summary>
    /// Validates the inputs, then posts a LoginUserForceFully body. Any failed response shows the
    /// wrong-credentials message; this path has no 409 branch.
    /// </summary>
    IEnumerator SendAPILoginRequestForceFully(string email, string password, System.Action<string> completeAction)
    {
        isLogin = false;
        if (!IsValidEmail(email))
        {
            LogMessage("Indtast venligst en gyldig e-mail!");
            CompleteLoginRequest();
        }
        else if (string.IsNullOrEmpty(password))
        {
            LogMessage("Indtast venligst din adgangskode");
            CompleteLoginRequest();
        }
        else
        {
            // The remember-me writes happen before the request, so they apply whether or not the
            // login then succeeds.
            if (rememberMe)
            {
                // Save credentials
                PlayerPrefs.SetString("RememberedEmail", email);
                PlayerPrefs.SetString("RememberedPassword", password);
                PlayerPrefs.SetInt("RememberMeFlag", 1);
            }
            else
            {
                // Clear saved credentials if "remember me" is off
                PlayerPrefs.DeleteKey("RememberedEmail");
                PlayerPrefs.DeleteKey("RememberedPassword");
                PlayerPrefs.DeleteKey("RememberMeFlag");
            }
            string url = Service.baseUri + Service.login;

            Debug.Log("url is" + url);
            LoginUserForceFully loginObj = new LoginUserForceFully(email, password,true);
            string json = loginObj.ToJson();

            using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
            {
                // The JSON is sent as raw UTF-8 bytes. The DownloadHandlerBuffer is what makes
                // downloadHandler.text readable afterwards.
                byte[] bodyRaw = new UTF8Encoding().GetBytes(json);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    Debug.Log("Login successful!");




                    // Keep email and password in memory for token refresh
                    _inMemoryEmail = email;
                    _inMemoryPassword = password;
                    // Persist email for session fallback (survives crash, cleared on logout);
                    // the password is kept in memory only
                    PlayerPrefs.SetString("_SessionEmail", email);
                    PlayerPrefs.DeleteKey("_SessionPassword");
                    PlayerPrefs.Save();

                    // LoginResult runs first so loginResponse exists before the refresh timer
                    // starts; SilentReLogin later writes its token into that object.
                    completeAction?.Invoke(request.downloadHandler.text);
                    CompleteLoginRequest();
                    StartTokenRefreshTimer();
                }
                else
                {
                    LogMessage("Forkerte loginoplysninger");
                    CompleteLoginRequest();
                }
            }
        }
    }

    /// <summary>
    /// Normal login. Validation failures and ordinary HTTP errors only show a message and release
    /// the lock. A 409 response goes to the forced-login handling.
    /// </summary>
    IEnumerator SendAPILoginRequest(string email, string password, System.Action<string> completeAction)
    {
        isLogin = false;
        if (!IsValidEmail(email))
        {
            LogMessage("Indtast venligst en gyldig e-mail!");
            CompleteLoginRequest();
        }
        else if (string.IsNullOrEmpty(password))
        {
            LogMessage("Indtast venligst din adgangskode");
            CompleteLoginRequest();
        }
        else
        {
            if (rememberMe)
            {
                // Save credentials
                PlayerPrefs.SetString("RememberedEmail", email);
                PlayerPrefs.SetString("RememberedPassword", password);
                PlayerPrefs.SetInt("RememberMeFlag", 1);
            }
            else
            {
                // Clear saved credentials if "remember me" is off
                PlayerPrefs.DeleteKey("RememberedEmail");
                PlayerPrefs.DeleteKey("RememberedPassword");
                PlayerPrefs.DeleteKey("RememberMeFlag");
            }
            string url = Service.baseUri + Service.login;

            Debug.Log("url is" + url);
            LoginUser loginObj = new LoginUser(email, password);
            string json = loginObj.ToJson();

            using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
            {
                byte[] bodyRaw = new UTF8Encoding().GetBytes(json);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    Debug.Log("Login successful!");



                    // Keep email and password in memory for token refresh
                    _inMemoryEmail = email;
                    _inMemoryPassword = password;
                    // Persist email for session fallback (survives crash, cleared on logout);
                    // the password is kept in memory only
                    PlayerPrefs.SetString("_SessionEmail", email);
                    PlayerPrefs.DeleteKey("_SessionPassword");
                    PlayerPrefs.Save();

                    completeAction?.Invoke(request.downloadHandler.text);
                    CompleteLoginRequest();
                    StartTokenRefreshTimer();
                }
                else
                {
                    long statusCode = request.responseCode;
                    Debug.Log("code is" + statusCode);
                    // A 409 status means the account already has an active session. The lock is
                    // released first so that OnCLickForceFully's guard lets the forced login
                    // through. With remember-me on it forces at once; otherwise forceFullyScreen
                    // asks the user.
                    if (statusCode == 409)
                    {
                        CompleteLoginRequest();

                        //if remember me is on, logout fully automatically
                        if (PlayerPrefs.GetInt("RememberMeFlag")==1)
                        {
                            OnCLickForceFully();
                        }else
                        {
                            forceFullyScreen.SetActive(true);
                        }
                    }

                    else
                    {
                        LogMessage("Forkerte loginoplysninger");
                        CompleteLoginRequest();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Posts to the logout endpoint, adding the token only if one exists. On success it stops the
    /// refresh loop, wipes every PlayerPrefs key, including remembered credentials and
    /// "_SessionEmail", and returns to the login screen. On failure it only logs a warning and
    /// leaves the session and screens as they were.
    /// </summary>
    public IEnumerator Logout()
    {
        string url = Service.baseUri + "logout";
        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            Debug.Log("logout call");
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            if (!string.IsNullOrEmpty(loginResponse?.token))
            {
                request.SetRequestHeader("Authorization", "Bearer " + loginResponse.token);
            }

            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                Debug.Log($" Successfully logged out: {request.downloadHandler.text}");
                Connection.isLogout = true;
                if (_tokenRefreshCoroutine != null) StopCoroutine(_tokenRefreshCoroutine);
                PlayerPrefs.DeleteAll(); // clears ALL PlayerPrefs
                // After DeleteAll the flag reads as 0, so rememberMe becomes false and the
                // checkbox shows its unchecked sprite.
                rememberMe = PlayerPrefs.GetInt("RememberMeFlag",0)==1;
                rememberme.sprite = rememberMe ? remembermeSprite[0] : remembermeSprite[1];
                loginResponse = null;
                PlayerPrefs.Save();
                loginScreen.SetActive(true);
                dashboardScreen.SetActive(false);
                transscriptScreen.SetActive(false);
                logoutScreen.SetActive(false);
                forceFullyScreen.SetActive(false);
            }
            else
            {
                Debug.LogWarning($" Logout request failed: {request.error} - {request.downloadHandler.text}");
            }
        }
    }
    /// <summary>
    /// Records the issue time and replaces any running loop, so there is never more than one
    /// refresh loop at a time.
    /// </summary>
    private void StartTokenRefreshTimer()
    {
        _tokenIssuedTime = Time.realtimeSinceStartup;

        // Cancel any previously running refresh loop
        if (_tokenRefreshCoroutine != null)
            StopCoroutine(_tokenRefreshCoroutine);

        _tokenRefreshCoroutine = StartCoroutine(TokenRefreshLoop());
        Debug.Log($"[Auth] Token refresh timer started — will refresh in {TOKEN_LIFETIME_SECONDS - TOKEN_REFRESH_BUFFER}s");
    }

    /// <summary>
    /// Each pass waits (86400 − 300) − elapsed seconds of real time, which ignores Time.timeScale.
    /// A login gives a first wait of 86100 s. After a successful refresh the issue time is reset,
    /// so the next wait is 86100 s again. After a failure it waits 60 s; the remaining time is then
    /// negative, so it retries without waiting again, about once a minute until a refresh succeeds.
    /// </summary>
    private IEnumerator TokenRefreshLoop()
    {
        while (true)
        {
            // How long until we should proactively refresh
            float elapsed = Time.realtimeSinceStartup - _tokenIssuedTime;
            float waitTime = (TOKEN_LIFETIME_SECONDS - TOKEN_REFRESH_BUFFER) - elapsed;

            if (waitTime > 0f)
                yield return new WaitForSecondsRealtime(waitTime);

            // Proactively refresh the token and only reset timer on SUCCESS
            Debug.Log("[Auth] Proactive token refresh — token nearing expiry");
            // Yielding on the nested coroutine waits until it finishes, so silentReLoginSucceeded
            // is read only after that run has set it.
            yield return StartCoroutine(SilentReLogin());

            if (silentReLoginSucceeded)
            {
                // Only reset timer after confirmed success
                _tokenIssuedTime = Time.realtimeSinceStartup;
                Debug.Log($"[Auth] ✅ Token refreshed proactively — next refresh in {TOKEN_LIFETIME_SECONDS - TOKEN_REFRESH_BUFFER}s");
            }
            else
            {
                // PlayerPrefs not ready yet or login failed — retry in 60s
                Debug.LogWarning("[Auth] ⚠️ Proactive refresh failed, retrying in 60s");
                yield return new WaitForSecondsRealtime(60f);
            }
        }
    }

    /// <summary>
    /// Both are reset at the start of every SilentReLogin run. A caller that yields on
    /// SilentReLogin and then reads them gets that run's outcome.
    /// </summary>
    public bool silentReLoginSucceeded = false;
    public bool silentReLoginFinished = false;

    /// <summary>
    /// Gathers credentials in this order: in-memory values, the login input fields, the "_Session"
    /// prefs, then the remembered prefs. Email and password are looked up separately, so they can
    /// come from different sources. Only the token is replaced, in loginResponse and in Connection.
    /// A 409 leads to one forced login with a 10-second timeout.
    /// </summary>
    public IEnumerator SilentReLogin()
    {
        silentReLoginSucceeded = false;
        silentReLoginFinished = false;

        // Try in-memory credentials first, then PlayerPrefs session fallback, then remembered credentials
        string email = _inMemoryEmail;
        string password = _inMemoryPassword;

        if (string.IsNullOrEmpty(email))
        {
            // Fallback: read from the login input fields
            try { email = loginEmailField != null ? loginEmailField.text : ""; } catch { }
        }
        if (string.IsNullOrEmpty(password))
        {
            try { password = passwordField != null ? passwordField.text : ""; } catch { }
        }
        // PlayerPrefs fallback: session credentials (survive crash)
        if (string.IsNullOrEmpty(email))
        {
            email = PlayerPrefs.GetString("_SessionEmail", "");
        }
        if (string.IsNullOrEmpty(password))
        {
            password = PlayerPrefs.GetString("_SessionPassword", "");
        }
        // Final fallback: remember-me credentials
        if (string.IsNullOrEmpty(email))
        {
            email = PlayerPrefs.GetString("RememberedEmail", "");
        }
        if (string.IsNullOrEmpty(password))
        {
            password = PlayerPrefs.GetString("RememberedPassword", "");
        }

        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            Debug.LogWarning("[Auth] SilentReLogin: No stored credentials available.");
            silentReLoginFinished = true;
            // silentReLoginSucceeded stays false
            yield break;
        }

        Debug.Log("[Auth] SilentReLogin: Attempting silent re-authentication...");
        string apiUrl = Service.baseUri + Service.login;
        LoginUser loginObj = new LoginUser(email, password);
        string json = loginObj.ToJson();

        using (UnityWebRequest request = new UnityWebRequest(apiUrl, "POST"))
        {
            byte[] bodyRaw = new UTF8Encoding().GetBytes(json);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            // After 10 seconds without a reply the request ends as a failure instead of waiting.
            request.timeout = 10;

            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                Debug.Log("[Auth] SilentReLogin: Success! Refreshing token.");
                LoginResponse newResponse = JsonUtility.FromJson<LoginResponse>(request.downloadHandler.text);
                // The user data from the first login stays; only the token is replaced.
                loginResponse.token = newResponse.token;
                Connection.instance.authToken = newResponse.token;
                silentReLoginSucceeded = true;
            }
            else
            {
                long statusCode = request.responseCode;
                Debug.LogWarning($"[Auth] SilentReLogin failed. HTTP {statusCode}: {request.error}");

                // HTTP 409 = "You are already logged in" — another device/user invalidated this token.
                // Retry with force=true to take back the session.
                if (statusCode == 409)
                {
                    Debug.LogWarning("[Auth] SilentReLogin: 409 Conflict — another user logged into this account.");

                    LoginUserForceFully forceObj = new LoginUserForceFully(email, password, true);
                    string forceJson = forceObj.ToJson();

                    using (UnityWebRequest forceReq = new UnityWebRequest(apiUrl, "POST"))
                    {
                        byte[] forceBodyRaw = new UTF8Encoding().GetBytes(forceJson);
                        forceReq.uploadHandler = new UploadHandlerRaw(forceBodyRaw);
                        forceReq.downloadHandler = new DownloadHandlerBuffer();
                        forceReq.SetRequestHeader("Content-Type", "application/json");
                        forceReq.timeout = 10;

                        yield return forceReq.SendWebRequest();

                        if (forceReq.result == UnityWebRequest.Result.Success)
                        {
                            Debug.Log("[Auth] SilentReLogin: Force login succeeded! Refreshing token.");
                            LoginResponse forceResponse = JsonUtility.FromJson<LoginResponse>(forceReq.downloadHandler.text);
                            loginResponse.token = forceResponse.token;
                            Connection.instance.authToken = forceResponse.token;
                            silentReLoginSucceeded = true;

                            // Stagger re-authentication to prevent token war between
                            // two concurrent clients both getting 409 at the same time
                            float cooldown = UnityEngine.Random.Range(2f, 4f);
                            Debug.Log($"[Auth] Force-login cooldown: waiting {cooldown:F1}s to prevent token war");
                            yield return new WaitForSeconds(cooldown);
                        }
                        else
                        {
                            Debug.LogError($"[Auth] SilentReLogin: Force login also failed. HTTP {forceReq.responseCode}");
                        }
                    }
                }
            }
        }
        // Reached on every path except the early yield break, which sets it itself.
        silentReLoginFinished = true;
    }
    /// <summary>
    /// Set from the UI through GetRole and sent in both registration payloads.
    /// </summary>
    public string role;
    public void GetRole( string roleType)
    {
        role = roleType;
    }

    public void CallRegister()
    {
        StartCoroutine(SendAPIRegistrationRequest());
    }
    public void CallRegisterTeacher()
    {
        StartCoroutine(SendAPIRegistrationRequestTeacher());
    }
    /// <summary>
    /// Checks the fields in order and stops at the first failure with its message: name, email,
    /// password length of at least 6 characters of any kind, matching confirmation, enrollment,
    /// then school code. The request is sent only when all checks pass.
    /// </summary>
    IEnumerator SendAPIRegistrationRequest()
    {
        if (string.IsNullOrEmpty(userNameField.text))
        {
            LogMessage("Indtast venligst dit navn");
        }
        else if (APIHandler.IsValidEmail(emailField.text) == false)
        {
            LogMessage("Indtast venligst en gyldig e-mail!");
        }
        else if (string.IsNullOrEmpty(passwordRegistField.text) || passwordRegistField.text.Length < 6)
        {
            LogMessage("Der skal være mindst 6 cifre i dit kodeord");
        }
        else if (confirmpasswordField.text != passwordRegistField.text)
        {
            LogMessage("Bekræftelsesadgangskoden matcher ikke!");
        }
        else if (string.IsNullOrEmpty(enrollmentField.text))
        {
            LogMessage("please enter your enroll ment No!");
        }
        else if (string.IsNullOrEmpty(schoolCode.captionText.text) || schoolCode.captionText.text.Contains("Vælg skolekode"))
        {
            LogMessage("please select your school code!");
        }
        else
        {
            // The school code sent is the caption text, which is the school_code string GetSchool
            // put into the dropdown.
            User user = new User(userNameField.text, emailField.text, passwordRegistField.text, role, enrollmentField.text, schoolCode.captionText.text);

            string json = user.ToJson();



            
            string url = Service.baseUri + Service.register;
            Debug.Log("url is" + url);
            using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
            {
                byte[] bodyRaw = new UTF8Encoding().GetBytes(json);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");

                yield return request.SendWebRequest();

                // On success the login screen is shown again; the registration fields are not
                // cleared.
                if (request.result == UnityWebRequest.Result.Success)
                {
                    //signin Page
                    loginScreen.SetActive(true);
                    registerScreen.SetActive(false);
                }
                else
                {
                    Debug.Log("Error: " + request.error);
                    Debug.Log("Response Code: " + request.responseCode);
                    Debug.Log("Response Body: " + request.downloadHandler.text); // <- this shows actual error JSON

                    // The user sees request.error, the transport or HTTP status text. The server's
                    // error body is only written to the log.
                    LogMessage(request.error);
                }
            }
        }


    }

    /// <summary>
    /// Runs the same checks as student registration, except enrollment, and also requires at least
    /// one id in selectedClasses. The class ids are sent as the comma-joined string.
    /// </summary>
    IEnumerator SendAPIRegistrationRequestTeacher()
    {
        string classIdCSV = GetSelectedClassesCSV();       // "1,2,3"
        string groupsCSV = GetSelectedGroupsCSV();         // "5,7"
        string subjectsCSV = GetSelectedSubjectsCSV();     // "12,14"
        
        if (string.IsNullOrEmpty(teacherUserNameField.text))
        {
            LogMessage("Indtast venligst dit navn");
        }
        else if (APIHandler.IsValidEmail(teacherEmailField.text) == false)
        {
            LogMessage("Indtast venligst en gyldig e-mail!");
        }
        else if (string.IsNullOrEmpty(teacherpasswordRegistField.text) || teacherpasswordRegistField.text.Length < 6)
        {
            LogMessage("Der skal være mindst 6 cifre i dit kodeord");
        }
        else if (teacherconfirmpasswordField.text != teacherpasswordRegistField.text)
        {
            LogMessage("Bekræftelsesadgangskoden matcher ikke!");
        }
        else if (string.IsNullOrEmpty(teacherschoolCode.captionText.text) || teacherschoolCode.captionText.text.Contains("Vælg skolekode"))
        {
            LogMessage("please select  your school code");
        }
        else if(string.IsNullOrEmpty(classIdCSV))
        {
            LogMessage("please select atleast one class");
        }
        else
        {
            TeacherUser user = new TeacherUser(teacherUserNameField.text, teacherEmailField.text, teacherpasswordRegistField.text, role, teacherschoolCode.captionText.text, classIdCSV);

            string json = user.ToJson();




            
            string url = Service.baseUri + Service.register;
            Debug.Log("url is" + url);
            using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
            {
                byte[] bodyRaw = new UTF8Encoding().GetBytes(json);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    Debug.Log("Response: " + request.downloadHandler.text);
                    //signin Page
                    loginScreen.SetActive(true);
                    registerScreen.SetActive(false);
                }
                else
                {
                    Debug.Log("Error: " + request.error);
                    Debug.Log("Response Code: " + request.responseCode);
                    Debug.Log("Response Body: " + request.downloadHandler.text); // <- this shows actual error JSON

                    LogMessage(request.error);
                }
            }
        }


    }

    public void CallForgetPassword()
    {
        // Started by string name, so it can be stopped with StopCoroutine by the same name;
        // renaming the method would break it without a compile error.
        StartCoroutine("SendAPIForegtPasswordRequest");
    }

    public Button forgettPasswordButton;
    public GameObject errorMessage;
    /// <summary>
    /// On a valid email it disables the button and shows errorMessage while the request runs; both
    /// are restored after success or failure. An invalid email only shows a message and touches
    /// neither.
    /// </summary>
    IEnumerator SendAPIForegtPasswordRequest()
    {
        if (APIHandler.IsValidEmail(foregtEmailField.text) == false)
        {
            LogMessage("Indtast venligst en gyldig e-mail!");
        }

        else
        {
            forgettPasswordButton.interactable = false;
            errorMessage.SetActive(true);
            ForgotPassword forgotPassword = new ForgotPassword(foregtEmailField.text);

            string json = forgotPassword.ToJson();




            
            string url = Service.baseUri + Service.forgotPassword;

           
            Debug.Log("url is" + url + json);
            using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
            {
                byte[] bodyRaw = new UTF8Encoding().GetBytes(json);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    Debug.Log("Response: " + request.downloadHandler.text);
                    LogMessage("Der er sendt en e-mail til nulstilling af adgangskode");
                    loginScreen.SetActive(true);
                    forgotScreen.SetActive(false);
                    forgettPasswordButton.interactable = true;
                    errorMessage.SetActive(false);
                }
                else
                {
                    Debug.Log("Error: " + request.error);
                    forgettPasswordButton.interactable = true;
                    errorMessage.SetActive(false);
                    LogMessage(request.error);
                }
            }
        }


    }

    /// <summary>
    /// Set from the start response by StartLecture and RestartLectureOnTimeout. EditLecture and
    /// SyncDescriptionToServer put it into their URL path.
    /// </summary>
    public string lectureID;

    public string finalDescreption;

    /// <summary>
    /// Text field whose content EditLecture sends and whose layout onValueChangeLayout rebuilds.
    /// </summary>
    public TMP_InputField it;
    public void UpdateLecture()
    {
        StartCoroutine("EditLecture");
    }

    public void CallingUpdate()
    {
        StartCoroutine("SubmitEditClasses");
    }

    /// <summary>
    /// Sends a PUT with the user id and the selected class ids as an int array. The reply replaces
    /// loginResponse, but the token held before the call is put back whenever there was one. If the
    /// reply has classes, className is refilled in the same order so its indices line up with
    /// school_data.classes; an empty or null list keeps the old options. Success also closes the
    /// panel.
    /// </summary>
    IEnumerator SubmitEditClasses()
    {
        string url = Service.baseUri + Service.updateClassess;
        Debug.Log($"Updating classes at: {url}");

        
        
        int[] classList = GetSelectedClassesTeacherArray();
        string pastToken = loginResponse.token;

        UpdateClass classUpdate = new UpdateClass(loginResponse.user.id,classList);

        string json = classUpdate.ToJson();

        var body = new UTF8Encoding().GetBytes(json);
        Debug.Log("json is " + json);
        using (UnityWebRequest request = new UnityWebRequest(url, "PUT"))
        {
            
            request.uploadHandler = new UploadHandlerRaw(body);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + loginResponse.token);


            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                Debug.Log($"update class successfully!: {request.downloadHandler.text}");
                loginResponse = JsonUtility.FromJson<LoginResponse>(request.downloadHandler.text);
                if (!string.IsNullOrEmpty(pastToken))
                {
                    loginResponse.token = pastToken;
                }
                if (loginResponse.user.school_data.classes != null && loginResponse.user.school_data.classes.Count > 0)
                {
                    className.ClearOptions(); // Clear existing options

                    // Populate dropdown with server classes
                    List<string> options = new List<string>();
                    foreach (ClassInfo schoolClass in loginResponse.user.school_data.classes)
                    {
                        options.Add(schoolClass.name);
                    }
                    className.AddOptions(options);
                }
                isActive = false;
                SubjectPannel.SetActive(isActive);
            }
            else
            {
                Debug.LogError($" Error updating class: {request.error}");
                LogMessage(request.error);
            }
        }
    }


    /// <summary>
    /// Removes every "&lt;color=...&gt;" and "&lt;/color&gt;" tag; the lazy ".*?" ends each match
    /// at the first "&gt;". Each line break becomes a space and the ends are trimmed. For example
    /// "&lt;color=#ff0000&gt;Hello&lt;/color&gt;\nworld" becomes "Hello world". The result is sent
    /// with a PUT to the lecture's update URL.
    /// </summary>
    IEnumerator EditLecture()
    {
        string url = Service.baseUri + $"lectures/{lectureID}{Service.updateLecture}";
        Debug.Log($"Updating lecture at: {url}");
        string cleanedText = System.Text.RegularExpressions.Regex.Replace(it.text, @"<color=.*?>|</color>", "");
        cleanedText = System.Text.RegularExpressions.Regex.Replace(cleanedText, @"\r\n|\r|\n", " ").Trim();
        UpdateJson descriptionUpdate = new UpdateJson(loginResponse.user.id, cleanedText);

        string json = descriptionUpdate.ToJson();

        var body = new UTF8Encoding().GetBytes(json);
        Debug.Log("json is " + json);
        using (UnityWebRequest request = new UnityWebRequest(url, "PUT"))
        {
            
            request.uploadHandler = new UploadHandlerRaw(body);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + loginResponse.token);


            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                Debug.Log($"Lecture updated successfully!: {request.downloadHandler.text}");
                // Cleared only after the server confirms, so a failed update keeps the text.
                finalDescreption = string.Empty;
            }
            else
            {
                Debug.LogError($" Error updating lecture: {request.error}");
                LogMessage(request.error);
            }
        }
    }

    /// <summary>
    /// Forces pending canvas updates and then rebuilds the input field's layout right away, so its
    /// size matches the new text in the same frame.
    /// </summary>
    public void onValueChangeLayout()
    {
        if (it == null)
        {
            return;
        }

        // Force layout rebuild
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(it.GetComponent<RectTransform>());

    }



    /// <summary>
    /// JsonUtility serialises the public fields, giving a body such as
    /// {"message":"...","class_id":7}.
    /// </summary>
    [System.Serializable]
    public class MessageData
    {
        public string message;
        public int class_id;
    }
    

    /// <summary>
    /// Posts the JSON body built by the caller, with a 15-second timeout. On success it stores the
    /// new lecture id and only then asks azureSpeechToText to start recording. On failure it swaps
    /// the stop and start buttons back and reads the error body to choose a message.
    /// </summary>
    public IEnumerator StartLecture(string jsonData, AzureSpeechToText azureSpeechToText)
    {
        Debug.Log("start lecture" + jsonData);
        string url = Service.baseUri + Service.start_lecture;

        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            var body = new UTF8Encoding().GetBytes(jsonData);
            request.uploadHandler = new UploadHandlerRaw(body);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + loginResponse.token);
            request.timeout = 15; // Prevent indefinite hanging

            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                Debug.Log("Response: " + request.downloadHandler.text);

                // Parse lecture ID from start response for subsequent API calls
                try
                {
                    StartLectureResponse startResponse = JsonUtility.FromJson<StartLectureResponse>(request.downloadHandler.text);
                    if (startResponse != null && startResponse.lecture != null)
                    {
                        lectureID = startResponse.lecture.id.ToString();
                        Debug.Log($"[Lecture] Captured lecture ID: {lectureID}");
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[Lecture] Could not parse lecture ID from start response: {e.Message}");
                }

                // Only start recording/socket after successful lecture registration.
                if (azureSpeechToText != null)
                {
                    azureSpeechToText.CallRecordingafterSuccess();
                }
            }
            else
            {
                Debug.Log("Error: " + request.downloadHandler.text);  // More specific error message
                stopButton.SetActive(false);
                StartButton.SetActive(true);
                
                var response = JsonUtility.FromJson<MyResponseData> (request.downloadHandler.text);

                if(response != null)
                {
                    if (response.error == "other_teacher_ongoing")
                    {
                        LogMessage($"Er du sikker på, at du vil påbegynde denne klasse? En lærer er allerede i gang med undervisning i denne klasse");
                        
                        try
                        {
                            // Load server UTC time
                            DateTime serverStart = DateTime.Parse(response.ongoing_lecture.start_date, null, DateTimeStyles.AdjustToUniversal);

                            // Difference from now
                            TimeSpan difference = DateTime.UtcNow - serverStart;

                            // Over 24 hours the other lecture is saved and closed through
                            // CloseForceFully, using its own class id and owner id. For example,
                            // 25 hours since the start force-closes it, while 23.5 hours only
                            // shows a message. The title comes from this teacher's selected class.
                            if (difference.TotalHours > 24)
                            {
                                // 🔥 Lesson running for more than 24 hours → Force close
                                LogMessage($"Denne lektion har været i gang i mere end 24 timer!");

                                StartCoroutine(instance.CloseForceFully(
                                    response.ongoing_lecture.class_id,
                                    loginResponse.user.school_data.classes[className.value].name,
                                    response.ongoing_lecture.user_id,
                                    "luk med kraft"
                                ));
                            }
                            else
                            {
                                // Normal scenario → show message
                                LogMessage($"En lærer er allerede i gang med undervisning i denne klasse.");
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.LogError("Date parse failed: " + e.Message);
                            LogMessage($"Kunne ikke læse starttidspunktet for lektionen.");
                        }

                    }
                    else if (response.error == "duplicate_lecture_detected")
                    {
                        Debug.LogWarning($"[Lecture] Server rejected start: duplicate_lecture_detected. {response.time_remaining}");
                        LogMessage("En lignende lektion blev for nylig afsluttet. Vent venligst et øjeblik, før du starter igen.");
                    }
                    else
                    {
                        LogMessage(request.error);
                    }
                    
                }
                else
                {
                    LogMessage(request.error);
                }
                
            }

        }
    }

    public static bool IsValidEmail(string email)
    {
       
        string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";

     
        return Regex.IsMatch(email, pattern);
    }

    /// <summary>
    /// Writes the pref as soon as the box is toggled. The login coroutines then read rememberMe to
    /// decide whether to store or delete credentials.
    /// </summary>
    public void ToggleRememberMe()
    {
        rememberMe = !rememberMe;
        PlayerPrefs.SetInt("RememberMeFlag",rememberMe?1:0);
        rememberme.sprite = rememberMe ? remembermeSprite[0] : remembermeSprite[1];
    }

    // Auto-restart the lecture when the server closes it due to a timeout,
    // so the teacher doesn't need to manually press stop.
    private bool _isRestartingLecture = false;
    /// <summary>
    /// Starts a new lecture for the class selected in className and stores its id in lectureID.
    /// While a restart is running, another call returns at once without waiting for it. The flag is
    /// cleared whether the request succeeds or fails.
    /// </summary>
    private IEnumerator RestartLectureOnTimeout()
    {
        if (_isRestartingLecture)
        {
            yield break;
        }

        _isRestartingLecture = true;
        Debug.LogWarning("[Lecture] ⏰ Server closed lecture (timeout). Auto-restarting...");

        int classId = loginResponse.user.school_data.classes[className.value].id;
        string className_val = loginResponse.user.school_data.classes[className.value].name;
        int userId = loginResponse.user.id;

        // The body is built by hand. For example class 7 named "Class A" and user 12 give
        // {"title":"Class A","class_id":7,"user_id":12}.
        string jsonBody = "{\"title\":\"" + className_val + "\",\"class_id\":" + classId + ",\"user_id\":" + userId + "}";
        string url = Service.baseUri + Service.start_lecture;
        using (UnityWebRequest req = new UnityWebRequest(url, "POST"))
        {
            byte[] bodyRaw = new UTF8Encoding().GetBytes(jsonBody);
            req.uploadHandler = new UploadHandlerRaw(bodyRaw);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", "Bearer " + loginResponse.token);
            req.timeout = 15;

            yield return req.SendWebRequest();

            if (req.result == UnityWebRequest.Result.Success)
            {
                // Update lectureID so future sync/stop calls target the new lecture
                try
                {
                    StartLectureResponse startResponse = JsonUtility.FromJson<StartLectureResponse>(req.downloadHandler.text);
                    if (startResponse != null && startResponse.lecture != null)
                    {
                        lectureID = startResponse.lecture.id.ToString();
                        Debug.Log($"[Lecture] ✅ Auto-restarted lecture. New ID: {lectureID}");
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogError($"[Lecture] Failed to parse restart response: {e.Message}");
                }
            }
            else
            {
                Debug.LogError($"[Lecture] ❌ Auto-restart failed: HTTP {req.responseCode} {req.error} Body: {req.downloadHandler?.text ?? "N/A"}");
            }
        }

        _isRestartingLecture = false;
    }

    /// <summary>
    /// Skips empty messages. The class id comes from the class selected in className. A 401 signs
    /// in again silently and retries once, but only if that sign-in succeeded. A 404 restarts the
    /// lecture and retries once. isRetry stops any further recursion, so a message is posted at
    /// most twice.
    /// </summary>
    public IEnumerator SendMessageToServer(string msg, bool isRetry = false)
    {
        Debug.Log("msg to send " + msg);
        if (string.IsNullOrEmpty(msg))
        {
            Debug.Log("nothing sent");
            yield break;
        }
        else
        {
            var data = new MessageData{ message = msg, class_id = instance.loginResponse.user.school_data.classes[instance.className.value].id};
            string url = Service.baseUri + Service.message;
            
                string json = JsonUtility.ToJson(data);
                
                Debug.Log($"[Broadcast] [DIAG] POST to: {url}");
                Debug.Log($"[Broadcast] [DIAG] Payload: {json}");
                Debug.Log($"[Broadcast] [DIAG] class_id={data.class_id}");

                using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
                {
                    byte[] bodyRaw = new UTF8Encoding().GetBytes(json);
                    request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                    request.downloadHandler = new DownloadHandlerBuffer();
                    request.SetRequestHeader("Content-Type", "application/json");
                    request.SetRequestHeader("Authorization", "Bearer " + loginResponse.token);

                    yield return request.SendWebRequest();

                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        Debug.Log($"[Broadcast] [DIAG] ✅ Server accepted broadcast. HTTP {request.responseCode} Response: {request.downloadHandler.text}");
                    }
                    else if (request.responseCode == 401 && !isRetry)
                    {
                        // Token expired mid-session — refresh and retry once
                        Debug.LogWarning($"[Broadcast] 401 Unauthorized — refreshing token and retrying");
                        yield return StartCoroutine(SilentReLogin());
                        if (silentReLoginSucceeded)
                        {
                            _tokenIssuedTime = Time.realtimeSinceStartup;
                            // Retry with fresh token (single retry)
                            yield return StartCoroutine(SendMessageToServer(msg, isRetry: true));
                        }
                    }
                    else if (request.responseCode == 404 && !isRetry)
                    {
                        // Server closed the lecture (HTTP 404 "No ongoing lecture found").
                        // Auto-restart the lecture and retry the broadcast.
                        Debug.LogWarning("[Broadcast] 404 'No ongoing lecture found' — server auto-closed lecture. Restarting...");
                        yield return StartCoroutine(RestartLectureOnTimeout());
                        // Retry broadcast with the new lecture
                        yield return StartCoroutine(SendMessageToServer(msg, isRetry: true));
                    }
                    else
                    {
                        Debug.LogError($"[Broadcast] [DIAG] ❌ Broadcast FAILED. HTTP {request.responseCode} Error: {request.error} Body: {request.downloadHandler.text}");
                    }
                }
            
        }
    }

    /// <summary>
    /// Posts the title, class, current user and description to the save endpoint. Only on success
    /// is AzureSpeechToText's finalDescreption cleared, so a failed save keeps the text.
    /// </summary>
    public IEnumerator SaveToServer(int classID, string titleName, string descreption)
    {
        MessageDataSave dataObject = new MessageDataSave(titleName, classID,loginResponse.user.id, descreption);
        string url = Service.baseUri + Service.save_lecture;
            string json = JsonUtility.ToJson(dataObject);
            Debug.Log("url is" + url + json);
            using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
            {
                byte[] bodyRaw = new UTF8Encoding().GetBytes(json);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", "Bearer "+ loginResponse.token);

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    Debug.Log("Response: " + request.downloadHandler.text);
                    homeScreen.GetComponent<AzureSpeechToText>().finalDescreption = string.Empty;

                }
                else
                {
                    Debug.Log("Error: " + request.error);
                }
            }
        
    }

    /// <summary>
    /// Uses the same save endpoint as SaveToServer but takes the user id from the caller, so
    /// StartLecture can close the lecture of the teacher who owns it. An empty description sends
    /// nothing. Success also resets the stop and start buttons.
    /// </summary>
    public IEnumerator CloseForceFully(int classID,string titleName, int userID,string descreption)
    {
        if (string.IsNullOrEmpty(descreption))
        {
            Debug.Log("nothing sent");
            yield break;
        }
        MessageDataSave dataObject = new MessageDataSave(titleName, classID, userID, descreption);
        string url = Service.baseUri + Service.save_lecture;
        string json = JsonUtility.ToJson(dataObject);
        Debug.Log("url is" + url + json);
        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            byte[] bodyRaw = new UTF8Encoding().GetBytes(json);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + loginResponse.token);

            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                Debug.Log("Response: " + request.downloadHandler.text);
                stopButton.SetActive(false);
                StartButton.SetActive(true);

                homeScreen.GetComponent<AzureSpeechToText>().finalDescreption = string.Empty;

            }
            else
            {
                Debug.Log("Error: " + request.error);
            }
        }

    }

    /// <summary>
    /// Immediately PUTs a non-empty description to the server so the student
    /// master view is up-to-date without waiting for the lecture to stop.
    /// Fails silently — server save on stop is the fallback.
    /// </summary>
    public IEnumerator SyncDescriptionToServer(string description, bool isRetry = false)
    {
        // Nothing is sent before a lecture id exists or when the description is empty.
        if (string.IsNullOrEmpty(lectureID) || string.IsNullOrEmpty(description)) yield break;

        string url = Service.baseUri + $"lectures/{lectureID}{Service.updateLecture}";
        UpdateJson descriptionUpdate = new UpdateJson(loginResponse.user.id, description);
        string json = descriptionUpdate.ToJson();
        var body = new UTF8Encoding().GetBytes(json);

        using (UnityWebRequest request = new UnityWebRequest(url, "PUT"))
        {
            request.uploadHandler = new UploadHandlerRaw(body);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + loginResponse.token);
            // Allows up to 30 seconds before the request counts as failed.
            request.timeout = 30; // 30s tolerance for slow server responses

            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                Debug.Log($"[Sync] ✅ Description synced to server ({description.Length} chars)");
            }
            else if (request.responseCode == 401 && !isRetry)
            {
                Debug.LogWarning($"[Sync] 401 Unauthorized — refreshing token and retrying");
                yield return StartCoroutine(SilentReLogin());
                if (silentReLoginSucceeded)
                {
                    _tokenIssuedTime = Time.realtimeSinceStartup;
                    // The retry passes isRetry so a second 401 or 404 goes to the warning branch
                    // instead of recursing again.
                    yield return StartCoroutine(SyncDescriptionToServer(description, isRetry: true));
                }
            }
            else if (request.responseCode == 404 && !isRetry)
            {
                // Lecture auto-closed by server (HTTP 404)
                Debug.LogWarning($"[Sync] 404 — lecture auto-closed by server. Restarting lecture...");
                // RestartLectureOnTimeout has already replaced lectureID by the time the retry
                // builds its URL.
                yield return StartCoroutine(RestartLectureOnTimeout());
                // Retry sync with the new lecture (lectureID is now updated)
                yield return StartCoroutine(SyncDescriptionToServer(description, isRetry: true));
            }
            else
            {
                Debug.LogWarning($"[Sync] ⚠️ Description sync failed: {request.error} | Body: {request.downloadHandler?.text ?? "N/A"} | Desc length: {description.Length}");
            }
        }
    }
}

/// <summary>
/// Shape of the error body read by StartLecture; JsonUtility fills the fields by name.
/// ongoing_lecture is read only when error is "other_teacher_ongoing".
/// </summary>
[System.Serializable]
public class MyResponseData
{
    public string error;
    public string time_remaining;
    public ongoing_lecture ongoing_lecture;
}

/// <summary>
/// The lowercase class name matches the JSON key it is read from. StartLecture uses only
/// start_date, class_id and user_id.
/// </summary>
[System.Serializable]
public class ongoing_lecture
{
    public int id;
    public string title;
    public string start_date;
    public string end_date;
    public int duration;
    public int user_id;
    public int school_id;
    public int class_id;
    public string organization_name;
    public string created_at;
}
