// The start's scene: does the engine host's part for the scripts in src/. It builds the objects a
// scene file would hold, wires the references scripts share, sets the scene values the scripts
// compute with, lets the engine stand-in fill the rest, then runs typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Holds the top-level scripts it makes. Build creates and wires the objects once, and then each
/// Run call handles one text command, writing anything it shows to the writer it is given.
/// </summary>
public sealed class Scene
{
    // Array lengths are scene data: they follow the indexes the scripts use. Any other array has 1.
    static readonly Dictionary<string, int> Lengths = new Dictionary<string, int>();

    /// <summary>
    /// Fills Lengths once, before Scene is first used. The keys are bare field names, so every
    /// script field with that name gets that length, whatever type declares it.
    /// </summary>
    static Scene()
    {
        foreach (string n in "fragRoots controlRoots buttonTools toolImagesActive toolImagesGrayed analDisMvs analDisRvs analDisDvs analDisGrades distrLabelLtValues distrLabelRtValues disAnalysisAvgValues".Split(' '))
            Lengths[n] = 8;
        foreach (string n in "rawLineRoots rawLinePrefabs switchByRawGraphMode switchByUserUiMode cogTrackRoots cogTrackCircle1s cogTrackCircle2s cogTrackNames cogTrackPoints cogTrackLineParents cogTrackLinePrefabs balanceControls cogControls disControls balanceGraphTopValues distrLtEmptyBars distrRtEmptyBars distrLtValueBars distrRtValueBars".Split(' '))
            Lengths[n] = 3;
        // The words must alternate name and count, because i and i + 1 are read as a pair. A
        // missing count puts others[i + 1] out of range, and any exception here keeps the Scene
        // type from initialising at all.
        string[] others = "connImages 5 analCowV1s 7 analCowV2s 7 analCowDvs 7 analPointingVals 12 analPointingMvs 10 analPointingGrades 6 analMuscleSimpleImages 12 analGradeColors 4 analConfigPoints 4 analPointPoints 10 switchByAnalyzeMode 4 cogTrackBgs 9 cogZoneValues 4 balanceLtBars 5 balanceRtBars 5 balanceWarningBgs 2 balanceSideTotals 2 labelSliderTimes 5".Split(' ');
        for (int i = 0; i < others.Length; i += 2)
            Lengths[others[i]] = int.Parse(others[i + 1]);
    }

    public SmartMat mat;
    public ConnView connView;
    public InputView inputView;
    public Toast toast;
    public HelpView helpView;
    public CamController camController;
    public WebViewOpener webViewOpener;

