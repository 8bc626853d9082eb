/*
 * Serializable pair of GameObject arrays, one listed active, one listed grayed.
 */
using System;
using UnityEngine;

[Serializable]
public class ActivateConfig {
    public GameObject[] activeObjects;
    public GameObject[] grayedObjects;
}
