/*
 * Shows one device's name and address in two text labels; the list assigns device and then calls
 * Refresh.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeviceListElem : MonoBehaviour
{
    // component references

    public Text nameText;
    public Text addrText;

    // runtime data

    [HideInInspector]
    public DeviceSchema device;

    // component interface

    public void Refresh()
    {
        // With no device assigned, the labels keep their current text.
        if (device == null)
            return;

        nameText.text = device.name;
        addrText.text = device.addr;
    }

    // unity event functions

    void Start()
    {
    }

    void Update()
    {
    }
}
