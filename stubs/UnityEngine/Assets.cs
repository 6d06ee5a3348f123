// Stand-in for Unity's asset bundles (UnityEngine.AssetBundleModule): the stand-in reads no bundle format, so every load
// finishes with no bundle.
namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction { }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle => null;
    }

    public class AssetBundle : Object
    {
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest();
    }
}
