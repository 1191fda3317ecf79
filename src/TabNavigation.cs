using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;



public class TabNavigation : MonoBehaviour
{
    [Header("UI References")]
    public InputField emailField;
    public InputField passwordField;
    public Button showPasswordButton;
    public Button rememberMeButton;
    public Button loginButton;
    
    public Button forgetPasswordButton;

    private EventSystem eventSystem;
    private Selectable[] order;

    void Start()
    {
        eventSystem = EventSystem.current;
        

        // Define the order of elements to navigate
        order = new Selectable[]
        {
            emailField,
            passwordField,
            showPasswordButton,
            rememberMeButton,
            loginButton,
            
            forgetPasswordButton
            
        };

        SetCustomNavigationOrder(order);

        // Start a coroutine to activate input after a short delay
        StartCoroutine(ActivateInputDelayed(emailField));
    }

    // Coroutine to activate input after a delay (to avoid conflicts with input state)
    IEnumerator ActivateInputDelayed(InputField input)
    {
        // Waiting one frame lets other Start methods fill in saved text before the empty check.
        yield return null;

        // Only select/activate if the field is empty
        if (input != null && string.IsNullOrEmpty(input.text))
        {
            input.Select();
            input.ActivateInputField();
        }
    }

    void Update()
    {
        if (eventSystem == null) return;

        // Handle Tab navigation
        HandleTab();

        // Handle Enter (Return) key presses based on current selection
        HandleEnter();

        // Optional: Handle Escape to deselect or close panels
        HandleEscape();
    }

    void HandleTab()
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            Selectable current = eventSystem.currentSelectedGameObject?.GetComponent<Selectable>();

            // With nothing selected, Tab focuses the first control, even with Shift held.
            if (current == null)
            {
                // No selection yet: start from the first control
                Focus(order[0]);
                return;
            }

            int index = System.Array.IndexOf(order, current);
            if (index < 0) index = 0;

            // Loop forward or backward through the order array, past missing or disabled controls
            int next = index;
            do
            {
                next = shift
                    ? (next - 1 + order.Length) % order.Length
                    : (next + 1) % order.Length;
            } while (next != index && (order[next] == null || !order[next].interactable));

            Focus(order[next]);
        }
    }

    void HandleEnter()
    {
        // Only respond to Enter / Return or KeypadEnter
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            Selectable current = eventSystem.currentSelectedGameObject?.GetComponent<Selectable>();
            if (current == null) return;

            int index = System.Array.IndexOf(order, current);
            if (index < 0) return;

            // If current is a Button, simulate click
            if (current is Button btn && btn.interactable)
            {
                btn.onClick.Invoke();
                return;
            }

            // If current is an InputField, treat Enter similar to Tab behaviour
            if (current is InputField input)
            {
                // Only attempt login if both credential inputs are valid
                if (AreCredentialsValid())
                {
                    // If loginButton is interactable, invoke it
                    if (loginButton.interactable)
                    {
                        loginButton.onClick.Invoke();
                        return;
                    }
                }

                // Otherwise move to the next element like Tab
                int next = (index + 1) % order.Length;
                Focus(order[next]);
            }
        }
    }

    void HandleEscape()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Deselect all to close focus
            eventSystem.SetSelectedGameObject(null);
        }
    }

    void Focus(Selectable s)
    {
        // Null or disabled targets are skipped, so focus stays where it is rather than moving past
        // them.
        if (s == null || !s.interactable)
            return;

        s.Select();

        if (s is InputField input)
            input.ActivateInputField();
    }

    // Sets an explicit navigation order following the order array
    void SetCustomNavigationOrder(Selectable[] navigationOrder)
    {
        for (int i = 0; i < navigationOrder.Length; i++)
        {
            // Null slots are skipped here, but their neighbours can still link to null.
            if (navigationOrder[i] == null) continue;

            Navigation nav = new Navigation();
            nav.mode = Navigation.Mode.Explicit;

            // When you press Tab (or arrow-down), go to the next element in the array
            nav.selectOnDown = navigationOrder[(i + 1) % navigationOrder.Length];
            // When you press Shift+Tab (or arrow-up), go to the previous element in the array
            nav.selectOnUp = navigationOrder[(i - 1 + navigationOrder.Length) % navigationOrder.Length];

            navigationOrder[i].navigation = nav;
        }
    }

    // Helper to check minimal validity of email and password fields
    bool AreCredentialsValid()
    {
        // Only non-empty is checked; email format is not validated here.
        return !string.IsNullOrEmpty(emailField.text) &&
               !string.IsNullOrEmpty(passwordField.text);
    }
}
