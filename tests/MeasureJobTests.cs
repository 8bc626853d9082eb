/*
 * Each fact starts a fresh App, connects or logs in as its job needs, and drives it with typed
 * commands: mouse positions, button clicks and frame counts. It then reads back label texts,
 * SmartMat fields, Session state and files written into the app's data folder. The device readings
 * follow the mouse position, so moving the mouse is how a test shapes the load on the mat. Time
 * advances only through frames, at 0.02 s each, so frame counts convert straight into seconds.
 * Measure builds a shortened analyze run that returns its App still open, and the caller must
 * dispose it.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The measuring jobs J7-J11 and J13-J16 of JOBS.md. The device is Interop's no-device branch:
/// at the screen's centre (360, 640) all 8 sensors are equal; at the top-left corner (0, 1280)
/// they read about [1, 2/3, 0, 0 | 1/3, 0, 0, 0] of one edge value.
/// </summary>
public class MeasureJobTests
{
    /// <summary>
    /// Parses a label's text as a float, so a label holding a non-number such as "n/a" throws
    /// FormatException and fails the test.
    /// </summary>
    static float F(App app, string text) { return float.Parse(app.Text(text)); }

    /// <summary>
    /// Reads the leading number of the balance control label, i.e. everything before its first
    /// space.
    /// </summary>
    internal static int Count(App app) { return int.Parse(app.Text("balanceControls[0].text").Split(' ')[0]); }

    [Fact]
    public void J7_BalanceCountsDownThenShowsTotalsAndWarnsPastTheThreshold()
    {
        using var app = new App();
        app.Connect();
        // At the centre all sensors are equal. 140 frames are 2.8 s, and the toast still reads
        // Ready at that point.
        string log = app.Run("mouse 360 640", "click SmartMat OnEvent_ToolBalanceClick", "click SmartMat OnEvent_PlayClick 0", "frames 140");
        Assert.Equal("Ready...", app.Toast);
        Assert.Contains("[sound] audioReady", log);
        // 20 more frames bring the run to 3.2 s after play, by which time the toast has changed to
        // Start.
        app.Run("frames 20");
        Assert.Equal("Start", app.Toast);
        Assert.Equal(app.Text("balanceSideTotals[0]"), app.Text("balanceSideTotals[1]"));
        Assert.True(F(app, "balanceGraphTopValues[0]") > 5);

        app.Run("click SmartMat OnEvent_BalanceThresholdClick 0");
        // At the top-left corner the left foot reads 1 + 2/3 and the right reads 1/3 of the edge
        // value, so left's share is (5/3) / 2 ≈ 0.83, inside the 0.80–0.87 range.
        log = app.Run("mouse 0 1280", "frames 60");
        float lt = F(app, "balanceGraphTopValues[0]"), rt = F(app, "balanceGraphTopValues[1]");
        Assert.InRange(lt / (lt + rt), 0.80f, 0.87f);
        // The third graph value is the left-minus-right difference; the tolerance absorbs rounding
        // in the displayed texts.
        Assert.Equal(lt - rt, F(app, "balanceGraphTopValues[2]"), 0.11f);
        Assert.Equal("3", app.Text("balanceHandValue"));
        Assert.True(app.Mat.balanceWarningBgs[0].activeSelf);
        Assert.False(app.Mat.balanceWarningBgs[1].activeSelf);
        Assert.Contains("[sound] audioWarning", log);
        Assert.Equal(60, Count(app));

        // Control 1 switches the balance graph off and hides its panel; a second PlayClick 0 stops
        // the run.
        app.Run("click SmartMat OnEvent_BalanceControlClick 1");
        Assert.Equal("Graph: OFF", app.Toast);
        Assert.False(app.Active("switchByBalanceGraphActive.activeObjects[0]"));
        app.Run("click SmartMat OnEvent_PlayClick 0");
        Assert.Equal("Stop", app.Toast);
    }

    [Fact]
    public void J8_CogZoneRotationMovementAndWarningOutsideTheZone()
    {
        using var app = new App();
        app.Connect();
        app.Run("mouse 360 640", "click SmartMat OnEvent_ToolCogClick", "click SmartMat OnEvent_CogZoneClick 1", "click SmartMat OnEvent_CogZoneClick 6");
        Assert.Equal("-12 10 -10 12", string.Join(" ", app.Mat.cogZoneValues.Select(t => t.text)));
        app.Run("click SmartMat OnEvent_CogGraphClick");
        Assert.Equal("Graph rotation", app.Toast);
        Assert.Equal("Lt Rt ", string.Join(" ", app.Mat.cogTrackNames.Select(t => t.text)));
        // 170 frames are 3.4 s, enough to pass the start countdown before the still reading is
        // taken.
        app.Run("click SmartMat OnEvent_CogGraphClick", "click SmartMat OnEvent_CogGraphClick", "click SmartMat OnEvent_PlayClick 0", "frames 170");
        float still = F(app, "cogControls[0].text");
        // Sweeping from one corner to the opposite one within 20 frames must raise the first COG
        // control value by over 100 and leave the zone, which shows the outside warning and plays
        // its sound.
        string log = app.Run("mouse 0 1280", "frames 10", "mouse 720 0", "frames 10");
        Assert.True(F(app, "cogControls[0].text") > still + 100);
        Assert.True(app.Active("cogSwitchByOutside.activeObjects[0]"));
        Assert.Contains("[sound] audioWarning", log);
    }

    [Fact]
    public void J9_DistributionShowsPartsLiveAndTheRecordingsAveragesPerFoot()
    {
        using var app = new App();
        app.Connect();
        // PlayClick 1 starts a recording; the averages stay "n/a" until one has finished.
        app.Run("mouse 0 1280", "click SmartMat OnEvent_ToolDistrClick", "click SmartMat OnEvent_PlayClick 1", "frames 200");
        Assert.All(app.Mat.disAnalysisAvgValues, t => Assert.Equal("n/a", t.text));
        // Percentages are of the total of all 8 sensors, 1 + 2/3 + 1/3 = 2: left parts 1/2 = 50
        // and (2/3)/2 = 33, with the fourth label being the foot's sum, 83. The right foot gets
        // 17, 0, 0 and 17.
        Assert.Equal("50 33 0 83", string.Join(" ", app.Mat.distrLabelLtValues.Take(4).Select(t => t.text)));
        Assert.Equal("17 0 0 17", string.Join(" ", app.Mat.distrLabelRtValues.Take(4).Select(t => t.text)));
        app.Run("click SmartMat OnEvent_DistrValueModeClick", "frames 1");
        Assert.Matches(@"^Total\n\d+\.\d\nkg$", app.Text("distrLabelTotal"));
        // In value mode the first left part is 50% of the load, so it should be half the total in
        // kg.
        Assert.Equal(F(app, "distrLabelLtValues[0]") * 2, float.Parse(app.Text("distrLabelTotal").Split('\n')[1]), 0.3f);
        // Back in percent mode, the mouse is moved to the bottom-right corner so the live labels
        // differ from the corner readings before they are snapshotted.
        app.Run("click SmartMat OnEvent_DistrPercentModeClick", "mouse 720 0", "frames 1");
        string[] live = app.Mat.distrLabelLtValues.Concat(app.Mat.distrLabelRtValues).Select(t => t.text).ToArray();

        // The recording ends and asks for a movie name; No declines the export and leaves the
        // averages computed.
        app.RunUntil(() => app.Text("labelTitle") == "Enter file name for movie..");
        app.Run("click InputView OnEvent_NoClick");
        float[] avg = app.Mat.disAnalysisAvgValues.Select(t => float.Parse(t.text)).ToArray();
        string[] after = app.Mat.distrLabelLtValues.Concat(app.Mat.distrLabelRtValues).Select(t => t.text).ToArray();
        // Each foot has 8 labels: indices 0–3 of each are live and must be unchanged, while 4–7
        // now hold the recording's averages.
        Assert.Equal(live.Where((t, k) => k % 8 < 4), after.Where((t, k) => k % 8 < 4));
        int[] avgLabels = after.Where((t, k) => k % 8 >= 4).Select(int.Parse).ToArray();
        // Each average label is that part's share of both feet's average sums (avg[3] + avg[7]),
        // in percent, within 1 point.
        for (int i = 0; i < 8; i++)
            Assert.Equal(avg[i] * 100 / (avg[3] + avg[7]), avgLabels[i], 1f);
        // Index 3 of each foot is the sum of its three parts, within rounding.
        Assert.Equal(avg[0] + avg[1] + avg[2], avg[3], 0.15f);
        Assert.Equal(avg[4] + avg[5] + avg[6], avg[7], 0.15f);
        // Part 0 of the right foot reads a third of the left's at the corner, and the right's part
        // 1 stays at zero.
        Assert.Equal(avg[0] / 3, avg[4], 0.5f);
        Assert.Equal(0, avg[5]);
    }

    [Fact]
    public void J10_RecordingStopsAfter15sBuildsTheReplayAndExportsIt()
    {
        using var app = new App();
        app.Connect();
        app.Run("click SmartMat OnEvent_ToolBalanceClick", "click SmartMat OnEvent_ReplaySaveClick");
        // Saving a replay before anything has been recorded gives this toast.
        Assert.Equal("Movie not exist or disk is busy.", app.Toast);
        // 890 frames are 17.8 s, yet no stop sound is heard.
        string log = app.Run("click SmartMat OnEvent_PlayClick 1", "frames 150", "frames 740");
        Assert.DoesNotContain("[sound] audioStop", log);
        app.RunUntil(() => app.Toast == "Building replay...", 20);
        // The recording is cut at 15.0 s.
        Assert.Equal("15.0s", app.Text("labelSliderTimes[4]"));
        app.RunUntil(() => app.Text("labelTitle") == "Enter file name for movie..");

        string[] frames = Directory.GetFiles(Path.Combine(app.Dir, "Record")).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        // 225 frames over 15 s is 15 frames a second, with zero-padded names from frame0000 to
        // frame0224, so ordinal sorting keeps their order.
        Assert.Equal(225, frames.Length);
        Assert.Equal("frame0224.bmp", frames.Last());
        using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(app.Dir, "RecordSequence", "saved.zip")))
            Assert.Equal(frames, zip.Entries.Select(e => e.Name).OrderBy(f => f));
        // Answering the name dialog copies saved.zip to the given name in RecordSequence.
        app.Answer("myrec");
        Assert.Equal("Exported and copied to myrec.zip", app.Toast);
        Assert.True(File.Exists(Path.Combine(app.Dir, "RecordSequence", "myrec.zip")));

        // Slider 0 shows the first recorded frame and slider 1 the last; the shown texture must
        // match the bitmap file's 64×48 pixels exactly.
        foreach (var (slider, frame) in new[] { ("0", "frame0000.bmp"), ("1", "frame0224.bmp") })
        {
            app.Run("click SmartMat OnEvent_TrackSliderChange " + slider, "frames 1");
            byte[] bmp = File.ReadAllBytes(Path.Combine(app.Dir, "Record", frame));
            var shown = (Texture2D)app.Mat.camReplayImage.texture;
            Assert.Equal(BitmapEncoder.GetBitmapPixels32bpp(bmp, 64, 48), shown.GetPixels32());
        }
    }

    [Fact]
    public void J11_ForeTimerTrackSliderAndRawGraphMode()
    {
        using var app = new App();
        // The fore-timer dialog opens showing 3.0.
        app.Run("frames 2", "click SmartMat OnEvent_ForeTimerClick");
        Assert.Equal("3.0", app.Get<InputField>("input").text);
        app.Answer("1");
        app.Run("frames 1");
        Assert.Equal(":01", app.Text("labelPlayForeTime"));
        app.Run("click SmartMat OnEvent_ForeTimerClick");
        // A non-numeric answer leaves the earlier value of ":01" in place.
        app.Answer("soon");
        app.Run("frames 1");
        Assert.Equal(":01", app.Text("labelPlayForeTime"));

        // Three clicks step the raw graph through modes 0, 1 and 2 and wrap back to mode 0.
        for (int mode = 0; mode < 3; mode++)
        {
            Assert.Equal(new[] { mode == 0, mode == 1, mode == 2 }, app.Mat.switchByRawGraphMode.Select(c => c.activeObjects[0].activeSelf));
            app.Run("click SmartMat OnEvent_RawGraphModeClick");
        }
        Assert.True(app.Mat.switchByRawGraphMode[0].activeObjects[0].activeSelf);

        app.Connect();
        // 100 frames are 2 s of play. The slider end reading then allows a few frames' slack on
        // either side, and the midpoint should read about half of it.
        app.Run("click SmartMat OnEvent_PlayClick 0", "frames 100", "click SmartMat OnEvent_PlayClick 0");
        app.Run("click SmartMat OnEvent_TrackSliderChange 0", "frames 1");
        Assert.Equal("00:00", app.Text("labelPlayKeepTime"));
        app.Run("click SmartMat OnEvent_TrackSliderChange 1", "frames 1");
        int end = int.Parse(app.Text("labelPlayKeepTime").Replace(":", ""));
        Assert.InRange(end, 90, 102);
        app.Run("click SmartMat OnEvent_TrackSliderChange 0.5", "frames 1");
        Assert.Equal(0.5f, app.Mat.trackSlider.value, 0.02f);
        Assert.InRange(int.Parse(app.Text("labelPlayKeepTime").Replace(":", "")), end / 2 - 2, end / 2 + 2);
    }

    [Fact]
    public void J13_AnalyzeNeedsLoginThenStepsThroughTheStandPhasesAndOpensPointing()
    {
        using var app = new App();
        // Analyze is refused until a user has logged in.
        app.Run("frames 2", "click SmartMat OnEvent_ToolAnalyzeClick");
        Assert.Equal("Log-in before try this.", app.Toast);
        app.Login("Zed", "1");
        app.Connect();
        app.Run("mouse 360 640", "click SmartMat OnEvent_ToolAnalyzeClick", "click SmartMat OnEvent_PlayClick 0");
        app.RunUntil(() => app.Text("analStepNameLabel") == "Ready (Stand)");
        // The ready phase is first seen with 2.5–3 s left on it.
        Assert.InRange(F(app, "analStepTimeLabel"), 2.5f, 3f);
        // The point image stays empty until the first stand begins, and then holds a 64-pixel-wide
        // texture.
        Assert.Null(app.Mat.analPointImage.texture);
        app.RunUntil(() => app.Text("analStepNameLabel") == "Stand (eyes open)", 160);
        Assert.Equal(64, app.Mat.analPointImage.texture.width);
        app.Run("frames 100");
        // 100 frames are 2.0 s into the stand.
        Assert.Equal(12, F(app, "analStepTimeLabel"), 0.1f);
        app.RunUntil(() => app.Text("analStepNameLabel") == "Stand (eyes closed)", 700);
        // 690 frames, 13.8 s into the eyes-closed stand, produce no stop sound yet; 15 more frames
        // end the stand and open pointing.
        string log = app.Run("frames 690");
        Assert.DoesNotContain("[sound] audioStop", log);
        log = app.Run("frames 15");
        Assert.Contains("[sound] audioStop", log);
        Assert.True(app.Mat.switchByAnalyzeMode[(int)SmartMat.AnalyzeMode.Pointing].activeObjects[0].activeSelf);
    }

    [Fact]
    public void J14_PointingClickSelectsTheNearestPointAndADragMovesIt()
    {
        using var app = new App();
        app.OpenAnalyze("OnEvent_AnalPointingClick");
        // Point 4 stands at (-100, 50) from the screen's centre.
        app.Run("mouse 262 692 down", "frames 1", "mouse 262 692 up", "frames 1");
        // The drag moves the point by the mouse delta (40, 30), not onto the cursor: (-100, 50)
        // becomes (-60, 80). Point 0 stays where it was.
        app.Run("mouse 262 692 down", "frames 1", "mouse 302 722", "frames 1", "mouse 302 722 up", "frames 1");
        Assert.Equal(new Vector2(-60, 80), Session.analyzePointing.points[4]);
        Assert.Equal(new Vector2(-60, 80), app.Mat.analPointPoints[4].anchoredPosition);
        Assert.Equal(new Vector2(0, 200), Session.analyzePointing.points[0]);
        bool guide = app.Mat.analPointGuideBig.activeSelf;
        app.Run("click SmartMat OnEvent_AnalPointingGuildeClick");
        Assert.NotEqual(guide, app.Mat.analPointGuideBig.activeSelf);
        app.Run("click SmartMat OnEvent_AnalPointingCloseClick");
        Assert.True(app.Mat.switchByAnalyzeMode[(int)SmartMat.AnalyzeMode.Measure].activeObjects[0].activeSelf);
    }

    [Fact]
    public void J15_ReferenceConfigDragsZoomsPansAndIsSaved()
    {
        using var app = new App();
        app.OpenAnalyze("OnEvent_AnalConfigClick");
        Assert.Equal("90.00", app.Text("analConfigHoriLen"));
        // Reference point 0 stands at (-225, -600) from the screen's centre.
        app.Run("mouse 135 40 down", "frames 1", "mouse 155 40", "frames 1", "mouse 155 40 up", "frames 1");
        Assert.Equal(new Vector2(-205, -600), Session.analyzeConfig.points[0]);

        RectTransform image = app.Mat.analConfigImage.rectTransform;
        for (int i = 0; i < 10; i++)
            app.Run("click SmartMat OnEvent_AnalConfigZoomIn");
        // Ten zoom-ins end at scale 8.
        Assert.Equal(8, image.localScale.x);
        // A drag that starts away from any point pans the image by the mouse delta and leaves the
        // points where they are.
        app.Run("mouse 600 1000 down", "frames 1", "mouse 640 1040", "frames 1", "mouse 640 1040 up", "frames 1");
        Assert.Equal(new Vector2(40, 40), image.anchoredPosition);
        Assert.Equal(new Vector2(-205, -600), Session.analyzeConfig.points[0]);
        // Ten zoom-outs bring the scale back to 1.
        for (int i = 0; i < 10; i++)
            app.Run("click SmartMat OnEvent_AnalConfigZoomOut");
        Assert.Equal(Vector3.one, image.localScale);

        app.Run("click SmartMat OnEvent_AnalConfigBaseWidthClick");
        app.Answer("80.5");
        app.Run("click SmartMat OnEvent_AnalConfigBaseHeightClick");
        // "tall" is not a number, so the height keeps its 170.00.
        app.Answer("tall");
        Assert.Equal("80.50", app.Text("analConfigHoriLen"));
        Assert.Equal("170.00", app.Text("analConfigVertLen"));
        app.Run("click SmartMat OnEvent_AnalConfigCloseClick");
        Assert.Equal("Reference configuration saved.", app.Toast);
        // Closing writes analyzeConfig.json into the data folder, and reading it back checks the
        // width and the moved point.
        AnalyzeConfigSchema saved = JsonUtility.FromJson<AnalyzeConfigSchema>(File.ReadAllText(Path.Combine(app.Dir, "analyzeConfig.json")));
        Assert.Equal(80.5f, saved.horiLenCm);
        Assert.Equal(new Vector2(-205, -600), saved.points[0]);
    }

    /// <summary>A measure with short phases (ready 1 s, stands 2 s each), still during the first stand and moving in the second.</summary>
    internal static App Measure(string mouse)
    {
        var app = new App();
        // Written before the first frames, so the start reads the shortened phase lengths.
        File.WriteAllText(Path.Combine(app.Dir, "systemConfig.json"), "{\"test1Ready1Seconds\": 1, \"test1Stand1Seconds\": 2, \"test1Stand2Seconds\": 2}");
        app.Run("frames 2");
        app.Login("Zed", "1");
        app.Connect();
        app.Run(mouse, "click SmartMat OnEvent_ToolAnalyzeClick", "click SmartMat OnEvent_PlayClick 0");
        app.RunUntil(() => app.Text("analStepNameLabel") == "Stand (eyes closed)");
        // The mouse moves away for 30 frames and back for 30, 1.2 s of movement inside the 2 s
        // eyes-closed stand.
        app.Run("mouse 300 700", "frames 30", mouse, "frames 30");
        app.RunUntil(() => app.Text("analStepNameLabel") == "Completed", 100);
        app.Run("click SmartMat OnEvent_AnalResultClick");
        // Returned undisposed, so the caller owns disposal.
        return app;
    }

    [Fact]
    public void J16_ResultShowsTheUserAndValuesComputedFromTheRecordingAndPoints()
    {
        using App app = Measure("mouse 360 640");
        // The first user created gets id A00001, and with no gender set it shows Unknown.
        Assert.Equal("A00001 Zed Unknown", app.Text("analUserId") + " " + app.Text("analUserName") + " " + app.Text("analUserGender"));
        Assert.Matches(@"^\d{6}-\d{6}$", app.Text("analDate"));
        // With equal sensors each foot carries 50 split 12.5/12.5/25, the three parts summing to
        // the foot's share.
        Assert.Equal("50.0 12.5 12.5 25.0 50.0 12.5 12.5 25.0", string.Join(" ", app.Mat.analDisMvs.Select(t => t.text)));
        Assert.Equal("50.0 10.0 15.0 25.0 50.0 15.0 10.0 25.0", string.Join(" ", app.Mat.analDisRvs.Select(t => t.text)));
        Assert.All(app.Mat.analDisGrades, t => Assert.Equal("1", t.text));
        // Row 1 shows the two stand phases' 2.0 s each. In row 0, stand 2 (with the movement) must
        // read more than 10 above the still stand 1.
        Assert.Equal("2.0 2.0", app.Text("analCowV1s[1]") + " " + app.Text("analCowV2s[1]"));
        Assert.True(F(app, "analCowV2s[0]") > F(app, "analCowV1s[0]") + 10);
        // Reference 450 px over 90 cm and 850 px over 170 cm: 5 px a cm. Points 0 and 3 are 100 px apart.
        Assert.Equal("20.0", app.Text("analPointingVals[8]"));
        // The pointing grade for this measurement is 1.
        Assert.Equal("1", app.Text("analPointingGrades[0]"));
    }
}
