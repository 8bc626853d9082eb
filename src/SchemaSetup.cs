using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class AnalyzeConfigSchema
{
    /// <summary>
    /// Zero means the length is not valid.
    /// </summary>
    public float horiLenCm;  // (참고) 0이면 무효를 의미
    public float vertLenCm;  // (참고) 0이면 무효를 의미
    /// <summary>
    /// Holds the coordinates of the 16 force measuring points.
    /// </summary>
    public Vector2[] points; // 16개의 힘 측정 지점 좌표
}

[Serializable]
public class BalanceConfigItemSchema
{
    public string name; // 화면에 표시되는 이름
    /// <summary>
    /// Chooses the check: 0 up, 1 down, 2 left, 3 right, 4 to 6 balance variants.
    /// </summary>
    public int func;    // 0 = 위, 1 = 아래, 2 = 왼쪽, 3 = 오른쪽, 4 = 밸런스, 5 = 보라매 밸런스, 6 = 기준대 밸런스
    public int threshold;
}

[Serializable]
public class BalanceConfigBundleSchema
{
    public List<BalanceConfigItemSchema> configs = new List<BalanceConfigItemSchema>();
}

[Serializable]
public class CogConfigItemSchema
{
    public string name; // 화면에 표시되는 이름
    /// <summary>
    /// 0 vertical, 1 horizontal, 2 and 3 diagonals, 4 free coordinates.
    /// </summary>
    public int func;    // 0 = 상하, 1 = 좌우, 2 = 대각선 \ 방향, 3 = 대각선 / 방향, 4 = 자유 좌표
    public float ratioByWeight = 1.2f; // 0 ~ 무한
    /// <summary>
    /// Zone margins are ratios from 0 to 1.0.
    /// </summary>
    public float zoneX1 = 0.1f; // 0 ~ 1.0
    public float zoneX2 = 0.1f; // 0 ~ 1.0
    public float zoneY1 = 0.1f; // 0 ~ 1.0
    public float zoneY2 = 0.1f; // 0 ~ 1.0
}

[Serializable]
public class CogConfigBundleSchema
{
    public List<CogConfigItemSchema> configs = new List<CogConfigItemSchema>();

    /// <summary>
    /// Ratio ranges from 0 without an upper bound; the zone bounds below are signed integers.
    /// </summary>
    public float ratioByWeight = 1.0f; // 0 ~ 무한
    public int zoneX1 = -10; // 사변

    public int zoneX2 = 10;  // 사변
    public int zoneY1 = -10; // 사변
    public int zoneY2 = 10;  // 사변
}
