/// <summary>
/// BepInEx plugin whose one log line shows tests it was loaded.
/// </summary>
[BepInEx.BepInPlugin("Tester.Sample", "Sample", "1.0.0")]
public class SamplePlugin : BepInEx.BaseUnityPlugin
{
    void Awake() => UnityEngine.Debug.Log("Sample plugin awake");
}
