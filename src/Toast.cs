/*
 * Slides a message label from upperY to lowerY, holds it, slides it back, then deactivates the
 * object. Show resets the position and starts the DoToast coroutine; Hide cancels it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class Toast : MonoBehaviour {
    public Transform    animateTarget;
    public Text         labelMsg;

    public float upperY;
    public float lowerY;

    public float slieInTime;
    public float keepTime;
    public float keepTimeIncByMsgLength;
    public float slideOutTime;

    private float _stepTime, _keepTime;

    public void Show(string msg) {
        // Cancels a toast already running so the new message restarts from the top.
        StopAllCoroutines();

        gameObject.SetActive(true);

        labelMsg.text = msg;
        // Hold time grows with message length, e.g. keepTime 2, increment 0.05, 20 characters
        // gives 3 seconds.
        _keepTime = keepTime + msg.Length * keepTimeIncByMsgLength;

        var pos = animateTarget.localPosition;
        pos.y = upperY;
        animateTarget.localPosition = pos;

        StartCoroutine(DoToast());
    }

    public void Hide() {
        StopAllCoroutines();
        gameObject.SetActive(false);
    }

    private IEnumerator DoToast() {
        // Waits one frame before reading Time.time for the first phase.
        yield return null;

        _stepTime = Time.time;
        while (Time.time - _stepTime < slieInTime) {
            float lerp = (Time.time - _stepTime) / slieInTime;
            // The square root makes the slide start fast and slow down near lowerY.
            lerp = Mathf.Sqrt(lerp);

            var pos = animateTarget.localPosition;
            pos.y = upperY + (lowerY - upperY) * lerp;
            animateTarget.localPosition = pos;

            yield return null;
        }

        // Advancing by the nominal duration instead of reading Time.time keeps the phases on a
        // fixed schedule even when a frame overshoots.
        _stepTime += slieInTime;
        while (Time.time - _stepTime < _keepTime) {
            var pos = animateTarget.localPosition;
            pos.y = lowerY;
            animateTarget.localPosition = pos;

            yield return null;
        }

        _stepTime += _keepTime;
        while (Time.time - _stepTime < slideOutTime) {
            float lerp = (Time.time - _stepTime) / slideOutTime;
            // Squaring makes the slide out start slowly and speed up.
            lerp *= lerp;

            var pos = animateTarget.localPosition;
            pos.y = lowerY + (upperY - lowerY) * lerp;
            animateTarget.localPosition = pos;

            yield return null;
        }

        gameObject.SetActive(false);
    }

    private void Update() {
    }
}
