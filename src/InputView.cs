/*
 * Modal text prompt: Show opens it with a title and starting text, and either button hides it and
 * reports the choice and the current text to the callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class InputView : MonoBehaviour
{
    // component references (initialized by inspector)

    public GameObject root;
    public Text labelTitle;
    public InputField input;

    // runtime data

    Action<bool, string> _callback;

    // interface

    public void Show(string title, string initValue, Action<bool, string> callback = null)
    {
        // A later Show replaces any earlier callback; a null callback means the buttons only hide
        // the prompt.
        _callback = callback;

        root.SetActive(true);
        labelTitle.text = title;
        input.text = initValue;
    }

    // component interface

    public void OnEvent_YesClick()
    {
        root.SetActive(false);

        if (_callback != null)
            _callback(true, input.text);
    }

    public void OnEvent_NoClick()
    {
        root.SetActive(false);

        if (_callback != null)
            _callback(false, input.text);
    }
}
