#define INTEROP_EDIT_WITH_NO_DEVICE

using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class Interop : MonoBehaviour
{
    // configurations

    static bool _log = true;
    
    // runtime data

    bool _isAndroid;
    AndroidJavaObject _androidActivity;
    IntPtr _androidRawActivityClass;
    IntPtr _androidRawActivityObject;

    DeviceStatus _devStatus;
    RingPool _devValuePool;

#if INTEROP_EDIT_WITH_NO_DEVICE
    System.Random _random;
#endif // INTEROP_EDIT_WITH_NO_DEVICE

    // for avoiding back key recieving at the same time

    bool _isPendingExitApplicationByBackKey = false;
    int _isIgnoreCurrentBackKey = 0;

    // interface

    public class Command
    {
        public const string GetVersionName = "GetVersionName";
        public const string ExitApplication = "ExitApplication";

        public const string GetDeviceList = "GetDeviceList";
        public const string Connect = "Connect";
        public const string Disconnect = "Disconnect";
        public const string GetDeviceStatus = "GetDeviceStatus";
        public const string PumpValues = "PumpValues";
    }

    public enum DeviceStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Running,
        Delay
    }

    // singleton instance

    static Interop _instance;

    object[] _customCommandTempArgs = new object[1];
    Dictionary<string, IntPtr> _customMethodIds = new Dictionary<string, IntPtr>(); // cache for faster jni call

    // properties

    public bool IsIgnoreCurrentBackKey
    {
        get
        {
            return _isIgnoreCurrentBackKey != 0;
        }
        set
        {
            _isIgnoreCurrentBackKey = 20;
            _isPendingExitApplicationByBackKey = false;

            Debug.Log("[property] _isIgnoreCurrentBackKey set to 20");
        }
    }
    public static Interop Instance
    {
        get
        {
            if (_instance)
                return _instance;

            // 스크립트가 붙어 있는 객체를 만들고 한번도 사용되지 않은 경우라면 이것이 호출된다.

            _instance = new GameObject("~" + typeof(Interop).Name).AddComponent<Interop>();

            return _instance;
        }
    }

    // unity event functions

    void Awake()
    {
        Init();

        DontDestroyOnLoad(gameObject);

        string logHeader = "[" + typeof(Interop).Name + ":Awake]";

        if (_log)
            Debug.LogFormat("{0} {{", logHeader);
        
        // 현재 플랫폼을 출력한다.

        if (_log)
            Debug.LogFormat("{0} Application.platform = {1}", logHeader, Application.platform);

        _isAndroid = (Application.platform == RuntimePlatform.Android);

        if (_isAndroid)
        {
            // 액티비티를 줄여서 핸들을 가져온다.

            AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");

            if (_log)
                Debug.LogFormat("{0} com.unity3d.player.UnityPlayer.GetStatic(\"currentActivity\")", logHeader);

            _androidActivity = jc.GetStatic<AndroidJavaObject>("currentActivity");

            if (_log)
                Debug.LogFormat("{0} com.unity3d.player.UnityPlayer.currentActivity = {1}", logHeader, _androidActivity);

            // 액티비티를 개별 핸들로 줄여서 가져온다.

            // UnityEngine.AndroidJNIHelper.GetMethodID 메소드를 사용하여 우리 액티비티의 메소드를 찾을 때 입력되는 액티비티 핸들은
            // 객체 핸들(androidActivity.GetRawObject())이 아니라 클래스 핸들(androidActivity.GetRawClass())이어야 한다.

            if (_log)
                Debug.LogFormat("{0} com.unity3d.player.UnityPlayer.currentActivity.GetRawClass()", logHeader);

            _androidRawActivityClass = _androidActivity.GetRawClass();

            if (_log)
                Debug.LogFormat("{0} com.unity3d.player.UnityPlayer.currentActivity.GetRawObject()", logHeader);
            _androidRawActivityObject = _androidActivity.GetRawObject();

            // 화면을 전체화면 모드로 만들지 않는다
            // 참고 - http://answers.unity3d.com/questions/1052812/android-stops-showing-status-bar-once-androidfulls.html

            Screen.fullScreen = false;
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
        }

        if (_log)
            Debug.Log(logHeader + "}}");
    }

    void Init()
    {
        _devStatus = DeviceStatus.Disconnected;
        _devValuePool = new RingPool(20);

#if INTEROP_EDIT_WITH_NO_DEVICE
        _random = new System.Random();
#endif // INTEROP_EDIT_WITH_NO_DEVICE
    }

    void Start()
    {
        InitSystem();

        Init();
    }

    public static void InitSystem()
    {
        // 전체 화면으로 만들지 않는다.
        // 참고 - http://answers.unity3d.com/questions/1052812/android-stops-showing-status-bar-once-androidfulls.html

        if (Screen.fullScreen)
            Screen.fullScreen = false;

        // 화면이 꺼지지 않도록 한다.

        if (Screen.sleepTimeout != SleepTimeout.NeverSleep)
            Screen.sleepTimeout = SleepTimeout.NeverSleep;

        // 적절한 fps 제어를 하려면 vsync를 off 한다.

        QualitySettings.vSyncCount = 0;

        // fps를 24로 지정한다.

        if (Application.targetFrameRate != 24)
            Application.targetFrameRate = 24;
    }

    void OnRecvCommand(string Cmd)
    {
    }

    string OnCallCustomCommand(string methodName, string argsText, string result)
    {
        if (_isAndroid)
            return result;

        // 디바이스 명령을 Mock 한다.

        switch (methodName)
        {
            case Command.GetVersionName:
                return "1.0.0.0 (180603a-50R)";

            case Command.ExitApplication:
                Application.Quit();
                return string.Empty;

            case Command.GetDeviceList:
                return Convert.ToBase64String(Encoding.UTF8.GetBytes("Dummy Device")) + "@aa:bb:cc:dd:ee:ff";

            case Command.Connect:
                _devStatus = DeviceStatus.Running;
                return string.Empty;

            case Command.Disconnect:
                _devStatus = DeviceStatus.Disconnected;
                return string.Empty;

            case Command.GetDeviceStatus:
                return _devStatus.ToString();

            case Command.PumpValues:
                int edge = (int)(_random.NextDouble() * 26.0) + 25;

                // left, top

                float ratioLeft = 1.0f - Mathf.Clamp(Input.mousePosition.x / Screen.width, 0.0f, 1.0f);
                float ratioRight = 1.0f - ratioLeft;

                float ratioTop = Mathf.Clamp(Input.mousePosition.y / Screen.height, 0.0f, 1.0f);
                float ratioBottom = 1.0f - ratioTop;

                int h00 = Mathf.RoundToInt(ratioLeft * ratioTop * edge * 10.0f);
                int h09 = Mathf.RoundToInt(ratioRight * ratioTop * edge * 10.0f);

                int h30 = Mathf.RoundToInt(ratioLeft * ratioBottom * edge * 10.0f);
                int h39 = Mathf.RoundToInt(ratioRight * ratioBottom * edge * 10.0f);

                // line shape

                int h06 = h00 + (h09 - h00) * 0 / 3;
                int h03 = h00 + (h09 - h00) * 1 / 3;

                int h12 = h30 + (h39 - h30) * 0 / 3;
                int h15 = h30 + (h39 - h30) * 1 / 3;

                int h24 = h00 + (h09 - h00) * 2 / 3;
                int h27 = h00 + (h09 - h00) * 3 / 3;

                int h18 = h30 + (h39 - h30) * 2 / 3;
                int h21 = h30 + (h39 - h30) * 3 / 3;

                int noise = (int)(_random.NextDouble() * 11.0) + 90;

                int heights = h06 + h03 + h12 + h15 + h24 + h27 + h18 + h21;

                return string.Format("{0:x4}{1:x4}{2:x4}{3:x4}{4:x4}{5:x4}{6:x4}{7:x4}{8:x4}{9:x4}", h06, h03, h12, h15, h24, h27, h18, h21, heights, noise);
        }

        return result;
    }

    public string CallCustomCommand(string methodName, string argsText = "")
    {
        switch (methodName)
        {
            case Command.GetDeviceList:
            case Command.GetDeviceStatus:
            case Command.PumpValues:
                break;

            default:
                Debug.LogFormat("{0}({1})", methodName, argsText);
                break;
        }

        string result;

        if (_isAndroid)
        {
            _customCommandTempArgs[0] = argsText;

            jvalue[] args = AndroidJNIHelper.CreateJNIArgArray(_customCommandTempArgs);

            IntPtr methodId;

            if (!_customMethodIds.TryGetValue(methodName, out methodId))
            {
                methodId = AndroidJNIHelper.GetMethodID(_androidRawActivityClass, methodName);
                _customMethodIds[methodName] = methodId;
            }

            result = AndroidJNI.CallStringMethod(_androidRawActivityObject, methodId, args);

            AndroidJNIHelper.DeleteJNIArgArray(_customCommandTempArgs, args);
        }
        else
        {
            result = OnCallCustomCommand(methodName, argsText, string.Empty);
        }

        return result;
    }

    public string OnUnityUpdate(int NumCmds)
    {
        if (_isAndroid)
            return _androidActivity.Call<string>("OnUnityUpdate", NumCmds);

        return string.Empty;
    }

    void FixedUpdate()
    {
        // check if back key is pending

        if (_isPendingExitApplicationByBackKey)
        {
            Debug.LogFormat("[pending] _isIgnoreCurrentBackKey is {0}", _isIgnoreCurrentBackKey);

            if (_isIgnoreCurrentBackKey > 0)
            {
                // ignore the pending back key

                _isIgnoreCurrentBackKey = 0;
                _isPendingExitApplicationByBackKey = false;
            }
            else
            {
                // give the pending back key

                CallExitApplication();
            }
        }
        else
        {
            // check back key

            if (_isIgnoreCurrentBackKey == 0 && Input.GetKeyUp(KeyCode.Escape))
            {
                Debug.Log("[escape] accept, state pending");
                _isPendingExitApplicationByBackKey = true;
            }
        }

        // update _isIgnoreCurrentBackKey counter

        if (_isIgnoreCurrentBackKey > 0)
        {
            _isIgnoreCurrentBackKey--;
            Debug.LogFormat("[decrease] _isIgnoreCurrentBackKey is {0}", _isIgnoreCurrentBackKey);
        }

        // receive commands from device

        int numCmds = 0;
        string cmd = OnUnityUpdate(numCmds);

        while (!string.IsNullOrEmpty(cmd))
        {
            OnRecvCommand(cmd);

            // receive next commands

            numCmds++;
            cmd = OnUnityUpdate(numCmds);
        }

        // update device values

        _devStatus = CallGetDeviceStatus();

        if (_devStatus >= DeviceStatus.Connected)
        {
            string values = CallPumpValues();

            if (!string.IsNullOrEmpty(values)) // it can be null if no received values are in buffer (didn't get from internal method)
                _devValuePool.Add(values);
        }
    }

    // interface component calls this to get the cache of current device status (no wait)

    public DeviceStatus GetDeviceStatus()
    {
        return _devStatus;
    }

    // interface component calls this to get the cache of current device values

    public string GetDeviceValues()
    {
        return _devValuePool.Pop() as string;
    }

    public string CallGetVersionName()
    {
        return CallCustomCommand(Command.GetVersionName);
    }

    public void CallExitApplication()
    {
        CallCustomCommand(Command.ExitApplication);
    }

    public List<DeviceSchema> CallGetDeviceList()
    {
        string results = CallCustomCommand(Command.GetDeviceList);

        if (string.IsNullOrEmpty(results))
            return null;

        string[] devices = results.Split(',');

        List<DeviceSchema> devs = new List<DeviceSchema>(devices.Length);

        for (int i = 0; i < devices.Length; i++)
        {
            int splitter = devices[i].LastIndexOf('@');

            if (splitter < 0)
                continue;
            
            byte[] bytes = Convert.FromBase64String(devices[i].Substring(0, splitter).Trim());
            string name = Encoding.UTF8.GetString(bytes);
            string addr = devices[i].Substring(splitter + 1).Trim();

            devs.Add(new DeviceSchema() { name = name, addr = addr });
        }

        return devs;
    }

    public void CallConnect(string addr)
    {
        CallCustomCommand(Command.Connect, addr);
    }

    public void CallDisconnect()
    {
        CallCustomCommand(Command.Disconnect);

        // update cache

        _devStatus = DeviceStatus.Disconnected;
    }

    public DeviceStatus CallGetDeviceStatus()
    {
        string results = CallCustomCommand(Command.GetDeviceStatus);

        return (DeviceStatus)Enum.Parse(typeof(DeviceStatus), results);
    }

    public string CallPumpValues()
    {
        return CallCustomCommand(Command.PumpValues);
    }
}
