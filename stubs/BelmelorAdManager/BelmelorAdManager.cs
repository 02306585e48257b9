// Stand-in for the Belmelor ad service: no ads are shown; each call is only printed.
using UnityEngine;

public class BelmelorAdManager : MonoBehaviour
{
    public static BelmelorAdManager Instance { get; private set; }

    public bool AdFree { get; set; }

    void Awake()
    {
        Instance = this;
    }

    public void ShowBanner()
    {
        Debug.Log("Ad: ShowBanner");
    }

    public void HideBanner()
    {
        Debug.Log("Ad: HideBanner");
    }

    public void ShowInterstitial()
    {
        Debug.Log("Ad: ShowInterstitial");
    }

    public void ShowVideo()
    {
        Debug.Log("Ad: ShowVideo");
    }

    public bool CanPlayVideo()
    {
        return false;
    }
}
