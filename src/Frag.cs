/*
 * Plain enumerations used as mode keys: Frag, two function selectors with matching members, and
 * SettingMode.
 */
using UnityEngine;

public enum Frag {
    User,
    Balance,
    Cog,
    Distr,
    Analyze,
    Camera,
    Setting,
    Summary,
}

public enum CogFunc {
    Element,
    SwitchDir
}

public enum BalanceFunc {
    Element,
    SwitchDir
}

public enum SettingMode {
    Sound,
    BalanceItems,
    CogItems,
    Guide,
}
