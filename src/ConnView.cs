/*
 * Drives the device-connection screen by polling the device status every frame. While
 * disconnected, it reloads the device list on a timer and redraws it; once a device is connected,
 * running or delayed, it swaps back to the main canvas.
 */
using UnityEngine;

public class ConnView : MonoBehaviour
{
    // component references

    public Canvas canvasMain;
    public Canvas canvasConnect;
    public DeviceList deviceList;

    // configurations

    public float refreshInterval = 0.5f;

    // runtime data

    float _remainSecsToRefresh;

    // unity event functions

    void OnEnable()
    {
        // Resetting the timer and refreshing at once shows the stored list as soon as the view
        // opens.
        _remainSecsToRefresh = refreshInterval;

        Refresh();
    }

    void Update()
    {
        Interop.DeviceStatus devStatus = Interop.Instance.CallGetDeviceStatus();

        switch(devStatus)
        {
            // The refresh timer is neither advanced nor reset while connecting.
            case Interop.DeviceStatus.Connecting:
                break;

            case Interop.DeviceStatus.Connected:
                OnEvent_CloseClick();
                break;

            case Interop.DeviceStatus.Running:
            case Interop.DeviceStatus.Delay:
                OnEvent_CloseClick();
                break;

            // After every refreshInterval seconds spent disconnected, 0.5 by default, the device
            // list is fetched again.
            default:
                _remainSecsToRefresh -= Time.deltaTime;
                
                if (_remainSecsToRefresh <= 0.0f)
                {
                    Session.devices = Interop.Instance.CallGetDeviceList();

                    _remainSecsToRefresh = refreshInterval;

                    Refresh();
                }

                break;
        }
    }

    // component interface

    public void OnEvent_DeviceClick(DeviceListElem elem)
    {
        Interop.DeviceStatus devStatus = Interop.Instance.CallGetDeviceStatus();

        // Clicks are ignored unless the device is disconnected.
        if (devStatus == Interop.DeviceStatus.Disconnected)
            Interop.Instance.CallConnect(elem.device.addr);
    }

    public void OnEvent_CloseClick()
    {
        canvasMain.gameObject.SetActive(true);
        canvasConnect.gameObject.SetActive(false);
    }

    public void Refresh()
    {
        deviceList.Refresh();
    }
}
