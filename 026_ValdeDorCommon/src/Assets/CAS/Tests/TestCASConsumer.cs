/*
 * A Unity component that checks CAS reading by hand when it starts. It parses the serialized URI
 * and takes the resolver from the bootstrapper. It then streams the referenced content into memory
 * to report its length, asks the bootstrapper to rebuild its index, and logs the outcome. A token
 * source created in Start is cancelled and disposed in OnDestroy, which ends an in-flight resolve
 * or copy. Cancellation is logged as a warning and other exceptions as errors.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Bonfire.CAS.Core;

namespace ValdeDor.Common.Assets.CAS.Tests
{
    public class TestCASConsumer : MonoBehaviour
    {
        private const string LOG_TAG = "[TestCASConsumer]";
        [Tooltip("Tests:\nThe ability to resolve assets from the CAS.\nThe ability to rebuild the local store asset index.")]
        [SerializeField] private string _kasUri = "kas://sha256/<64-hex>";
        private System.Threading.CancellationTokenSource _cts;

        /// <summary>
        /// Unity calls Start as async void, so the try/catch inside is where failures from the test
        /// get logged.
        /// </summary>
        private async void Start()
        {
            Debug.Log("[TestCASConsumer] Start");
            _cts = new System.Threading.CancellationTokenSource();

            if (!CasUri.TryParse(_kasUri, out var kasUri))
            {
                Debug.LogError($"[TestCASConsumer] Invalid KAS URI: {_kasUri}");
                return;
            }

            var resolver = CASBootstrapper.Resolver;
            if (resolver == null)
            {
                Debug.LogError("[TestCASConsumer] CAS resolver is not initialized. Check CASBootstrapper!");
                return;
            }

            try
            {
                await RunTestAsync(resolver, kasUri, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                Debug.LogWarning("[TestCASConsumer] Operation was canceled.");
            }
            catch (Exception e)
            {
                Debug.LogError($"{LOG_TAG} Unhandled exception: {e}");
            }
        }

        private async Task RunTestAsync(
            Bonfire.CAS.Abstractions.ICasResolver resolver,
            CasUri kasUri,
            System.Threading.CancellationToken ct)
        {
            Debug.Log($"{LOG_TAG} Resolving '{kasUri}'...");

            // ConfigureAwait(false) lets the rest of the method continue without returning to
            // Unity's synchronization context.
            using var stream = await resolver.ResolveStreamAsync(kasUri, ct).ConfigureAwait(false);
            Debug.Log($"{LOG_TAG} Succussfully resolved '{kasUri}'.");

            using var ms = new System.IO.MemoryStream();
            await stream.CopyToAsync(ms, ct).ConfigureAwait(false);
            // The length is read from the buffered copy, so it counts every byte the resolved
            // stream yielded.
            ms.Position = 0;

            Debug.Log($"{LOG_TAG} Resolved stream length: {ms.Length} bytes.");
            Debug.Log("[TestCASConsumer] Resolved and streamed test completed successfully.");

            // --- test the rebuild index method ---
            Debug.Log("[TestCASConsumer] Rebuilding CAS index...");
            // The token is not passed here, so destroying the component does not cancel the
            // rebuild.
            var ok = await CASBootstrapper.RebuildIndexAsync().ConfigureAwait(false);
            Debug.Log(ok ? "[TestCASConsumer] Index rebuild completed successfully." : "[TestCASConsumer] Index rebuild reported failure!");
        }

        private void OnDestroy()
        {
            Debug.Log("[TestCASConsumer] Destroying...");
            // Handles a destroy that happens before Start created the source, and a second call
            // after the source was cleared.
            if (_cts == null)
            {
                return;
            }
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
            Debug.Log("[TestCASConsumer] Destroyed.");
        }
    }
}
