/*
 * Serializable settings holding a camera aspect flag and per-phase durations in seconds for two
 * timed tests.
 */
using System;

[Serializable]
public class SystemConfigSchema {
    public bool isCameraAspectRatio4Over3;

    public int test1Ready1Seconds = 3;
    public int test1Stand1Seconds = 14;
    public int test1Stand2Seconds = 14;
    public int test1Ready2Seconds = 3;
    public int test1Squat1Seconds = 3;
    public int test1Squat2Seconds = 3;
    public int test1DistrSeconds = 3;
    /// <summary>
    /// Sums only the first ready and both stand phases, so defaults give 3 + 14 + 14 = 31.
    /// </summary>
    public int test1TotalSeconds { get { return test1Ready1Seconds + test1Stand1Seconds + test1Stand2Seconds; } }

    public int test2Ready1Seconds = 3;
    public int test2Still1Seconds = 7;
    public int test2PushUp1Seconds = 3;
    public int test2PushUp2Seconds = 3;
}
