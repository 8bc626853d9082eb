/*
 * Walks the user-facing jobs end to end through the App harness. Each test starts a fresh scene,
 * feeds it scripted frames, clicks, key presses and dialog answers, and checks labels, toasts,
 * active objects, log output and files in app.Dir. Session holds the shared state the checks read,
 * such as the loaded configs, the sorted users and the logged-in regId. app.Login and app.Connect
 * bring a test to the state its job needs before the steps under check, and app.Answer replies to
 * the open input dialog.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The jobs J1-J6, J12 and J17-J21 of JOBS.md, each through the scene the start builds.</summary>
public class UserJobTests
{
    [Fact]
    public void J1_FirstStartWritesDefaultsAndTheNextReadsConfigUsersAndReferenceBack()
    {
        string dir, config;
        // Keep leaves the directory in place after disposal, so the second App starts from what
        // the first one wrote.
        using (var app = new App { Keep = true })
        {
            dir = app.Dir;
            config = Path.Combine(dir, "systemConfig.json");
            app.Run("frames 2");
            Assert.Equal("180603a-50R", app.Text("toolLabelVersionName"));
            Assert.Contains("\"test1Stand1Seconds\": 14", File.ReadAllText(config));
            // Logging in makes a user for the second start to list, and by the end of this block
            // analyzeConfig.json exists for the edit below.
            app.Login("Zed", "1");
            app.Run("click SmartMat OnEvent_AnalConfigCloseClick");
        }
        // The config is cut down to one key. The next start must read 9 from it, fill the missing
        // test1Ready1Seconds with its default of 3, and leave the file as written.
        File.WriteAllText(config, "{\"test1Stand1Seconds\": 9}");
        string reference = Path.Combine(dir, "analyzeConfig.json");
        // Replacing horiLenCm 90 with 42 shows the reference is read from the file rather than
        // rebuilt from defaults.
        File.WriteAllText(reference, File.ReadAllText(reference).Replace("\"horiLenCm\": 90", "\"horiLenCm\": 42"));

        using (var app = new App(dir))
        {
            Assert.Contains("systemConfig loaded", app.Run("frames 2"));
            Assert.Equal(9, Session.systemConfig.test1Stand1Seconds);
            Assert.Equal(3, Session.systemConfig.test1Ready1Seconds);
            Assert.Equal("{\"test1Stand1Seconds\": 9}", File.ReadAllText(config));
            Assert.Equal("A00001 Zed", Session.usersSorted.Select(u => u.regId + " " + u.name).Single());
            Assert.Equal(42, Session.analyzeConfig.horiLenCm);
        }
    }

    [Fact]
    public void J2_DevicePickerListsTheDeviceAfterHalfASecondAndClosesOnceConnected()
    {
        using var app = new App();
        // No row exists after 20 frames, so Scene.Find throws for the missing name, but a row
        // exists after 30 frames.
        app.Run("frames 20");
        Assert.Throws<ArgumentException>(() => Scene.Find("Row(Clone)"));
        app.Run("frames 10");
        DeviceListElem row = app.Get<DeviceListElem>("Row(Clone)");
        Assert.Equal("Dummy Device", row.nameText.text);
        Assert.Equal("aa:bb:cc:dd:ee:ff", row.addrText.text);
        // The @ suffix makes the row object the click's sender. Two frames later the device is
        // running and the main canvas has replaced the connect canvas.
        app.Run("click ConnView OnEvent_DeviceClick @Row(Clone)", "frames 2");
        Assert.Equal(Interop.DeviceStatus.Running, Interop.Instance.GetDeviceStatus());
        Assert.True(app.Active("CanvasMain"));
        Assert.False(app.Active("CanvasConnect"));
    }

    [Fact]
    public void J3_ConnectToggleDrivesStatusSpriteAndBattery()
    {
        using var app = new App();
        app.Connect();
        // The sprite names give the status: index 3 while connected and 0 after disconnecting,
        // when the battery label also drops to 0.
        Assert.Equal("connImages[3]", app.Mat.uiConnImage.sprite.name);
        Assert.InRange(int.Parse(app.Text("toolLabelBattery")), 90, 100);
        app.Run("click SmartMat OnEvent_ConnDisconnClick", "frames 1");
        Assert.Equal("connImages[0]", app.Mat.uiConnImage.sprite.name);
        Assert.Equal("0", app.Text("toolLabelBattery"));
    }

    [Fact]
    public void J4_CreateUserRefusesMistakesThenSavesAndLogsIn()
    {
        using var app = new App();
        // Saving an empty form still shows the next regId, A00001 in an empty directory. The save
        // is refused first for the missing name, then for the missing password.
        app.Run("frames 2", "click SmartMat OnEvent_UserCreateClick", "click SmartMat OnEvent_UserCreateSaveClick");
        Assert.Equal("RegId: A00001", app.Text("userCreateRegIdLabel"));
        Assert.Equal("No name supplied.", app.Toast);
        app.Run("click SmartMat OnEvent_UserCreateNameClick");
        app.Answer("Zed");
        app.Run("click SmartMat OnEvent_UserCreateSaveClick");
        Assert.Equal("No password supplied.", app.Toast);
        app.Run("click SmartMat OnEvent_UserCreatePassClick");
        app.Answer("1234");
        // Gender is not typed; one click sets it to Male. The password label shows one star per
        // character, four here.
        app.Run("click SmartMat OnEvent_UserCreateGenderClick");
        Assert.Equal("Name: Zed", app.Text("userCreateNameLabel"));
        Assert.Equal("Pass: ****", app.Text("userCreatePassLabel"));
        Assert.Equal("Gender: Male", app.Text("userCreateGenderLabel"));
        // Saving asks for the password again. A mismatch refuses the save and leaves nobody logged
        // in, while a match saves to a folder named from the regId and name and logs the user in.
        app.Run("click SmartMat OnEvent_UserCreateSaveClick");
        Assert.Equal("Enter password again:", app.Text("labelTitle"));
        app.Answer("9999");
        Assert.Equal("Password incorrect.", app.Toast);
        Assert.Null(Session.selectedUserRegId);
        app.Run("click SmartMat OnEvent_UserCreateSaveClick");
        app.Answer("1234");
        Assert.Equal("Saved and logged in.", app.Toast);
        Assert.Equal("A00001", Session.selectedUserRegId);
        Assert.Contains("\"name\": \"Zed\"", File.ReadAllText(Path.Combine(app.Dir, "A00001_Zed", "user.json")));
        // With A00001 taken, the next form offers A00002.
        app.Run("click SmartMat OnEvent_UserCreateClick");
        Assert.Equal("RegId: A00002", app.Text("userCreateRegIdLabel"));
    }

    [Fact]
    public void J5_UserListRowsSortedByNameLoginAndLogout()
    {
        using var app = new App();
        app.Run("frames 2");
        // The two logins make two users, Zed as A00001 and Amy as A00002, so the list below has
        // two rows.
        app.Login("Zed", "1");
        app.Login("Amy", "2");
        app.Run("click SmartMat OnEvent_UserLogoutClick");
        Assert.Equal("Logged out.", app.Toast);
        app.Run("click SmartMat OnEvent_UserListClick");
        var rows = Engine.Objects.Where(o => o.name == "userListElemPrefab(Clone)").Select(o => o.GetComponent<UserListElem>());
        // Rows follow name order, so Amy comes first even though her regId is higher.
        Assert.Equal(new[] { "A00002 Amy", "A00001 Zed" }, rows.Select(r => r.labelRegId.text + " " + r.labelName.text));
        // #2 picks the second clone, which is Zed's row. Amy's password is refused for it, and
        // Zed's own password logs in.
        app.Run("click SmartMat OnEvent_UserElemClick @userListElemPrefab(Clone)#2");
        app.Answer("2");
        Assert.Equal("Password incorrect.", app.Toast);
        app.Run("click SmartMat OnEvent_UserElemClick @userListElemPrefab(Clone)#2");
        app.Answer("1");
        Assert.Equal("Logged in as Zed", app.Toast);
        Assert.Equal("A00001", Session.selectedUserRegId);
        UserSchema amy = Session.usersByRegId["A00002"];
        // Renaming Amy to Zoe and saving must move her after Zed, so SaveUser keeps usersSorted in
        // name order.
        amy.name = "Zoe";
        Assert.True(Session.SaveUser(amy));
        Assert.Equal(new[] { "Zed", "Zoe" }, Session.usersSorted.Select(u => u.name));
    }

    [Fact]
    public void J6_SnapIsSavedUnderTheTypedNameOrCanceled()
    {
        using var app = new App();
        app.Run("frames 2");
        app.Login("Zed", "1");
        app.Run("click SmartMat OnEvent_UserSnapClick", "frames 3");
        Assert.Equal("Input file name", app.Text("labelTitle"));
        // The typed name becomes the file name with .png added, saved in the logged-in user's
        // folder.
        app.Answer("pose");
        Assert.Equal("Sanp Saved as\r\npose.png", app.Toast);
        // Answering no cancels without writing anything. The user folder then holds only pose.png
        // and user.json, and the app directory holds no png at all.
        app.Run("click SmartMat OnEvent_UserSnapClick", "frames 3", "click InputView OnEvent_NoClick");
        Assert.Equal("Snap Canceled.", app.Toast);
        string userDir = Path.Combine(app.Dir, "A00001_Zed");
        Assert.Equal(new[] { "pose.png", "user.json" }, Directory.GetFiles(userDir).Select(Path.GetFileName).OrderBy(f => f));
        Assert.Empty(Directory.GetFiles(app.Dir, "*.png"));
    }

    [Fact]
    public void J12_CameraTabShowsTheCameraAndTheAspectToggleIsSaved()
    {
        using var app = new App();
        // The plane's material is taken before any frame runs, so the test can watch its
        // mainTexture change.
        Material plane = app.Scene.camController.plane.GetComponent<Renderer>().material;
        app.Run("frames 2", "click SmartMat OnEvent_ToolCameraClick", "frames 2");
        // The camera tab puts a playing WebCamTexture on the plane, and leaving the tab puts back
        // the texture named planeTexture.
        Assert.True(Assert.IsType<WebCamTexture>(plane.mainTexture).isPlaying);
        app.Run("click SmartMat OnEvent_ToolCameraClick", "frames 1");
        Assert.Equal("planeTexture", plane.mainTexture.name);
        // Each aspect click flips the flag, writes it to systemConfig.json at once, and switches
        // the label between 4:3 and 16:9.
        app.Run("click SmartMat OnEvent_AnalCameraAspectRatioClick");
        Assert.Contains("\"isCameraAspectRatio4Over3\": true", File.ReadAllText(Path.Combine(app.Dir, "systemConfig.json")));
        Assert.Equal("4:3", app.Text("analCameraAspectRatioLabel"));
        app.Run("click SmartMat OnEvent_AnalCameraAspectRatioClick");
        Assert.Equal("16:9", app.Text("analCameraAspectRatioLabel"));
    }

    [Fact]
    public void J17_SettingsToggleAlertsAndVerticalModeAndOpenTheGuide()
    {
        using var app = new App();
        // Mode 0 swaps the main settings page for the sound page, and item 3 of the sound page
        // returns to the main page.
        app.Run("frames 2", "click SmartMat OnEvent_ToolSettingClick", "click SmartMat OnEvent_SettingMainModeClick 0");
        Assert.True(app.Active("settingSoundRoot"));
        Assert.False(app.Active("settingMainRoot"));
        // Items 0 and 2 turn the system and cog alerts off while balance stays on, so each of
        // these alerts starts on.
        app.Run("click SmartMat OnEvent_SettingSoundItemClick 0", "click SmartMat OnEvent_SettingSoundItemClick 2");
        Assert.Equal("System Alert : OFF", app.Text("settingSoundSystemText"));
        Assert.Equal("Balance Alert : ON", app.Text("settingSoundBalanceText"));
        Assert.Equal("Cog Alert : OFF", app.Text("settingSoundCogText"));
        app.Run("click SmartMat OnEvent_SettingSoundItemClick 3");
        Assert.True(app.Active("settingMainRoot"));
        // Modes 1 and 2 turn on vertical display for balance and COG. Mode 3 opens the guide page,
        // which shows in the log as an OpenURL line.
        app.Run("click SmartMat OnEvent_SettingMainModeClick 1", "click SmartMat OnEvent_SettingMainModeClick 2");
        Assert.Equal("Balance Vertical : ON", app.Text("settingBalanceIsVerticalText"));
        Assert.Equal("COG Vertical : ON", app.Text("settingCogIsVerticalText"));
        Assert.Contains("[OpenURL] https://example.com/guide", app.Run("click SmartMat OnEvent_SettingMainModeClick 3"));

        // A vertical balance play swaps sensors 2,3 with 4,5: at the top-left corner the right
        // foot's first sensor reads 0 and the left foot's third takes its value.
        app.Connect();
        app.Run("mouse 0 1280", "click SmartMat OnEvent_ToolBalanceClick", "click SmartMat OnEvent_PlayClick 0", "frames 160");
        // anchorMax.y is the bar's fill. A value of 0 on the right foot's first bar and above 0 on
        // the left foot's third bar show the swap described above.
        Assert.Equal(0, app.Mat.balanceRtBars[0].rectTransform.anchorMax.y);
        Assert.True(app.Mat.balanceLtBars[2].rectTransform.anchorMax.y > 0);
    }

    [Fact]
    public void J18_SummaryShowsFourPanelsAndHelpShowsOverTheMainView()
    {
        using var app = new App();
        app.Connect();
        // The user tool opens the summary, which lays out the first four fragment roots at 520 by
        // 520 and keeps the camera fragment hidden.
        app.Run("click SmartMat OnEvent_ToolUserClick");
        Assert.Equal(Frag.Summary, app.Mat.currFrag);
        Assert.All(app.Mat.fragRoots.Take(4), r => Assert.Equal(new Vector2(520, 520), ((RectTransform)r.transform).sizeDelta));
        Assert.False(app.Mat.fragRoots[(int)Frag.Camera].activeSelf);
        // Help hides the main canvas while it shows, and its close button brings the canvas back.
        app.Run("click SmartMat OnEvent_AnalHelpClick");
        Assert.True(app.Active("HelpView"));
        Assert.False(app.Active("CanvasMain"));
        app.Run("click HelpView OnEvent_CloseClick");
        Assert.False(app.Active("HelpView"));
        Assert.True(app.Active("CanvasMain"));
    }

    [Fact]
    public void J19_WebViewLoadsTheUrlRunsTheLinkScriptAndIsReused()
    {
        using var app = new App();
        // The first open logs the web view's load of the URL, a loaded callback for that URL, and
        // the script that prefixes each link's href with unity:.
        string log = app.Run("click WebViewOpener Open https://example.com/a");
        Assert.Contains("[WebView] LoadURL https://example.com/a", log);
        Assert.Contains("CallOnLoaded[https://example.com/a]", log);
        Assert.Contains("elements[i].href = 'unity:' + elements[i].href;", log);
        // A second open loads the new URL without a fresh Init and leaves a single WebViewObject
        // in the scene.
        log = app.Run("click WebViewOpener Open https://example.com/b");
        Assert.DoesNotContain("[WebView] Init", log);
        Assert.Contains("[WebView] LoadURL https://example.com/b", log);
        Assert.Single(Engine.Objects, o => o.name == "WebViewObject");
    }

    [Fact]
    public void J20_BackKeyQuitsThroughTheDeviceBridgeUnlessIgnored()
    {
        using var app = new App();
        // The ~ prefix calls the IsIgnoreCurrentBackKey setter on Interop. With it set to true,
        // the first escape does not quit.
        app.Run("frames 2", "click ~Interop set_IsIgnoreCurrentBackKey true", "key escape", "frames 5");
        Assert.False(Engine.HasQuit);
        // Twenty frames later, a second escape goes through ExitApplication and quits, so the
        // ignore did not cover this press.
        string log = app.Run("frames 20", "key escape", "frames 3");
        Assert.Contains("ExitApplication()", log);
        Assert.True(Engine.HasQuit);
    }

    [Fact]
    public void J21_ToastShowsAndGoesAndTheInputDialogAnswersItsCaller()
    {
        using var app = new App();
        // After ten frames the toast shows its text. RunUntil then waits up to 200 steps for it to
        // hide by itself, and Hide closes a new toast at once.
        app.Run("click Toast Show hello", "frames 10");
        Assert.True(app.Active("Toast"));
        Assert.Equal("hello", app.Toast);
        app.RunUntil(() => !app.Active("Toast"), 200);
        app.Run("click Toast Show again", "click Toast Hide");
        Assert.False(app.Active("Toast"));

        bool? yes = null;
        string answer = null;
        // Show fills the field with the start text. On a yes answer the callback gets true and the
        // typed text and the dialog root hides; on the no button the callback gets false.
        app.Scene.inputView.Show("Title", "start", (y, text) => { yes = y; answer = text; });
        Assert.Equal("start", app.Get<InputField>("input").text);
        app.Answer("typed");
        Assert.True(yes);
        Assert.Equal("typed", answer);
        Assert.False(app.Active("root"));
        app.Scene.inputView.Show("Title", "start", (y, text) => yes = y);
        app.Run("click InputView OnEvent_NoClick");
        Assert.False(yes);
    }
}
