/*
 * Spins its object about its local Y axis, three turns a second by default.
 */
using UnityEngine;

namespace HatKidAcolyte;

public class Spinner : MonoBehaviour
{
    public float degreesPerSecond = 1080f;
    void Update() => transform.Rotate(0f, degreesPerSecond * Time.deltaTime, 0f, Space.Self);
}
