using System.Collections;
using UnityEngine;

/// <summary>
/// Shows the live camera picture on a plane and flips it for mirror mode through the plane's
/// rotation.
/// </summary>
public class CamController : MonoBehaviour
{
    // component references

    public GameObject plane;

    // runtime data

    public Vector3 normalRotation;
    public Vector3 mirrorRotation;
    public int camDeviceIndex;

    // runtime data

    bool _isConnected = false;
    bool _isApplicationQuitting = false;
    bool _isMirrored = false;
    WebCamTexture _webCamTexture;
    Texture _oldTexture;

    // interface

    public bool IsConnected { get { return _isConnected; } }
    public WebCamTexture WebCamTexture { get { return _webCamTexture; } }
    /// <summary>
    /// Setting this rotates the plane at once, so the rotations chosen in Connect must already be
    /// set.
    /// </summary>
    public bool IsMirrored
    {
        get
        {
            return _isMirrored;
        }
        set
        {
            _isMirrored = value;
            plane.transform.rotation = Quaternion.Euler(_isMirrored ? mirrorRotation : normalRotation);
        }
    }

    // unity event functions

    void OnApplicationQuit()
    {
        Util.LogMethod();

        _isApplicationQuitting = true;
    }

    /// <summary>
    /// Picks the plane rotations for orientation and camera flip before the camera starts, so the
    /// first frame shows the right way up.
    /// </summary>
    public void Connect(bool landscape, bool isCameraVFlip)
    {
        Util.LogMethod();

        // 화면과 카메라의 방향에 따라 shader에서 사용할 회전을 설정한다.

        if (landscape)
        {
            // 보통은 카메라하고 같은 방향이라서 카메라 원상태일 때의 모습이 정회전, 그 반대가 역회전이지만
            // 도리어 반대 방향일 수가 있다. 예를 들어 갤럭시 탭10.1 LTE의 경우는 카메라가 거울로 비친 모습일 때가
            // 원래 모습이므로 다음 초기화를 거꾸로 적용해야 하는데, 이 경우는 VFlip이라는 말로 따로 조건을 만들었다. 

            if (!isCameraVFlip)
            {
                normalRotation = new Vector3(90.0f, 0.0f, 0.0f);
                mirrorRotation = new Vector3(90.0f, 180.0f, 0.0f);
            }
            else
            {
                normalRotation = new Vector3(-90.0f, 0.0f, 0.0f);
                mirrorRotation = new Vector3(-90.0f, 180.0f, 0.0f);
            }
        }
        else
        {
            if (!isCameraVFlip)
            {
                normalRotation = new Vector3(180.0f, 90, -90);
                mirrorRotation = new Vector3(180.0f, 90, 90);
            }
            else
            {
                normalRotation = new Vector3(180.0f, -90, 90);
                mirrorRotation = new Vector3(180.0f, -90, -90);
            }
        }

        // Applies the new rotation right away so the current mirror state stays in effect after
        // orientation changes.
        plane.transform.rotation = Quaternion.Euler(_isMirrored ? mirrorRotation : normalRotation);

        StartCoroutine(ConnectRoutine());
    }

    IEnumerator ConnectRoutine()
    {
        // 너무 자주 연결을 요청하지 않도록 이미 연결되어 있으면 복귀한다.

        if (_isConnected)
        {
            Debug.LogWarning("Already connected");

            yield break;
        }

        // 카메라 장치 권한을 요청한다.
        yield return Application.RequestUserAuthorization(UserAuthorization.WebCam);

        if (Application.HasUserAuthorization(UserAuthorization.WebCam))
        {
            // 시스템에서 카메라 장치 정보를 읽는다.

            WebCamDevice[] devices = WebCamTexture.devices;
            if (devices == null || devices.Length == 0)
            {
                Debug.LogError("No camera device found");

                yield break;
            }

            // 카메라가 여러개일 수도 있으므로 일단 첫번 째 것으로 선택한다(주로 전면 카메라).
            // cam02는 1번을 지정하여 후면 카메라를 사용하도록 지정한다.

            string deviceName;

            // An out-of-range index falls back to the first device and does not fail.
            if (camDeviceIndex < devices.Length)
                deviceName = devices[camDeviceIndex].name;
            else
                deviceName = devices[0].name;

            // 시스템의 카메라 장치와 연결한다.

            _webCamTexture = new WebCamTexture(deviceName, Session.CameraWidth, Session.CameraHeight, 30);

            // 3d object를 carmera의 실시간 영상으로 바꾼다.

            Renderer mr = plane.GetComponent<Renderer>();

            Material mt = mr.material;
            // Keeps the plane's previous texture so Disconnect can put it back.
            _oldTexture = mt.mainTexture;
            mt.mainTexture = _webCamTexture;
            _webCamTexture.Play();

            // 카메라 연결에 성공했으면 플래그를 올린다.

            _isConnected = true;
        }
        else
        {
            Debug.LogError("No camera permission");
        }
    }

    public void Disconnect()
    {
        Util.LogMethod();

        // On quit the engine tears objects down on its own, so restoring the material is skipped.
        if (!_isConnected || _isApplicationQuitting)
            return;

        // quad의 material을 원래 것으로 복원한다.

        Renderer mr = plane.GetComponent<Renderer>();

        Material mt = mr.material;
        mt.mainTexture = _oldTexture;

        // Webcam을 종료하고 참조를 해제한다.

        _webCamTexture.Stop();
        // The texture is stopped before it is destroyed, and the reference is cleared so a
        // reconnect builds a new one.
        Destroy(_webCamTexture);
        _webCamTexture = null;

        // 카메라 연결이 끊겼으면 플래그를 내린다.

        _isConnected = false;
    }

    void OnDestroy()
    {
        Util.LogMethod();

        Disconnect();
    }
}
