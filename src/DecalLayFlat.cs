using UnityEngine;

public class DecalLayFlat : MonoBehaviour
{
    private void Awake() => Flatten();
    private void OnEnable() { if (!Application.isPlaying) return; Flatten(); }

    /// <summary>
    /// Only yaw is kept, so any pitch or roll set on the object is replaced.
    /// </summary>
    private void Flatten()
    {
        // keep current yaw
        float yaw = transform.rotation.eulerAngles.y;
        // pitch up 90° so surface normal (+up) becomes horizontal
        transform.rotation = Quaternion.Euler(90f, yaw, 0f);
    }
}
