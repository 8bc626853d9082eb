/*
 * Shows a user's registration id and name in two text labels.
 */
using UnityEngine;
using UnityEngine.UI;

public class UserListElem : MonoBehaviour {
    public Text labelRegId;
    public Text labelName;

    /// <summary>
    /// Not saved by Unity; it must be assigned before Refresh is called.
    /// </summary>
    [System.NonSerialized]
    public UserSchema userSchema;

    public void Refresh() {
        labelRegId.text = userSchema.regId;
        labelName.text = userSchema.name;
    }
}
