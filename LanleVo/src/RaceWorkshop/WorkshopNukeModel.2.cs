/*
 * Loads a nuke prefab from an asset bundle beside the plugin file and attaches display-only copies
 * of it under requested parents. Calls made before the prefab exists queue their parent and start
 * a single coroutine. That coroutine finds the AssetBundle async loaders by reflection, awaits the
 * bundle and then the prefab, and logs a note and stops at the first failing step. Once the prefab
 * is ready, every queued parent receives its copy.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using Unity.Netcode; using UnityEngine;
namespace LanleVo.RaceWorkshop
{
    internal static class WorkshopNukeModel
    {
        /// <summary>
        /// Shared by all callers: started ensures the load coroutine is launched at most once, and
        /// prefab stays null until it succeeds.
        /// </summary>
        private static bool started; private static GameObject prefab;
        private static readonly List<Transform> pending = new List<Transform>();
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Returns true only when the model was attached immediately; false means the parent was
        /// queued or attachment failed.
        /// </summary>
        internal static bool TryAttach(Transform parent, WorkshopPlugin plugin)
        { if (prefab) return Attach(parent, plugin); pending.Add(parent); if (!started) { started = true; plugin.StartCoroutine(Load(plugin)); } return false; }
        private static IEnumerator Load(WorkshopPlugin plugin)
        {
            // The bundle is expected in the same directory as the plugin's own file.
            var path = Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "lanlevo_nuke");
            if (!File.Exists(path)) { plugin.Note("Custom Nuke bundle missing: " + path); yield break; }
            var type = typeof(AssetBundle);
            // The first static overload whose first parameter is a string path is chosen; any
            // further parameters are filled by Arguments.
            var load = type.GetMethods(Flags).FirstOrDefault(m => m.Name == "LoadFromFileAsync" && m.IsStatic && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(string));
            if (load == null) { plugin.Note("Custom Nuke: AssetBundle.LoadFromFileAsync unavailable"); yield break; }
            object request;
            try { request = load.Invoke(null, Arguments(load, path)); } catch (Exception e) { plugin.Note("Custom Nuke bundle load failed: " + e); yield break; }
            if (!(request is AsyncOperation bundleLoad)) { plugin.Note("Custom Nuke: bundle request is not an AsyncOperation"); yield break; }
            // Waiting on the operation lets the coroutine read its assetBundle result only after
            // Unity has finished the load.
            yield return bundleLoad;
            AssetBundle bundle; try { bundle = request.GetType().GetProperty("assetBundle", Flags)?.GetValue(request, null) as AssetBundle; } catch (Exception e) { plugin.Note("Custom Nuke bundle result failed: " + e); yield break; }
            if (!bundle) { plugin.Note("Custom Nuke: Unity returned a null AssetBundle"); yield break; }
            var assetLoad = type.GetMethods(Flags).FirstOrDefault(m => m.Name == "LoadAssetAsync" && !m.IsGenericMethod && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(string) && m.GetParameters()[1].ParameterType == typeof(Type));
            if (assetLoad == null) { plugin.Note("Custom Nuke: AssetBundle.LoadAssetAsync(string, Type) unavailable"); yield break; }
            object assetRequest; try { assetRequest = assetLoad.Invoke(bundle, new object[] { "assets/prefabs/nukemodel.prefab", typeof(GameObject) }); } catch (Exception e) { plugin.Note("Custom Nuke prefab request failed: " + e); yield break; }
            if (!(assetRequest is AsyncOperation prefabLoad)) { plugin.Note("Custom Nuke: prefab request is not an AsyncOperation"); yield break; }
            yield return prefabLoad;
            try { prefab = assetRequest.GetType().GetProperty("asset", Flags)?.GetValue(assetRequest, null) as GameObject; } catch (Exception e) { plugin.Note("Custom Nuke prefab result failed: " + e); yield break; }
            if (!prefab) { plugin.Note("Custom Nuke: prefab assets/prefabs/nukemodel.prefab not found in bundle"); yield break; }
            plugin.Note("Custom Nuke prefab loaded successfully");
            // A snapshot of pending is iterated. Parents destroyed while loading are skipped, and
            // after a successful attach every other child of the parent is destroyed, so whatever
            // it showed in the meantime is replaced by the model.
            foreach (var parent in pending.ToArray())
                if (parent && Attach(parent, plugin))
                    foreach (Transform child in parent)
                        if (child && child.name != "Custom NukeModel") UnityEngine.Object.Destroy(child.gameObject);
            pending.Clear();
        }
        /// <summary>
        /// Builds a call argument array: the path goes first, and each later parameter takes its
        /// declared default, else zero for value types or null. A (string, uint) method with no
        /// defaults yields {path, 0u}.
        /// </summary>
        private static object[] Arguments(MethodInfo method, string first)
        {
            var parameters = method.GetParameters(); var values = new object[parameters.Length]; values[0] = first;
            for (int i = 1; i < values.Length; i++) values[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null;
            return values;
        }
        /// <summary>
        /// Instantiates with worldPositionStays false at local origin, then disables colliders,
        /// rigidbody collision and scripts, so the copy only renders. Any exception is logged and
        /// reported as false.
        /// </summary>
        private static bool Attach(Transform parent, WorkshopPlugin plugin)
        {
            try
            {
                var go = UnityEngine.Object.Instantiate(prefab, parent, false); go.name = "Custom NukeModel"; go.transform.localPosition = Vector3.zero;
                foreach (var item in go.GetComponentsInChildren<Collider>(true)) item.enabled = false;
                foreach (var item in go.GetComponentsInChildren<Rigidbody>(true)) { item.isKinematic = true; item.detectCollisions = false; }
                foreach (var item in go.GetComponentsInChildren<MonoBehaviour>(true)) item.enabled = false;
                return true;
            }
            catch (Exception e) { plugin.Note("Custom Nuke prefab attach failed: " + e); return false; }
        }
    }
}
