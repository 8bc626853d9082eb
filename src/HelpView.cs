using UnityEngine;

public class HelpView : MonoBehaviour
{
    // component references

    public GameObject viewMain;
    public GameObject viewSelf;

    // component interface

    public void Show()
    {
        // Swaps this view with the main view; the main view is optional and may be null.
        viewSelf.SetActive(true);

        if (viewMain)
            viewMain.SetActive(false);
    }

    // unity event functions

    void OnEnable()
    {
        Refresh();
    }

    // component interface

    public void OnEvent_CloseClick()
    {
        viewSelf.SetActive(false);

        if (viewMain)
            viewMain.SetActive(true);
    }

    // exposed by interface - 화면을 갱신한다.

    public void Refresh()
    {
    }
}
