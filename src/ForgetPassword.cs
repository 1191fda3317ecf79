using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ForgetPassword : MonoBehaviour
{
    [Header("UI References")]
    public InputField emailField; 
    public Button forgetPasswordButton;
    public Button loginButton;

    EventSystem eventSystem;
    Selectable[] order;

    // Skip input events during the first ~5 frames to avoid theme/canvas re-enable triggering them
    bool ignoreInput = true;

    void Start()
    {
        eventSystem = EventSystem.current;

        order = new Selectable[]
        {
            emailField, forgetPasswordButton , loginButton 
        };

        SetCustomNavigationOrder(order);

        // Delay one frame so the theme system finishes re-enabling all canvases first
        StartCoroutine(ActivateInputDelayed(emailField));
    }

    IEnumerator ActivateInputDelayed(InputField input)
    {
       
        // Focus is deferred one frame so it is set after canvases are enabled again.
        yield return null;
        input.Select();
        input.ActivateInputField();
    }

    void Update()
    {
        if (ignoreInput)
        {
            // Stop ignoring after 5 frames
            if (Time.frameCount > 5)
                ignoreInput = false;
            return;
        }

        HandleTab();
        HandleEnter();
        HandleEscape();
    }

    void HandleTab()
    {
        if (!Input.GetKeyDown(KeyCode.Tab))
            return;

        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        Selectable current = eventSystem.currentSelectedGameObject?.GetComponent<Selectable>();
        int index = System.Array.IndexOf(order, current);
        // A selection outside the list counts as index 0, so Tab goes to the second control.
        if (index < 0) index = 0;

        int next = shift
            ? (index - 1 + order.Length) % order.Length
            : (index + 1) % order.Length;

        Focus(order[next]);
    }

    void HandleEnter()
    {
        if (!(Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
            return;

        // 1. Who is selected?
        Selectable current = eventSystem.currentSelectedGameObject?.GetComponent<Selectable>();

        // 2. Nothing focused? do nothing
        if (current == null) return;

        // 3. Is the current selected control one of our inputs?
        int index = System.Array.IndexOf(order, current);
        if (index < 0)
            return; // not part of our navigation order: keep existing behaviour

        // 4. Handle buttons
        if (current is Button btn)
        {
            // Enter activates only the login button; the reset button gets Tab behavior instead.
            if (btn == loginButton && btn.interactable)
            {
                btn.onClick.Invoke();
                return;
            }
            // Any other button -> route to TAB behaviour: step 5 moves to the next control
        }

        // 5. For any other selectable inside our list, just move to the next one
        int next = (index + 1) % order.Length;
        Focus(order[next]);
    }

    void HandleEscape()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            eventSystem.SetSelectedGameObject(null);
        }
    }

    void Focus(Selectable s)
    {
        s.Select();
        if (s is InputField input)
            input.ActivateInputField();
    }

    void SetCustomNavigationOrder(Selectable[] navigationOrder)
    {
        for (int i = 0; i < navigationOrder.Length; i++)
        {
            Navigation nav = new Navigation();
            nav.mode = Navigation.Mode.Explicit;
            // The wraparound links let arrow keys cycle like Tab, last to first.
            nav.selectOnDown = navigationOrder[(i + 1) % navigationOrder.Length];
            nav.selectOnUp = navigationOrder[(i - 1 + navigationOrder.Length) % navigationOrder.Length];
            navigationOrder[i].navigation = nav;
        }
    }
}
