// Stand-in for the web-view plug-in's WebViewObject: no view is drawn; each call is logged, and a
// loaded URL is handed to the page-loaded callback as a real page load would.
using System;
using UnityEngine;

public class WebViewObject : MonoBehaviour
{
    Action<string> _onMessage;
    Action<string> _onLoaded;

    public void Init(Action<string> cb = null, bool enableWKWebView = false, Action<string> ld = null)
    {
        _onMessage = cb;
        _onLoaded = ld;
        Debug.Log("[WebView] Init");
    }

    public void LoadURL(string url)
    {
        Debug.Log("[WebView] LoadURL " + url);
        if (_onLoaded != null)
            _onLoaded(url);
    }

    public void EvaluateJS(string js) { Debug.Log("[WebView] EvaluateJS " + js.Trim()); }

    public void SetVisibility(bool visibility) { Debug.Log("[WebView] SetVisibility " + visibility); }

    public void SetMargins(int left, int top, int right, int bottom) { Debug.Log(string.Format("[WebView] SetMargins {0} {1} {2} {3}", left, top, right, bottom)); }
}
