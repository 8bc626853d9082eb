/*
 * Checks the program's lower-level rules through its static Session, Util, pool and encoder types,
 * and through the App harness where a scene is needed. Tests that touch files or the scene open an
 * App in a using block, which gives each test its own directory in app.Dir and disposes it at the
 * end. The date, frame-name, pool and bitmap checks run without an App. Measurement checks drive
 * the scene with scripted mouse positions, clicks and frame counts, then read labels back through
 * app.Text and sample counts through MeasureJobTests.Count.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The rules the jobs rest on: users, record files, helpers (J22), pools, bitmaps and the measures' rules.</summary>
public class RuleTests
{
    [Fact]
    public void J22_HelpersLoadAPngAtItsOwnSizeAndMakeTheTestUserOnce()
    {
        using var app = new App();
        // The screen is shrunk to 30 by 20 so the capture's size differs from the 2 by 2 passed
        // below. The finally puts back 720 by 1280 so later steps in the same app see the usual
        // screen even if the capture throws.
        Screen.width = 30;
        Screen.height = 20;
        try
        {
            Application.CaptureScreenshot("shot.png");
        }
        finally
        {
            Screen.width = 720;
            Screen.height = 1280;
        }
        // The expected 30 by 20 shows the loaded file keeps its own size rather than taking the
        // width and height arguments. A missing file gives null rather than an exception.
        Texture2D tex = Util.GetTextureFromFile(Path.Combine(app.Dir, "shot.png"), 2, 2);
        Assert.Equal((30, 20), (tex.width, tex.height));
        Assert.Null(Util.GetTextureFromFile(Path.Combine(app.Dir, "none.png"), 2, 2));

        app.Run("frames 2");
        Session.MakeTestUser();
        Assert.Equal("TEST_USER_NAME", Session.usersByRegId["A00001"].name);
        // A second call must throw an ArgumentException and leave usersSorted with one entry, so
        // the test user is made only once.
        Assert.ThrowsAny<ArgumentException>(() => Session.MakeTestUser());
        Assert.Single(Session.usersSorted);
    }

    [Fact]
    public void UsersSaveAndLoadSortedByNameThenRegIdSkippingFoldersWithoutAUser()
    {
        using var app = new App();
        Session.LoadAllUsers();
        Assert.True(Session.SaveUser(new UserSchema { regId = "A00003", name = "Bea", pass = "1" }));
        Assert.True(Session.SaveUser(new UserSchema { regId = "A00001", name = "Cid", pass = "1" }));
        Assert.True(Session.SaveUser(new UserSchema { regId = "A00002", name = "Bea", pass = "1" }));
        // An empty name is refused, and no folder named from the regId and the empty name is left
        // behind.
        Assert.False(Session.SaveUser(new UserSchema { regId = "A00004", name = "" }));
        Assert.False(Directory.Exists(Path.Combine(app.Dir, "A00004_")));
        // Both folders look like user folders by name, but one has no user.json and the other has
        // a user.json without a name; neither may appear after reloading.
        Directory.CreateDirectory(Path.Combine(app.Dir, "A00005_Empty"));
        Directory.CreateDirectory(Path.Combine(app.Dir, "A00006_NoName"));
        File.WriteAllText(Path.Combine(app.Dir, "A00006_NoName", "user.json"), "{\"regId\": \"A00006\"}");

        Session.LoadAllUsers();
        // Sorting is by name, then by regId. The two users named Bea come first in regId order,
        // A00002 before A00003, and Cid comes last even though its regId is smallest.
        Assert.Equal(new[] { "A00002", "A00003", "A00001" }, Session.usersSorted.Select(u => u.regId));
        Assert.Equal(3, Session.usersByRegId.Count);
    }

    [Fact]
    public void OnlyFrameNumberedBitmapsAreRecordFrames()
    {
        // A frame file needs "frame", exactly four digits and a .bmp ending, in any letter case
        // and after any folder path. Two digits, letters or another extension are refused.
        Assert.True(Session.IsCameraRecordFrameFile("/x/Record/frame0042.bmp"));
        Assert.True(Session.IsCameraRecordFrameFile("FRAME0042.BMP"));
        Assert.False(Session.IsCameraRecordFrameFile("frame42.bmp"));
        Assert.False(Session.IsCameraRecordFrameFile("frameABCD.bmp"));
        Assert.False(Session.IsCameraRecordFrameFile("frame0042.png"));
    }

    [Fact]
    public void DateHelpersAndUiSwitch()
    {
        // A Sunday afternoon with 7 ms lets each helper show what it keeps. The week starts drop
        // the time, the short texts use a two-digit year, month and day, and only the Ms variant
        // keeps the milliseconds.
        var sunday = new DateTime(2024, 3, 10, 15, 30, 45, 7);
        // With Monday as the first day, a Sunday belongs to the week that began six days earlier;
        // with Sunday as the first day, it is its own week start.
        Assert.Equal(new DateTime(2024, 3, 4), Util.StartOfWeek(sunday, DayOfWeek.Monday));
        Assert.Equal(new DateTime(2024, 3, 10), Util.StartOfWeek(sunday, DayOfWeek.Sunday));
        Assert.Equal("240310", Util.GetShortDateOnlyText(sunday));
        Assert.Equal("240310-153045", Util.GetShortDateTimeText(sunday, "-"));
        Assert.Equal("240310153045.007", Util.GetShortDateTimeWithMsText(sunday));
        long ms = Util.GetUtcMillisecondsFromLocalTime(sunday);
        // The UTC millisecond value must round-trip to the same local time, milliseconds included,
        // and must format the same as the DateTime it came from.
        Assert.Equal(sunday, Util.GetLocalTimeFromUtcMilliseconds(ms));
        Assert.Equal("240310-153045", Util.GetShortDateTimeText(ms, "-"));

        using var app = new App();
        var configs = Enumerable.Range(0, 3).Select(i => new ActivateConfig
        {
            activeObjects = new[] { new GameObject("a" + i) },
            grayedObjects = new[] { new GameObject("g" + i) },
        }).ToArray();
        // Index 1 turns on only config 1's active objects and turns on the grayed objects of every
        // other config. An index past the end, 5 here, leaves no active object on.
        Util.UiSwitch(configs, 1);
        Assert.Equal(new[] { false, true, false }, configs.Select(c => c.activeObjects[0].activeSelf));
        Assert.Equal(new[] { true, false, true }, configs.Select(c => c.grayedObjects[0].activeSelf));
        Util.UiSwitch(configs, 5);
        Assert.All(configs, c => Assert.False(c.activeObjects[0].activeSelf));
    }

    [Fact]
    public void RingPoolsHoldTheirCapacityAndDropTheOldestWhenFull()
    {
        // Four adds into three slots drop the first item, so the pops yield 2, 3 and 4 in adding
        // order, then null once the pool is empty.
        var ring = new RingPool(3);
        for (int i = 1; i <= 4; i++)
            ring.Add(i);
        Assert.Equal(3, ring.Size());
        Assert.Equal(new object[] { 2, 3, 4, null }, new[] { ring.Pop(), ring.Pop(), ring.Pop(), ring.Pop() });
        var one = new RingPool(1);
        one.Add(5);
        Assert.Equal(5, one.Pop());

        var slots = new object[] { "s0", "s1", "s2" };
        // The reuse pool hands out the given slot objects in order. After three adds into three
        // slots, the test expects Size 2 and a Pop of s1, so s0 has been pushed out as the oldest.
        var reuse = new ReuseRingPool(slots);
        Assert.Equal(new object[] { "s0", "s1", "s2" }, new[] { reuse.Add(), reuse.Add(), reuse.Add() });
        Assert.Equal(2, reuse.Size());
        Assert.Equal("s1", reuse.Pop());
    }

    [Fact]
    public void BitmapsAreWrittenAndReadBackOpaque()
    {
        var pixels = new[] { new Color32(1, 2, 3, 0), new Color32(250, 128, 0, 9), new Color32(9, 8, 7, 6), new Color32(0, 0, 255, 255) };
        byte[] bmp = BitmapEncoder.WriteBitmap(2, 2, pixels);
        // The 70 bytes are a 54-byte header plus 2 by 2 pixels at 4 bytes each. When read back,
        // every alpha comes out 255 whatever was written.
        Assert.Equal(70, bmp.Length);
        int w, h;
        BitmapEncoder.GetBitmapInfo(bmp, out w, out h);
        Assert.Equal((2, 2), (w, h));
        Assert.Equal(pixels.Select(p => new Color32(p.r, p.g, p.b, 255)), BitmapEncoder.GetBitmapPixels32bpp(bmp, w, h));

        byte[] fromFloat = BitmapEncoder.WriteBitmap(1, 1, new[] { new Color(1, 0.5f, 0) });
        // Float channels become bytes in blue, green, red order with alpha 255, so 0.5 gives 128.
        // Three raw bytes are taken as red, green and blue and stored reversed the same way, so
        // 10, 20, 30 becomes 30, 20, 10, 255.
        Assert.Equal(new byte[] { 0, 128, 255, 255 }, fromFloat.Skip(54));
        byte[] fromBytes = BitmapEncoder.WriteBitmap(1, 1, new byte[] { 10, 20, 30 });
        Assert.Equal(new byte[] { 30, 20, 10, 255 }, fromBytes.Skip(54));
    }

    [Fact]
    public void BalanceThresholdStepsWrapAndResetAndCountOnlySamplesPastIt()
    {
        using var app = new App();
        app.Connect();
        // Eleven clicks with argument 0 step through the ten thresholds from 3 to 50 and then wrap
        // back to 0.
        var steps = Enumerable.Range(0, 11).Select(_ => { app.Run("click SmartMat OnEvent_BalanceThresholdClick 0", "frames 1"); return app.Text("balanceHandValue"); });
        Assert.Equal("3 5 7 10 15 20 25 30 40 50 0", string.Join(" ", steps));
        // Argument 1 steps down, so from 0 it wraps to 50; argument 2, used later, resets to 0.
        app.Run("click SmartMat OnEvent_BalanceThresholdClick 1", "frames 1");
        Assert.Equal("50", app.Text("balanceHandValue"));

        // Along the top edge the imbalance is (4x/720 - 2)/3: 25% at x=225, 67% at x=0.
        app.Run("mouse 360 640", "click SmartMat OnEvent_ToolBalanceClick", "click SmartMat OnEvent_PlayClick 0", "frames 160");
        // Against the 50% threshold set above, 25% at x=225 counts no sample and shows no warning,
        // while 67% at x=0 counts every one of the 30 frames.
        app.Run("mouse 225 1280", "frames 30");
        Assert.Equal(0, MeasureJobTests.Count(app));
        Assert.False(app.Mat.balanceWarningBgs[0].activeSelf);
        app.Run("mouse 0 1280", "frames 30");
        Assert.Equal(30, MeasureJobTests.Count(app));
        // With the threshold reset to 0, the count stays at 30 and the warning stays hidden, so a
        // zero threshold counts nothing.
        app.Run("click SmartMat OnEvent_BalanceThresholdClick 2", "frames 30");
        Assert.Equal("0", app.Text("balanceHandValue"));
        Assert.Equal(30, MeasureJobTests.Count(app));
        Assert.False(app.Mat.balanceWarningBgs[0].activeSelf);
    }

    [Fact]
    public void CogZoneStepsByTwoAndStopsAtPlusMinus100()
    {
        using var app = new App();
        app.Run("frames 2", "click SmartMat OnEvent_ToolCogClick");
        // Sixty rounds of 2 would reach 120, so the 100 and -100 show where the steps stop. The
        // other two zone values read -10 and 10, and the config keeps zoneX2 at 100.
        for (int i = 0; i < 60; i++)
            app.Run("click SmartMat OnEvent_CogZoneClick 2", "click SmartMat OnEvent_CogZoneClick 5");
        Assert.Equal("-10 100 -100 10", string.Join(" ", app.Mat.cogZoneValues.Select(t => t.text)));
        Assert.Equal(100, Session.cogConfigBundle.zoneX2);
    }

    [Fact]
    public void DistributionGradesGrowByOneEvery5PointsOverTheReference()
    {
        // At (270, 1280) the parts read Lt 58.3, 1st 27.1, 5th 31.3, heel 0; Rt 41.7, 22.9, 18.8, 0.
        using App app = MeasureJobTests.Measure("mouse 270 1280");
        // The left part's mean less its difference gives a reference of 50. Being 8.3 over that
        // reference puts it in the second 5-point band, grade 2. The 0.6 tolerance allows for the
        // labels' rounding.
        Assert.Equal("2 4 4 1 1 2 2 1", string.Join(" ", app.Mat.analDisGrades.Select(t => t.text)));
        Assert.Equal(58.3f, float.Parse(app.Text("analDisMvs[0]")), 0.6f);
        Assert.Equal(8.3f, float.Parse(app.Text("analDisDvs[0]")), 0.6f);
    }

    [Fact]
    public void PointingGradesStepAt1And3And5Cm()
    {
        using var app = new App();
        app.OpenAnalyze("OnEvent_AnalPointingClick");
        Vector2[] points = Session.analyzePointing.points;
        points[2] = new Vector2(100, 150);
        var grades = new[] { 155, 165, 175, 176, 145 }.Select(y =>
        {
            // Lines 1-4 and 2-5 stand upright, 5 px a cm: their difference is (y - 150) / 5 cm.
            points[1] = new Vector2(-100, y);
            app.Run("click SmartMat OnEvent_AnalPointingClick", "click SmartMat OnEvent_AnalResultClick", "frames 1");
            return app.Text("analPointingMvs[0]") + "=" + app.Text("analPointingGrades[0]");
        });
        // 1.0 cm gives grade 1, 3.0 gives grade 2, 5.0 gives grade 3 and 5.2 gives grade 4, so
        // each bound belongs to the lower grade. -1.0 also grades 1, so the sign does not raise
        // the grade.
        Assert.Equal("1.0=1 3.0=2 5.0=3 5.2=4 -1.0=1", string.Join(" ", grades));
    }

    [Fact]
    public void OnlyARecordingStopsItselfAfter15Seconds()
    {
        using var app = new App();
        app.Connect();
        // The 950 frames run the balance recording past its limit. Once it has stopped by itself,
        // the countdown reads :00 and the last slider label reads 16.0s.
        app.Run("click SmartMat OnEvent_ToolBalanceClick", "click SmartMat OnEvent_PlayClick 0", "frames 950");
        Assert.Equal(":00", app.Text("labelPlayForeTime"));
        Assert.Equal("16.0s", app.Text("labelSliderTimes[4]"));
    }
}
