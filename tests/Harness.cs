using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Tests share the static Session, Interop and engine stand-in: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One start of the app, as example/ builds it, on a data folder (a fresh one unless given);
/// typed commands run through the start's own command reader. Dispose ends the scene.
/// </summary>
sealed class App : IDisposable
{
    public readonly string Dir;
    public readonly Scene Scene;
    /// <summary>Keeps the data folder after Dispose, for a next start.</summary>
    public bool Keep;
    readonly TextWriter _console = Console.Out;
    readonly StringWriter _log = new StringWriter();
    readonly TextWriter _out;

    public App(string dir = null)
    {
        Dir = dir ?? Path.Combine(Path.GetTempPath(), "smartmat-tests", Guid.NewGuid().ToString("N"));
        // A new start in the same process: Session's cached folders and user state begin again.
        foreach (string f in new[] { "_projectDir", "_cameraRecordDir", "_cameraRecordZipDir", "selectedUserRegId", "usersByRegId", "usersSorted" })
            typeof(Session).GetField(f, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).SetValue(null, null);
        Session.devices = new System.Collections.Generic.List<DeviceSchema>();
        _out = TextWriter.Synchronized(_log);
        Console.SetOut(_out);
        Scene = Scene.Build(Dir);
    }

    public SmartMat Mat { get { return Scene.mat; } }

    /// <summary>Runs the commands; returns what they printed, the app's log included.</summary>
    public string Run(params string[] commands)
    {
        int start = _log.GetStringBuilder().Length;
        foreach (string c in commands)
            Scene.Run(c, _out);
        lock (_out)
            return _log.GetStringBuilder().ToString(start, _log.GetStringBuilder().Length - start);
    }

    /// <summary>Runs frames until done() holds; fails past maxFrames.</summary>
    public void RunUntil(Func<bool> done, int maxFrames = 3000)
    {
        for (int i = 0; i < maxFrames && !done(); i++)
            Run("frames 1");
        Assert.True(done(), "not reached within " + maxFrames + " frames");
    }

    public T Get<T>(string objectName) { return Scene.Find(objectName).GetComponent<T>(); }

    public string Text(string objectName) { return Get<Text>(objectName).text; }

    public bool Active(string objectName) { return Scene.Find(objectName).activeInHierarchy; }

    public string Toast { get { return Text("labelMsg"); } }

    /// <summary>Answers the input dialog that is open, as a user types and taps Yes.</summary>
    public string Answer(string text) { return Run("type input " + text, "click InputView OnEvent_YesClick"); }

    public void Login(string name, string pass)
    {
        Run("click SmartMat OnEvent_UserCreateClick", "click SmartMat OnEvent_UserCreateNameClick");
        Answer(name);
        Run("click SmartMat OnEvent_UserCreatePassClick");
        Answer(pass);
        Run("click SmartMat OnEvent_UserCreateSaveClick");
        Answer(pass);
    }

    /// <summary>A new user logged in, on the analyze tab in the mode that click opens.</summary>
    public void OpenAnalyze(string modeClick)
    {
        Run("frames 2");
        Login("Zed", "1");
        Run("click SmartMat OnEvent_ToolAnalyzeClick", "click SmartMat " + modeClick, "frames 1");
    }

    /// <summary>Connects the device through the toggle and waits for the first values.</summary>
    public void Connect() { Run("frames 2", "click SmartMat OnEvent_ConnDisconnClick", "frames 2"); }

    public void Dispose()
    {
        Engine.Shutdown();
        Console.SetOut(_console);
        if (!Keep)
        {
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
