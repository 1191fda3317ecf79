// The host's part: what Unity's two scenes hold, built in code with the project's own classes.
// Each public field a script reads is set, buttons get the listeners a scene would give them,
// prefabs are templates under an inactive object, and missing art is a blank Sprite.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Scenes
{
    public const string Version = "3.0.2";

    public static void Register()
    {
        Application.version = Version;
        SceneManager.Register(0, "login", BuildLogin);
        SceneManager.Register(1, "main", BuildMain);
        GameObject popup = new GameObject("SessionExpiredPopup");
        Label("SessionExpiredText", popup.transform, "Din session er udløbet. Log venligst ind igen.");
        Resources.Register("SessionExpiredPopup", popup);
    }

    // ---- small builders ----

    static GameObject Obj(string name, Transform parent, bool active = true)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.SetActive(active);
        return go;
    }

    static Text Label(string name, Transform parent, string text = "")
    {
        Text t = Obj(name, parent).AddComponent<Text>();
        t.text = text;
        return t;
    }

    static TMP_Text TmpLabel(string name, Transform parent, string text = "")
    {
        TMP_Text t = Obj(name, parent).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    static InputField Field(string name, Transform parent, bool password = false)
    {
        InputField f = Obj(name, parent).AddComponent<InputField>();
        if (password) f.contentType = InputField.ContentType.Password;
        return f;
    }

    static TMP_InputField TmpField(string name, Transform parent)
    {
        GameObject go = Obj(name, parent);
        TMP_InputField f = go.AddComponent<TMP_InputField>();
        f.textComponent = TmpLabel("Text", go.transform);
        return f;
    }

    static Button Btn(string name, Transform parent, params UnityEngine.Events.UnityAction[] onClick)
    {
        GameObject go = Obj(name, parent);
        go.AddComponent<Image>();
        Button b = go.AddComponent<Button>();
        foreach (var a in onClick) b.onClick.AddListener(a);
        return b;
    }

    static Dropdown Drop(string name, Transform parent)
    {
        GameObject go = Obj(name, parent);
        Dropdown d = go.AddComponent<Dropdown>();
        d.captionText = Label("Label", go.transform);
        return d;
    }

    static TMP_Dropdown TmpDrop(string name, Transform parent)
    {
        GameObject go = Obj(name, parent);
        TMP_Dropdown d = go.AddComponent<TMP_Dropdown>();
        d.captionText = TmpLabel("Label", go.transform);
        return d;
    }

    static Image Img(string name, Transform parent) => Obj(name, parent).AddComponent<Image>();
    static Sprite Art(string name) => new Sprite { name = name };
    static void Show(GameObject go) => go.SetActive(true);
    static void Hide(GameObject go) => go.SetActive(false);

    static Transform Root(out Transform prefabs)
    {
        Obj("EventSystem", null).AddComponent<EventSystem>();
        prefabs = Obj("Prefabs", null, false).transform;
        GameObject canvas = Obj("Canvas", null);
        canvas.AddComponent<Canvas>();
        return canvas.transform;
    }

    // ---- scene 0: login, registration, forgotten password, version check, the teacher's home ----

    static void BuildLogin()
    {
        Transform canvas = Root(out Transform prefabs);

        GameObject services = Obj("Connection", null);
        services.AddComponent<Connection>();
        Obj("GetLectures", null).AddComponent<GetLectures>();
        Obj("UnityMainThreadDispatcher", null).AddComponent<UnityMainThreadDispatcher>();
        GameObject settings = Obj("AppSettings", null);
        settings.AddComponent<WindowResizer>();
        settings.AddComponent<FrameRateManager>();

        APIHandler api = Obj("APIHandler", canvas).AddComponent<APIHandler>();
        api.remembermeSprite = new[] { Art("CheckOn"), Art("CheckOff") };
        api.passwordShowImage = new[] { Art("EyeOpen"), Art("EyeClosed") };

        // Prefabs
        GameObject error = Obj("ErrorMessage", prefabs);
        error.AddComponent<Text>();
        api.errorObj = error;
        GameObject classButton = Obj("ClassButton", prefabs);
        classButton.AddComponent<Image>();
        classButton.AddComponent<Button>();
        Label("Name", classButton.transform);
        Img("TickImage", classButton.transform);
        api.classesPrefab = classButton;

        // Login
        GameObject login = Obj("LoginScreen", canvas);
        api.loginScreen = login;
        api.loginEmailField = Field("LoginEmail", login.transform);
        api.passwordField = Field("LoginPassword", login.transform, password: true);
        Image eye = null;
        Button showPassword = Btn("ShowPasswordButton", login.transform, () => api.ShowLoginPassword(eye));
        eye = showPassword.GetComponent<Image>();
        Button rememberMe = Btn("RememberMeButton", login.transform, api.ToggleRememberMe);
        api.rememberme = rememberMe.GetComponent<Image>();
        api.loginButton = Btn("LoginButton", login.transform, api.Login);
        Label("PrivacyLink", login.transform, "Privatlivspolitik").gameObject.AddComponent<ClickableText>();

        // Register (student and teacher panels)
        GameObject register = Obj("RegisterScreen", canvas, false);
        api.registerScreen = register;
        GameObject student = Obj("StudentRegister", register.transform);
        GameObject teacher = Obj("TeacherRegister", register.transform);
        Btn("RegisterStudentButton", login.transform, () => OpenRegister(api, login, register, student, teacher, "student"));
        Btn("RegisterTeacherButton", login.transform, () => OpenRegister(api, login, register, teacher, student, "teacher"));

        api.userNameField = Field("RegName", student.transform);
        api.emailField = Field("RegEmail", student.transform);
        api.enrollmentField = Field("RegEnrollment", student.transform);
        api.schoolName = TmpDrop("RegSchoolName", student.transform);
        api.schoolCode = TmpDrop("RegSchoolCode", student.transform);
        api.passwordRegistField = Field("RegPassword", student.transform, password: true);
        api.confirmpasswordField = Field("RegConfirm", student.transform, password: true);
        Image regEye = null;
        regEye = Btn("RegShowPassword", student.transform, () => api.ShowRegisterPassword(regEye)).GetComponent<Image>();
        api.remembermeReg = Btn("RegRememberMe", student.transform, api.ClickRegisterRe).GetComponent<Image>();
        Btn("RegisterButton", student.transform, api.CallRegister);
        Btn("RegBackToLogin", student.transform, () => { Hide(register); Show(login); });

        api.teacherUserNameField = Field("TeacherName", teacher.transform);
        api.teacherEmailField = Field("TeacherEmail", teacher.transform);
        api.teacherschoolName = Drop("TeacherSchoolName", teacher.transform);
        api.teacherschoolCode = TmpDrop("TeacherSchoolCode", teacher.transform);
        GameObject teacherClasses = Obj("TeacherClasses", teacher.transform, false);
        Button selectClass = Btn("TeacherSelectClass", teacher.transform, () => teacherClasses.SetActive(!teacherClasses.activeSelf));
        api.teacherpasswordRegistField = Field("TeacherPassword", teacher.transform, password: true);
        Image teacherEye = null;
        Button teacherShow = Btn("TeacherShowPassword", teacher.transform, () => api.ShowRegisterPassword(teacherEye));
        teacherEye = teacherShow.GetComponent<Image>();
        api.teacherconfirmpasswordField = Field("TeacherConfirm", teacher.transform, password: true);
        Button teacherRemember = Btn("TeacherRememberMe", teacher.transform, api.ClickRegisterRe);
        api.teacherremembermeReg = teacherRemember.GetComponent<Image>();
        Button teacherRegister = Btn("TeacherRegisterButton", teacher.transform, api.CallRegisterTeacher);
        Button teacherBack = Btn("TeacherBackToLogin", teacher.transform, () => { Hide(register); Show(login); });
        TeacherRegistrationUI registration = teacher.AddComponent<TeacherRegistrationUI>();
        registration.classButtonPrefab = classButton;
        registration.classParent = teacherClasses.transform;
        RegisterNavigation regNav = teacher.AddComponent<RegisterNavigation>();
        regNav.usernameField = api.teacherUserNameField;
        regNav.emailField = api.teacherEmailField;
        regNav.selectSchool = api.teacherschoolName;
        regNav.selectClass = selectClass;
        regNav.passwordField = api.teacherpasswordRegistField;
        regNav.showPasswordButton = teacherShow;
        regNav.confirmpasswordField = api.teacherconfirmpasswordField;
        regNav.rememberMeToggle = teacherRemember;
        regNav.registerdButton = teacherRegister;
        regNav.loginButton = teacherBack;
        register.AddComponent<ResetInputs>().inputFields = new[]
        {
            api.userNameField, api.emailField, api.enrollmentField, api.passwordRegistField, api.confirmpasswordField,
            api.teacherUserNameField, api.teacherEmailField, api.teacherpasswordRegistField, api.teacherconfirmpasswordField,
        };

        // Forgotten password
        GameObject forgot = Obj("ForgotScreen", canvas, false);
        api.forgotScreen = forgot;
        api.foregtEmailField = Field("ForgotEmail", forgot.transform);
        api.forgettPasswordButton = Btn("SendResetButton", forgot.transform, api.CallForgetPassword);
        api.errorMessage = Label("SendingMessage", forgot.transform, "Sender...").gameObject;
        Hide(api.errorMessage);
        Button forgotBack = Btn("ForgotBackToLogin", forgot.transform, () => { Hide(forgot); Show(login); });
        ForgetPassword forgetNav = forgot.AddComponent<ForgetPassword>();
        forgetNav.emailField = api.foregtEmailField;
        forgetNav.forgetPasswordButton = api.forgettPasswordButton;
        forgetNav.loginButton = forgotBack;
        forgot.AddComponent<ResetInputs>().inputFields = new[] { api.foregtEmailField };
        Button forgotOpen = Btn("ForgotPasswordButton", login.transform, () => { Hide(login); Show(forgot); });

        TabNavigation tabs = login.AddComponent<TabNavigation>();
        tabs.emailField = api.loginEmailField;
        tabs.passwordField = api.passwordField;
        tabs.showPasswordButton = showPassword;
        tabs.rememberMeButton = rememberMe;
        tabs.loginButton = api.loginButton;
        tabs.forgetPasswordButton = forgotOpen;

        // Already logged in elsewhere, version check
        GameObject force = Obj("ForceLoginScreen", canvas, false);
        api.forceFullyScreen = force;
        Label("ForceLoginText", force.transform, "Du er allerede logget ind et andet sted.");
        Btn("ForceLoginButton", force.transform, api.OnCLickForceFully);
        Btn("ForceCancelButton", force.transform, () => Hide(force));

        GameObject update = Obj("UpdateScreen", canvas, false);
        Label("UpdateText", update.transform, "En ny version er klar.");
        UpdateVersion version = Obj("UpdateVersion", canvas).AddComponent<UpdateVersion>();
        version.updateVersionScreen = update;
        Btn("UpdateButton", update.transform, version.onClickUpdate);

        BuildHome(canvas, prefabs, api);
        Obj("Messages", canvas);
        api.parent = canvas.Find("Messages");
    }

    static void OpenRegister(APIHandler api, GameObject login, GameObject register, GameObject panel, GameObject other, string role)
    {
        Hide(login);
        Hide(other);
        Show(panel);
        Show(register);
        api.GetRole(role);
        api.StartCoroutine("GetSchool");
    }

    static void BuildHome(Transform canvas, Transform prefabs, APIHandler api)
    {
        GameObject home = Obj("HomeScreen", canvas, false);
        api.homeScreen = home;
        AzureSpeechToText speech = home.AddComponent<AzureSpeechToText>();
        api.teacherName = (TextMeshProUGUI)TmpLabel("TeacherNameLabel", home.transform);
        api.userName = new[] { Label("UserName", home.transform) };
        api.userRole = new[] { Label("UserRole", home.transform) };
        api.dateTimeText = Label("DateTime", home.transform);

        GameObject panel = Obj("LecturePanel", home.transform);
        speech.teacherDashboard = panel;
        speech.title = Field("LectureTitle", panel.transform);
        api.className = Drop("ClassDropdown", panel.transform);
        GameObject start = Btn("StartButton", panel.transform, speech.GoTeacherDashBoard).gameObject;
        speech.startButton = api.StartButton = start;
        MicrophonePicker picker = panel.AddComponent<MicrophonePicker>();
        picker.microphoneDropdown = Drop("MicrophoneDropdown", panel.transform);
        picker.microphoneDropdown.onValueChanged.AddListener(api.OnMicrophoneSelected);

        GameObject transcript = Obj("TranscriptScreen", home.transform);
        api.transscriptScreen = transcript;
        speech.transcriptionPreview = TmpLabel("TranscriptionPreview", transcript.transform);
        GameObject stop = null;
        stop = Btn("StopButton", transcript.transform, speech.StopRecognition, () => { Hide(stop); Show(start); Show(panel); Show(speech.backButton); }).gameObject;
        speech.stopButton = api.stopButton = stop;
        speech.resumeButton = Btn("ResumeButton", transcript.transform, speech.ResumeRecording).gameObject;
        GameObject logout = Obj("LogoutScreen", canvas, false);
        api.logoutScreen = logout;
        speech.backButton = Btn("BackButton", transcript.transform, () => Show(logout)).gameObject;
        Btn("LogoutConfirmButton", logout.transform, api.LogoutClick, () => Hide(home));
        Btn("LogoutCancelButton", logout.transform, () => Hide(logout));

        GameObject deepgram = Obj("Deepgram", home.transform);
        deepgram.AddComponent<AudioSource>();
        DeepgramTranscription dg = deepgram.AddComponent<DeepgramTranscription>();
        Btn("DeepgramStartButton", deepgram.transform, dg.StartRecording);
        Btn("DeepgramStopButton", deepgram.transform, dg.StopRecording);

        // The teacher's classes
        GameObject subjects = Obj("ClassListPanel", canvas, false);
        api.SubjectPannel = subjects;
        api.parents = Obj("ClassList", subjects.transform).transform;
        Btn("SaveClassesButton", subjects.transform, api.CallingUpdate);
        Btn("CloseClassesButton", subjects.transform, api.ClosePanel);
        // The list is filled only when the panel opens: DisplayClasses finds the labels of active buttons only.
        Btn("ClassListButton", panel.transform, () => { api.onClickToggle(); if (subjects.activeSelf) api.GetAllClasses(null); });

        // The lecture dashboard and the description screen
        GameObject dashboard = Obj("DashboardScreen", canvas, false);
        api.dashboardScreen = dashboard;
        Btn("DashboardButton", panel.transform, () => Show(dashboard));
        Btn("DashboardBack", dashboard.transform, () => Hide(dashboard));
        GameObject card = Obj("LectureCard", prefabs);
        card.AddComponent<Image>();
        card.AddComponent<Button>();
        card.AddComponent<LectureItem>();
        TmpLabel("Label", card.transform);
        GameObject description = Obj("DescriptionScreen", canvas, false);
        TMP_InputField field = TmpField("DescriptionField", description.transform);
        field.interactable = false;
        field.gameObject.AddComponent<ColorTagLiveEditor>().colorCodes = new[] { "#1B8A2F", "#2255CC", "#9B2D8B" };
        api.it = field;
        Btn("EditButton", description.transform, () => field.interactable = true);
        Btn("SaveButton", description.transform, api.UpdateLecture);
        Btn("DescriptionClose", description.transform, () => Hide(description));
        TeacherDashboard board = dashboard.AddComponent<TeacherDashboard>();
        board.parent = Obj("LectureList", dashboard.transform).transform;
        board.lectureItemPrefab = card;
        board.prmotScreen = description;
        board.descriptionInputField = field;
        board.descreptionText = field.textComponent;
        board.colors = new[] { new Color(0.1f, 0.54f, 0.18f), new Color(0.13f, 0.33f, 0.8f), new Color(0.6f, 0.18f, 0.55f) };
    }

    // ---- scene main: the student's week, the lecture text and the notes document ----

    static void BuildMain()
    {
        Obj("GoogleDocs", null).AddComponent<GoogleDocsOAuth>();
        Transform canvas = Root(out Transform prefabs);

        GameObject screen = Obj("StudentDashboard", canvas);
        StudentDashboard dashboard = screen.AddComponent<StudentDashboard>();
        dashboard.mondayParent = Obj("Monday", screen.transform).transform;
        dashboard.tuesdayParent = Obj("Tuesday", screen.transform).transform;
        dashboard.wednesdayParent = Obj("Wednesday", screen.transform).transform;
        dashboard.thursdayParent = Obj("Thursday", screen.transform).transform;
        dashboard.fridayParent = Obj("Friday", screen.transform).transform;
        dashboard.statusSprites = new[] { Art("Live"), Art("Done") };
        Btn("StudentLogoutButton", screen.transform, dashboard.LogOutClick);

        GameObject card = Obj("StudentLectureCard", prefabs);
        card.AddComponent<Image>();
        card.AddComponent<Button>();
        card.AddComponent<PerviousLecture>();
        TmpLabel("Time", card.transform);
        TmpLabel("Class", card.transform);
        TmpLabel("Title", card.transform);
        Img("Status", card.transform).enabled = false;
        dashboard.lectureItemPrefab = card;

        GameObject lecture = Obj("LectureScreen", canvas, false);
        dashboard.prmotScreen = lecture;
        GenerateText generator = lecture.AddComponent<GenerateText>();
        generator.tempParent = Obj("TempParent", lecture.transform);
        generator.parent = Obj("LectureText", lecture.transform);
        generator.colors = new[] { Color.white, new Color(1f, 0.9f, 0.6f), new Color(0.7f, 0.9f, 1f) };
        Btn("FontUpButton", lecture.transform, generator.IncreaseFontSize);
        Btn("FontDownButton", lecture.transform, generator.DecreaseFontSize);
        Btn("LectureBack", lecture.transform, () => Hide(lecture));

        GameObject item = Obj("TextItem", prefabs);
        TMP_InputField itemField = item.AddComponent<TMP_InputField>();
        itemField.textComponent = TmpLabel("Text", item.transform);
        item.AddComponent<LayoutElement>();
        InputFieldSelectionTest selection = item.AddComponent<InputFieldSelectionTest>();
        selection.inputField = itemField;
        selection.inputFieldText = itemField.textComponent;
        item.AddComponent<Button>().onClick.AddListener(selection.CallGetSelectedText);
        generator.textItem = item;

        GameObject eleven = Obj("ElevenLabs", canvas);
        TestElevenLabsUI ui = eleven.AddComponent<TestElevenLabsUI>();
        ui.lectureScreen = (RectTransform)generator.parent.transform;
        ui.speekPannel = Obj("SpeakPanel", eleven.transform, false);
        ui.suggestionPopup = Obj("SuggestionPopup", eleven.transform, false);
        Label("SuggestionText", ui.suggestionPopup.transform, "Sendt til dine noter");
        Btn("HidePopupButton", ui.suggestionPopup.transform, () => Object.FindObjectOfType<InputFieldSelectionTest>()?.HideSuggestionPopup());
        ui.tryAgainButton = Btn("TryAgainButton", eleven.transform);
        Hide(ui.tryAgainButton.gameObject);

        GameObject docs = Obj("DocumentChooser", canvas);
        CheckAvailableDoc chooser = docs.AddComponent<CheckAvailableDoc>();
        chooser.docPannel = Obj("DocumentPanel", docs.transform, false);
        chooser.wordButton = Btn("WordButton", chooser.docPannel.transform);
        chooser.oneNoteButton = Btn("OneNoteButton", chooser.docPannel.transform);
        chooser.googleDocsButton = Btn("GoogleDocsButton", chooser.docPannel.transform);
        chooser.pdfButton = Btn("PdfButton", chooser.docPannel.transform);
        chooser.powerPointButton = Btn("PowerPointButton", chooser.docPannel.transform);
        chooser.errorPanel = Obj("DocErrorPanel", docs.transform);
        chooser.errorMessageText = Label("DocErrorText", chooser.errorPanel.transform);
        Btn("ChooseDocumentButton", docs.transform, () => Show(chooser.docPannel));

        Obj("ForegroundTracker", null).AddComponent<ForegroundTracker>();
    }
}
