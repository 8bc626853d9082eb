/*
 * Keeps a scroll view's rows in step with Session.devices by reusing row objects by index,
 * destroying extras and cloning new ones from a hidden prefab.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class DeviceList : MonoBehaviour
{
    // component references

    public DeviceListElem prefab;

    // runtime data

    ScrollRect _scrollRect;
    List<DeviceListElem> _elems = new List<DeviceListElem>();

    // component interface

    public void Refresh()
    {
        // Refresh does nothing until Start has found the ScrollRect, so any earlier calls are
        // dropped.
        if (_scrollRect == null)
            return;

        List<DeviceSchema> elemList = Session.devices;

        // A null list counts as empty and removes every row.
        if (elemList == null)
            elemList = new List<DeviceSchema>();

        // 줄어든 만큼 비활성화한다.

        if (_elems.Count > elemList.Count)
        {
            for (int i = elemList.Count; i < _elems.Count; i++)
                Destroy(_elems[i].gameObject);

            // For example, 5 rows and 3 devices destroy rows 3 and 4, then call RemoveRange(3, 2).
            _elems.RemoveRange(elemList.Count, _elems.Count - elemList.Count);
        }

        for (int i = 0; i < elemList.Count; i++)
        {
            DeviceSchema device = elemList[i];

            DeviceListElem elem;

            if (i < _elems.Count)
                elem = _elems[i];
            else
            {
                elem = Instantiate(prefab.gameObject, _scrollRect.content).GetComponent<DeviceListElem>();
                elem.gameObject.SetActive(true); // 복사 원본이 비활성화되어 있으므로 이것을 명시적으로 활성화한다.
                _elems.Add(elem);
            }

            // 위치를 조정한다.

            RectTransform tr = elem.gameObject.GetComponent<RectTransform>();

            // Sibling order follows list order, so rows appear in the same sequence as the
            // devices.
            tr.SetSiblingIndex(i);
            tr.localScale = Vector3.one;

            // 데이타를 할당한다.

            elem.device = device;
            elem.Refresh();
        }
    }

    // unity event functions

    void Start()
    {
        _scrollRect = GetComponentInChildren<ScrollRect>();

        // 안드로이드 UI 이벤트 핸들러에서 Clone() UI부터 접근하면 Prefab이 비활성화된 상태에서 실행되므로 Prefab부터 활성화한다.

        if (prefab.gameObject.activeInHierarchy)
            prefab.gameObject.transform.SetParent(null);
        
        // The template is detached and deactivated so it never shows as a row itself; clones are
        // switched on when they are created.
        prefab.gameObject.SetActive(false);

        Refresh();
    }

    void Update()
    {
    }
}