    /// <summary>
    /// Makes a named object under parent, or at the top level when parent is null. SetActive runs
    /// after SetParent, so the active change is judged against the final parent.
    /// </summary>
    static GameObject Child(string name, GameObject parent, bool active = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent == null ? null : parent.transform);
        go.SetActive(active);
        return go;
    }

    /// <summary>
    /// The same, plus a component of type T. AddComponent runs its Awake at once, but runs OnEnable
    /// only if the new object is already active in the hierarchy.
    /// </summary>
    static T Child<T>(string name, GameObject parent, bool active = true) where T : Component
    {
        return Child(name, parent, active).AddComponent<T>();
    }

    /// <summary>
    /// The cast works because the GameObject constructor gives every object a RectTransform.
    /// </summary>
    static void Size(Component c, float w, float h) { ((RectTransform)c.transform).sizeDelta = new Vector2(w, h); }

    /// <summary>
    /// Order matters. Objects that scripts' fields point at are made and assigned first, so Fill
    /// only makes objects for references that are still missing. The script roots stay inactive
    /// until the end, so OnEnable runs after every reference is set.
    /// </summary>
    public static Scene Build(string dataDir)
    {
        // CreateDirectory does nothing if the folder exists. persistentDataPath becomes its full
        // path and dataPath a Data folder inside it, so files the scripts use through either path
        // land under dataDir.
        Directory.CreateDirectory(dataDir);
        Application.persistentDataPath = Path.GetFullPath(dataDir);
        Application.dataPath = Path.Combine(Application.persistentDataPath, "Data");

        var s = new Scene();
        // Script objects start inactive, so OnEnable sees their references set, as after a scene load.
        GameObject root = Child("SmartMat", null, false);
        root.AddComponent<AudioSource>();
        s.mat = root.AddComponent<SmartMat>();
        Canvas canvasMain = Child<Canvas>("CanvasMain", null, false);
        Canvas canvasConnect = Child<Canvas>("CanvasConnect", null);
        s.connView = Child<ConnView>("ConnView", canvasConnect.gameObject, false);
        DeviceList deviceList = Child<DeviceList>("DeviceList", s.connView.gameObject);
        ScrollRect deviceScroll = Child<ScrollRect>("ScrollRect", deviceList.gameObject);
        deviceScroll.content = Child<RectTransform>("content", deviceScroll.gameObject);
        deviceList.prefab = Child<DeviceListElem>("Row", deviceScroll.content.gameObject);
        // ConnView and SmartMat hold the very same two Canvas objects.
        s.connView.canvasMain = s.mat.canvasMain = canvasMain;
        s.connView.canvasConnect = s.mat.canvasConnect = canvasConnect;
        s.connView.deviceList = deviceList;

        s.inputView = Child<InputView>("InputView", null);
        s.inputView.root = Child("root", s.inputView.gameObject, false);
        s.inputView.labelTitle = Child<Text>("labelTitle", s.inputView.root);
        s.inputView.input = Child<InputField>("input", s.inputView.root);
        s.toast = Child<Toast>("Toast", null, false);
        s.toast.upperY = 100;
        s.toast.slieInTime = 0.2f;
        s.toast.keepTime = 1.5f;
        s.toast.keepTimeIncByMsgLength = 0.05f;
        s.toast.slideOutTime = 0.2f;
        s.helpView = Child<HelpView>("HelpView", null, false);
        s.helpView.viewSelf = s.helpView.gameObject;
        s.helpView.viewMain = canvasMain.gameObject;
        s.camController = Child<CamController>("CamController", null);
        s.camController.plane = Child("plane", s.camController.gameObject);
        // The plane's material gets a texture from the start, so it is not null before anything
        // else sets one.
        s.camController.plane.AddComponent<Renderer>().material.mainTexture = new Texture2D(2, 2) { name = "planeTexture" };
        s.webViewOpener = Child<WebViewOpener>("WebViewOpener", null);

        SmartMat m = s.mat;
        m.inputPopup = s.inputView;
        m.toast = s.toast;
        m.analHelpView = s.helpView;
        m.camController = s.camController;
        // Fill only makes engine objects, so plain strings and string arrays must be set here, or
        // they stay null.
        m.weightUnit = "kg";
        m.settingGuidUrl = "https://example.com/guide";
        m.userGenderStrings = new[] { "Unknown", "Male", "Female" };

        // First Fill: every still-null engine reference in every script gets a fresh child of that
        // script's object, and arrays are sized by FieldLength. The lines below reach the objects
        // it made through m.
        Engine.Fill(FieldLength);

        foreach (GameObject g in m.cogTrackRoots)
            Size(g.transform, 400, 400);
        // These loops use fixed positions, so they rely on the static constructor's lengths.
        // rawLineRoots, rawLinePrefabs and cogTrackLinePrefabs are each 3 long, so i runs from 0
        // to 2.
        for (int i = 0; i < 3; i++)
        {
            Size(m.rawLineRoots[i].transform, 600, 200);
            Size(m.rawLinePrefabs[i], 2, 2);
            Size(m.cogTrackLinePrefabs[i], 2, 2);
        }
        Size(m.analConfigRoot, Screen.width, Screen.height);
        Size(m.analPointRoot, Screen.width, Screen.height);
        // Fill adds only the component type that a field names, so each tool Button gets its Image
        // here.
        foreach (Button b in m.buttonTools)
            b.gameObject.AddComponent<Image>();
        // Concat chains the three control arrays of 3 each, so 9 buttons each get a Text child
        // named after the button plus ".text", for example balanceControls[0].text.
        foreach (Button b in m.balanceControls.Concat(m.cogControls).Concat(m.disControls))
            Child<Text>(b.name + ".text", b.gameObject);
        // Each grade Text is moved under a new Image object, such as analDisGrades[0].bg, made
        // under root, so the Text's parent carries an Image. That makes 8 + 6 = 14 pairs.
        foreach (Text t in m.analDisGrades.Concat(m.analPointingGrades))
            t.transform.SetParent(Child<Image>(t.name + ".bg", root).transform);
        // ScrollRect is an engine type, so Fill leaves its fields alone and its content is made
        // here. The row prefab is then moved under that content.
        m.userListScrollRect.content = Child<RectTransform>("userListContent", m.userListScrollRect.gameObject);
        m.userListElemPrefab.SetParent(m.userListScrollRect.content);
        Size(m.userListElemPrefab, 600, 80);
        m.userListElemPrefab.gameObject.AddComponent<UserListElem>();
        // UserListElem was added after the first Fill, so this second pass gives its fields
        // objects. References that are already set are kept, so this pass only adds what is new.
        Engine.Fill(FieldLength);

        // Activation comes last. Turning root on runs OnEnable on SmartMat and on each enabled
        // script below it on an active object. ConnView was made inactive under an active canvas,
        // so it is switched on by itself. CanvasMain, InputView's root, Toast and HelpView stay
        // inactive.
        root.SetActive(true);
        s.connView.gameObject.SetActive(true);
        return s;
    }

    /// <summary>
    /// Fill passes the bare field name with no prefix. So arrays with the same name inside nested
    /// classes share one length, and an unlisted name gives 1.
    /// </summary>
    static int FieldLength(string field)
    {
        int n;
        return Lengths.TryGetValue(field, out n) ? n : 1;
    }

    /// <summary>Runs one typed command; what it shows goes to output.</summary>
    public void Run(string line, TextWriter output)
    {
        // The line is split on spaces only, dropping empty words, so a tab stays inside a word. A
        // blank line or one starting with # does nothing.
        string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0 || w[0].StartsWith("#"))
            return;
        // A missing word gives IndexOutOfRangeException and a bad number gives FormatException.
        // Both are printed as "error: " plus the message, and the next line still runs.
        try
        {
            switch (w[0])
            {
                case "frames":
                    // "frames N" runs N frames and stops early once the app has quit. A zero or
                    // negative N runs none.
                    for (int i = int.Parse(w[1]); i > 0 && !Engine.HasQuit; i--)
                        Engine.Frame();
                    break;
                case "click":
                    Click(w[1], w[2], w.Skip(3).ToArray());
                    break;
                case "type":
                    string rest = line.Trim();
                    // The text keeps its own spacing. textAt skips the command word and the name,
                    // plus one space after each. So "type input  hello world" gives 4 + 5 + 2 =
                    // 11, and the text set is " hello world". Extra spaces before the name would
                    // shift the cut.
                    int textAt = w[0].Length + w[1].Length + 2;
                    Find(w[1]).GetComponent<InputField>().text = rest.Length > textAt ? rest.Substring(textAt) : string.Empty;
                    break;
                case "mouse":
                    // Coordinates parse in invariant culture, so 1.5 is accepted but 1,5 is not. A
                    // fourth word passes true to QueueMouseButton if it is "down", and false for
                    // any other word.
                    Input.mousePosition = new Vector3(float.Parse(w[1], CultureInfo.InvariantCulture), float.Parse(w[2], CultureInfo.InvariantCulture), 0);
                    if (w.Length > 3)
                        Input.QueueMouseButton(w[3] == "down");
                    break;
                case "key":
                    // The KeyCode name is matched regardless of case. An unknown name throws and
                    // is printed as an error.
                    Input.QueueKeyUp((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true));
                    break;
                case "show":
                    // Prints each Text on an object that is active in the hierarchy, in creation
                    // order. Carriage returns are dropped and line breaks are written as \n, so
                    // each Text takes one output line.
                    foreach (GameObject go in Engine.Objects)
                    {
                        Text t = go.activeInHierarchy ? go.GetComponent<Text>() : null;
                        if (t)
                            output.WriteLine("{0}: {1}", go.name, t.text.Replace("\r", "").Replace("\n", "\\n"));
                    }
                    break;
                default:
                    output.WriteLine("unknown command: " + w[0]);
                    break;
            }
        }
        catch (TargetInvocationException e)
        {
            output.WriteLine("Exception: " + e.InnerException);
        }
        catch (Exception e)
        {
            output.WriteLine("error: " + e.Message);
        }
    }

    /// <summary>NAME, or NAME#N for the Nth live object of that name (from 1).</summary>
    public static GameObject Find(string spec)
    {
        // The last # splits the name from the index, so "Row#2" finds the second object named Row.
        // With no #, the first match is taken. An index of 0 or less acts as 1, because Skip
        // treats a negative count as zero.
        int hash = spec.LastIndexOf('#');
        string name = hash < 0 ? spec : spec.Substring(0, hash);
        int nth = hash < 0 ? 1 : int.Parse(spec.Substring(hash + 1));
        GameObject go = Engine.Objects.Where(o => o.name == name).Skip(nth - 1).FirstOrDefault();
        if (go == null)
            throw new ArgumentException("no object " + spec);
        return go;
    }

    /// <summary>Calls a public method of the object or of one of its scripts, as a button does.</summary>
    static void Click(string objectName, string method, string[] args)
    {
        // The GameObject is tried first, then its components in order. The first one with a public
        // method of that name and argument count gets the call. Inherited methods count too, so
        // "click Toast SetActive true" works. Among overloads with the same count, GetMethods
        // order decides.
        GameObject go = Find(objectName);
        foreach (object target in new object[] { go }.Concat(go.GetComponents<Component>()))
        {
            MethodInfo mi = target.GetType().GetMethods().FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
            if (mi == null)
                continue;
            ParameterInfo[] ps = mi.GetParameters();
            var values = new object[args.Length];
            // Every word is converted before the call, so a failed conversion throws and the
            // method never runs.
            for (int i = 0; i < args.Length; i++)
                values[i] = Arg(args[i], ps[i].ParameterType);
            mi.Invoke(target, values);
            return;
        }
        throw new ArgumentException("no method " + method + " with " + args.Length + " arguments on " + objectName);
    }

    static object Arg(string arg, Type type)
    {
        if (arg.StartsWith("@"))
        {
            GameObject go = Find(arg.Substring(1));
            return type == typeof(GameObject) ? (object)go : go.GetComponent(type);
        }
        if (type.IsEnum)
            return Enum.Parse(type, arg, true);
        return Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
    }
}
