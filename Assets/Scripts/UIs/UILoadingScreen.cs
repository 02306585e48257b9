using UnityEngine;

/// <summary>
/// Shown by its UIManager while the current state is loading.
/// </summary>
public class UILoadingScreen : MonoBehaviour
{
}
