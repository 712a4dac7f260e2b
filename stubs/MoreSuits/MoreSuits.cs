// Stand-in for More_Suits (plug-in x753.More_Suits): before the round starts it appends its placeholder suit
// slots (unlockableType 753) to the unlockables, under its own Harmony id. Plain behaviour, no suits of its own.
// Stand-in only: MoreSuitsMod.PlaceholderSlots, how many slots it appends (2).
using HarmonyLib;
using BepInEx;

namespace MoreSuits
{
    [BepInPlugin("x753.More_Suits", "More Suits", "1.0.0")]
    public class MoreSuitsMod : BaseUnityPlugin
    {
        public static int PlaceholderSlots = 2;
        Harmony harmony;

        void Awake()
        {
            harmony = new Harmony("x753.More_Suits");
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Start"), prefix: new HarmonyMethod(typeof(MoreSuitsMod), nameof(StartPrefix)));
        }

        void OnDestroy() => harmony?.UnpatchSelf();

        static void StartPrefix(StartOfRound __instance)
        {
            for (int i = 0; i < PlaceholderSlots; i++)
                __instance.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "More Suits slot " + (i + 1), unlockableType = 753 });
        }
    }
}
