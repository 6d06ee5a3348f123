// Stand-in for Unity's Addressables and ResourceManager packages (UnityEngine.AddressableAssets,
// UnityEngine.ResourceManagement): there is no content catalog, so every load completes at once, failed unless the key
// is the asset itself.
using System;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject>
    {
        internal sealed class Operation
        {
            internal AsyncOperationStatus status;
            internal TObject result;
            internal bool released;
        }
        readonly Operation operation;
        internal AsyncOperationHandle(AsyncOperationStatus status, TObject result) { operation = new Operation { status = status, result = result }; }
        internal Operation Op => operation;
        bool IsDone => operation != null && operation.status != AsyncOperationStatus.None;
        public AsyncOperationStatus Status => operation?.status ?? AsyncOperationStatus.None;
        public TObject Result => operation != null ? operation.result : default;
        public bool IsValid() => operation != null && !operation.released;
        /// <summary>The operation here is always done, so a handler runs as it is added.</summary>
        public event Action<AsyncOperationHandle<TObject>> Completed { add { if (IsDone) value(this); } remove { } }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        /// <summary>Succeeds when the key is already the asset (a reference the host resolved), else fails.</summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) =>
            key is TObject asset ? new AsyncOperationHandle<TObject>(AsyncOperationStatus.Succeeded, asset) : new AsyncOperationHandle<TObject>(AsyncOperationStatus.Failed, default);
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            if (!handle.IsValid()) throw new InvalidOperationException("Attempting to release an invalid operation handle.");
            handle.Op.released = true;
        }
    }
}
