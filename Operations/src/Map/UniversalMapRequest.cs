/*
 * Bundles one map with its install option and action, the inputs the projection reads, and carries
 * its own cancellation source.
 */
using System.Threading;
using Networking.Omt.Dto.UniversalMaps;

namespace Operations.Map
{
    public class UniversalMapRequest
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public UniversalMapRequest(UniversalMap map, MapInstallOption option, MapAction action)
        {
            Map       = map;
            Option    = option;
            MapAction = action;
        }

        public UniversalMap       Map       { get; }
        public MapInstallOption   Option    { get; }
        public MapAction          MapAction { get; }
        internal bool             IsCancelled     => _cts.IsCancellationRequested;
        internal CancellationToken CancellationToken => _cts.Token;

        /// <summary>
        /// Once cancelled, IsCancelled stays true and CancellationToken stays signalled.
        /// </summary>
        internal void Cancel()
        {
            _cts.Cancel();
        }
    }
}
