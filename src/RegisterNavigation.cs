using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class RegisterNavigation : MonoBehaviour
{
    [Header("UI References")]
    

    public InputField usernameField;
    public InputField emailField;
    public Dropdown selectSchool;
    public Button selectClass;
    public InputField passwordField;
    public Button showPasswordButton;
    public InputField confirmpasswordField;
    public Button rememberMeToggle;
    public Button registerdButton;
    public Button loginButton;

    EventSystem eventSystem;
    Selectable[] order;

    void Start()
    {
        eventSystem = EventSystem.current;

        order = new Selectable[]
        {
            usernameField,
            emailField,
            selectSchool,
            selectClass,
            passwordField,
            showPasswordButton,
            confirmpasswordField,
            rememberMeToggle,
            registerdButton,
            loginButton
        };

        SetCustomNavigationOrder(order);

        // Focus is set directly in Start, without waiting a frame as the other screens do.
        usernameField.Select();
        usernameField.ActivateInputField();
    }

    void Update()
    {
        // A. TAB navigation
        HandleTab();

        // B. ENTER navigation (mirror of TAB with skip rules)
        HandleEnter();

        // C. Optional ESC
        HandleEscape();
    }

    // -------- TAB (forward/backward) --------
    void HandleTab()
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            Selectable current = eventSystem.currentSelectedGameObject?.GetComponent<Selectable>();
            int index = System.Array.IndexOf(order, current);
            // Unknown or missing selection counts as index 0, so Tab moves to emailField.
            if (index < 0) index = 0;

            int next = shift
                ? (index - 1 + order.Length) % order.Length
                : (index + 1) % order.Length;

            Focus(order[next]);
        }
    }
    // -------- ENTER (mirror of TAB) --------
void HandleEnter()
{
    // 1. Only react to Enter keys
    if (!(Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
        return;

    // 2. Who is selected right now?
    GameObject selectedGO = eventSystem.currentSelectedGameObject;
    if (selectedGO == null)
        return;                      // nothing focused – nothing to do

    Selectable current = selectedGO.GetComponent<Selectable>();
    if (current == null)
        return;                      // focused object has no Selectable – ignore

    // 3. Is the current selected control one of our inputs?
    int index = System.Array.IndexOf(order, current);
    if (index < 0)
        return;                      // not part of our navigation order – ignore

    // 4. Handle buttons
    if (current is Button btn)
    {
        // Only loginButton responds to Enter; register and the other buttons move focus on, as Tab does.
        if (btn == loginButton && btn.interactable)
        {
            btn.onClick.Invoke();
            return;
        }

        // Any other button -> route to TAB behaviour: step 6 moves to the next control
    }

    // 5. Handle Toggle -> toggle state then move focus
    if (current is Toggle toggle)
    {
        toggle.isOn = !toggle.isOn;
    }

    // 6. For any other selectable inside our list, just move to the next one
    int next = (index + 1) % order.Length;
    Focus(order[next]);
}

// -------- ESC (optional) --------
void HandleEscape()
{
    if (Input.GetKeyDown(KeyCode.Escape))
    {
        eventSystem.SetSelectedGameObject(null);
        return;
    }
}

    // -------- Focus helper --------
    void Focus(Selectable s)
    {
        // Select works on any Selectable; only InputFields also need activation to take typing.
        s.Select();
        if (s is InputField input)
            input.ActivateInputField();
    }

    // -------- Build explicit order (also visible in Inspector) --------
    void SetCustomNavigationOrder(Selectable[] navigationOrder)
    {
        for (int i = 0; i < navigationOrder.Length; i++)
        {
            Navigation nav = new Navigation();
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnDown = navigationOrder[(i + 1) % navigationOrder.Length];
            nav.selectOnUp = navigationOrder[(i - 1 + navigationOrder.Length) % navigationOrder.Length];
            navigationOrder[i].navigation = nav;
        }
    }

   
}
