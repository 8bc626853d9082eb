/*
 * Static helpers for a Unity game: converting between epoch milliseconds and local DateTime
 * values, building compact date and time strings, reading the calling method from the stack for
 * logging, toggling groups of UI objects on and off, and loading a texture from disk. The
 * millisecond text overloads first convert through GetLocalTimeFromUtcMilliseconds, so their
 * output is in local time. No state is shared, and the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

public class Util {
  public static readonly DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
  /// <summary>
  /// Counts ms from the Unix epoch in UTC, then converts the result to the machine's local time
  /// zone.
  /// </summary>
  public static DateTime GetLocalTimeFromUtcMilliseconds(long ms) {
    return unixEpoch.AddMilliseconds(ms).ToLocalTime();
  }
  public static long GetUtcMilliseconds() {
    return (long)(DateTime.UtcNow.Subtract(unixEpoch).TotalMilliseconds);
  }
  public static long GetUtcMillisecondsFromLocalTime(DateTime localTime) {
    return (long)(localTime.ToUniversalTime().Subtract(unixEpoch).TotalMilliseconds);
  }

  public const long oneDay = 24 * 60 * 60 * 1000L, oneWeek = 7 * oneDay;
  public static DateTime StartOfWeek(DateTime dt, DayOfWeek startOfWeek) {
    // Gives the number of days back to the week start. Adding 7 before the modulo keeps the value
    // from going negative. For example, a Sunday (0) with a Monday (1) start gives (7 - 1) % 7 = 6
    // days.
    int diff = (7 + (dt.DayOfWeek - startOfWeek)) % 7;
    // Date drops the time of day, so the result is midnight of the week's first day.
    return dt.AddDays(-1 * diff).Date;
  }
  public static string GetShortDateOnlyText(DateTime date) {
    // Uses a two-digit year offset from 2000, so 5 March 2024 becomes "240305".
    return string.Format("{0:00}{1:00}{2:00}", date.Year - 2000, date.Month, date.Day);
  }
  public static string GetShortDateOnlyText(long ms) {
    var date = GetLocalTimeFromUtcMilliseconds(ms);
    return GetShortDateOnlyText(date);
  }
  public static string GetShortDateTimeText(DateTime date, string dateAndTimeSplitter = "") {
    return string.Format(
      "{0:00}{1:00}{2:00}{3}{4:00}{5:00}{6:00}", date.Year -  2000, 
      date.Month, 
      date.Day, 
      dateAndTimeSplitter,
      date.Hour, date.Minute, date.Second
    );
  }
  public static string GetShortDateTimeText(long ms, string dateAndTimeSplitter = "") {
    var date = GetLocalTimeFromUtcMilliseconds(ms);
    return GetShortDateTimeText(date, dateAndTimeSplitter);
  }

  public static string GetShortDateTimeWithMsText(DateTime date, string dateAndTimeSplitter = "", string timeAnsMsSplitter = ".") {
    // With splitter "_" and the default ".", 14:30:07.042 on 5 March 2024 gives
    // "240305_143007.042".
    return string.Format(
      "{0:00}{1:00}{2:00}{3}{4:00}{5:00}{6:00}{7}{8:000}", date.Year -  2000, 
      date.Month, 
      date.Day, 
      dateAndTimeSplitter,
      date.Hour, date.Minute, date.Second,
      timeAnsMsSplitter,
      date.Millisecond
    );
  }
  // outputs local time
  public static string GetShortDateTimeWithMsText(long ms, string dateAndTimeSplitter = "", string timeAnsMsSplitter = ".") {
    var date = GetLocalTimeFromUtcMilliseconds(ms);
    return GetShortDateTimeWithMsText(date, dateAndTimeSplitter, timeAnsMsSplitter);
  }

  public static StackFrame GetCurrentStackFrame(int depth = 1) {
    var st = new StackTrace();
    // Frame 0 is this helper itself, so the default depth of 1 is the method that called it.
    var sf = st.GetFrame(depth);
    return sf;
  }
  public static MethodBase GetCurrentMethod(int depth = 1) {
    var st = new StackTrace();
    var sf = st.GetFrame(depth);
    return sf.GetMethod();
  }
  public static string GetCurrentMethodName(int depth = 1) {
    var st = new StackTrace();
    var sf = st.GetFrame(depth);
    var method = sf.GetMethod();

    return method.DeclaringType.Name + "." + method.Name;
  }
  public static void LogMethod(int depth = 1) {
    // Adds one to the depth to skip LogMethod's own frame, so the default logs LogMethod's caller.
    Debug.LogFormat("<color=blue><b>{0}()</b></color>", GetCurrentMethodName(depth + 1));
  }
  

 
  public static void UiActivate(ActivateConfig config, bool active) {
    for (int i = 0; i < config.activeObjects.Length; ++i) {
      // Active objects and grayed objects are always set to opposite states.
      config.activeObjects[i].SetActive(active);
    }
    for (int i = 0; i < config.grayedObjects.Length; ++i) {
      config.grayedObjects[i].SetActive(!active);
    }
  }
  public static void UiSwitch(ActivateConfig[] configs, int activeIndex) {
    for (int i = 0; i < configs.Length; ++i) {
      // An index outside the array deactivates every config, which shows all grayed objects.
      UiActivate(configs[i], i == activeIndex);
    }
  }
  public static void UiSwitchComplex(ActivateConfig[] configs, IList<int> activeIndices) {
    for (int i = 0; i < configs.Length; ++i) {
      // IndexOf is a linear search for each config, and duplicate indices have no extra effect.
      UiActivate(configs[i], activeIndices.IndexOf(i) >= 0);
    }
  }

  public static void SetActiveMultiple(IList<Component> compos, bool active, Component except = null) {
    if (compos == null) return;
    for (int i = 0; i < compos.Count; ++i) {
      // Unity's bool conversion skips destroyed or null entries, and the excepted entry keeps its
      // current state.
      if (compos[i] && compos[i] != except) {
        compos[i].gameObject.SetActive(active);
      }
    }
  }
  public static void SetActiveMultiple(IList<GameObject> gameObjects, bool active, GameObject except = null) {
    if (gameObjects == null) return;
    for (int i = 0; i < gameObjects.Count; ++i) {
      if (gameObjects[i] && gameObjects[i] != except) {
        gameObjects[i].SetActive(active);
      }
    }
  }

  public static Texture2D GetTextureFromFile(string imagePath, int w, int h) {
    Texture2D texture = null;
    try {
      if (File.Exists(imagePath)) {
        byte[] fileData = File.ReadAllBytes(imagePath);
        texture = new Texture2D(w, h) {filterMode = FilterMode.Trilinear};
        // LoadImage resizes the texture to the image's own size, so w and h only set the initial
        // allocation.
        texture.LoadImage(fileData);
        return texture;
      }
    } catch(Exception e) {
      Debug.LogException(e);
      if(texture) Object.Destroy(texture);
    }
    // Returns null when the file does not exist.
    return texture;
  }
}
