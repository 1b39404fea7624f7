/*
 * Clones the player tombstone into a grave that cannot be opened. Register builds the prefab once;
 * Create spawns an owned instance, tags it with a death key and sets its expiry; Retire flags it
 * by that key. Harmony prefixes hand its despawn decision to GraveRules and refuse container
 * access.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RevivalStone {
    [HarmonyPatch]
    internal sealed class TemporaryGrave : MonoBehaviour {
        private static GameObject prefab;
        private bool retired;
        private double expiry;

        /// <summary>
        /// Default expiry for instances not set up by Create is 960 seconds from now.
        /// </summary>
        private void Awake() { expiry = Plugin.Now + Rules.MaxWindow + 60d; }

        internal static void Register() {
            if (prefab) return;
            var manager = PrefabManager.Instance;
            var clone = manager.CreateClonedPrefab(GraveRules.Temporary, GraveRules.Normal);
            if (!clone || !clone.GetComponent<TombStone>() || !clone.GetComponent<ZNetView>() ||
                !clone.GetComponent<Container>()) {
                Plugin.Warn("Empty-grave prefab unavailable. Falling back to normal respawn for empty deaths.");
                return;
            }
            // Auto-destroy on empty is turned off, since this grave holds no items when it is
            // spawned.
            clone.GetComponent<ZNetView>().m_persistent = false;
            clone.GetComponent<Container>().m_autoDestroyEmpty = false;
            clone.AddComponent<TemporaryGrave>();
            manager.AddPrefab(clone);
            prefab = clone;
        }

        internal static ZDOID Create(Player player, Vector3 point, long profile, long key, double deadline) {
            if (!prefab || !ZNetScene.instance ||
                ZNetScene.instance.GetPrefab(GraveRules.Temporary) != prefab) return ZDOID.None;
            var instance = Instantiate(prefab, point, player.transform.rotation);
            var lifetime = instance.GetComponent<TemporaryGrave>();
            // The instance is flagged retired during setup, so if the checks below fail it stays
            // flagged.
            lifetime.retired = true;
            var view = instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return ZDOID.None;
            instance.GetComponent<TombStone>().Setup(player.GetPlayerName(), profile);
            var zdo = view.GetZDO();
            zdo.Set(Client.Mark, key);
            // The grave outlives its deadline by 45 seconds; for example, a deadline of 1000 gives
            // an expiry of 1045.
            lifetime.expiry = deadline + 45d;
            lifetime.retired = false;
            return zdo.m_uid;
        }

        internal static void Retire(ZDOID grave, long key) {
            if (grave == ZDOID.None || key == 0L || !ZNetScene.instance) return;
            var instance = ZNetScene.instance.FindInstance(grave);
            var lifetime = instance ? instance.GetComponent<TemporaryGrave>() : null;
            if (!lifetime) return;
            var view = instance.GetComponent<ZNetView>();
            // The stored death key must match, so a stale ID cannot retire the grave of another
            // death.
            if (!view || !view.IsValid() || view.GetZDO().GetLong(Client.Mark, 0L) != key) return;
            lifetime.retired = true;
        }

        [HarmonyPatch(typeof(TombStone), "UpdateDespawn")]
        [HarmonyPrefix]
        private static bool Despawn(TombStone __instance) {
            var lifetime = __instance.GetComponent<TemporaryGrave>();
            // Other tombstones run the original despawn, while for this grave the original runs
            // only when GraveRules allows it.
            return !lifetime || GraveRules.ReadyToRemove(lifetime.retired, Plugin.Now, lifetime.expiry);
        }

        [HarmonyPatch(typeof(Container), "CheckAccess")]
        [HarmonyPrefix]
        private static bool Access(Container __instance, ref bool __result) {
            if (!__instance.GetComponent<TemporaryGrave>()) return true;
            // Denies access and skips the original check, so the grave can never be opened.
            __result = false;
            return false;
        }
    }
}
