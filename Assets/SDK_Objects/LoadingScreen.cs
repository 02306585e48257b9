/*
 * Declares a loading screen type that adds nothing to UILoadingScreen's behaviour.
 */
using UnityEngine;

public class LoadingScreen : UILoadingScreen
{
}
