using BepInEx;
using HarmonyLib;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace MimicMonster;

// MimicMonster: standalone enemy; EnemyMimic is exposed to the AssetBundle so the bundle's
// MonoBehaviours deserialize.
[BepInDependency("Mhz.REPOMoreHead", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin("brarerix.mimicmonster", "MimicMonster", "1.0.6")]
public class MimicMonsterPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        Logger.LogInfo("MimicMonster script assembly loaded (EnemyMimic available for bundle deserialization).");
        try
        {
            var harmony = new HarmonyLib.Harmony("brarerix.mimicmonster");
            // Every [HarmonyPatch] in this assembly is applied here. If one fails, none of the
            // later setup runs.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo("MimicMonster Harmony patches applied (voice capture + frame feed).");
            // Registry purge on every scene load: PhotonView ids are not stable across rooms.
            SceneManager.sceneLoaded += (_, __) =>
            {
                MimicVoiceCapture.VoiceViablePlayers.Clear();
                EnemyMimic.ClearRunStatics();
                MimicTTSPlayback.ClearRunStatics();
            };
        }
        catch (System.Exception ex)
        {
            // The plugin itself stays loaded, so bundle deserialization of EnemyMimic still works
            // without the patches.
            Logger.LogError("MimicMonster Harmony PatchAll failed - voice mimicry will be inert: " + ex.Message);
        }
    }
}
