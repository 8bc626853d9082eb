/*
 * Opens a URL in one WebViewObject with 50-unit margins and reuses it for later calls. On Android,
 * releasing the Escape key destroys the view and sets a flag on Interop.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class WebViewOpener : MonoBehaviour {
    public void Open(string url) {
        // Reuses the existing view instead of creating a second one.
        if (_webViewObject != null) {
            _webViewObject.LoadURL(url);
            return;
        }

        _webViewObject = new GameObject("WebViewObject").AddComponent<WebViewObject>();
        _webViewObject.Init(
            cb: (msg) => {
                Debug.Log(string.Format("CallFromJS[{0}]", msg));
                // Each message the page sends to the callback is logged and opened through
                // Application.OpenURL.
                Application.OpenURL(msg);
            },

            enableWKWebView: false,
            ld: (msg) => {
                Debug.Log(string.Format("CallOnLoaded[{0}]", msg));
                // After each page load, prefixes every link's href with 'unity:'.
                _webViewObject.EvaluateJS(@"
                        (function() {
                            var elements = document.getElementsByTagName('a');
                            for (var i = 0; i < elements.length; i++) {
                                elements[i].href = 'unity:' + elements[i].href;
                            }
                        })();
                        ");
            }
        );

        _webViewObject.LoadURL(url);
        _webViewObject.SetVisibility(true);
        _webViewObject.SetMargins(50, 50, 50, 50);
    }

    private WebViewObject _webViewObject;

    /// <summary>
    /// The back-key handling below runs only on Android.
    /// </summary>
    private void Update() {
        if (Application.platform != RuntimePlatform.Android) {
            return;
        }

        if (Input.GetKeyUp(KeyCode.Escape) && _webViewObject != null) {
            // Sets the Interop flag before the view is destroyed. Clearing the field makes the
            // next Open create a fresh view.
            Interop.Instance.IsIgnoreCurrentBackKey = true;

            Destroy(_webViewObject.gameObject);
            _webViewObject = null;
        }
    }
}
